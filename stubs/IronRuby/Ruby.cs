// Stand-in for IronRuby that runs scripts with Debian's ruby.
using IronRuby.Runtime;
using Microsoft.Scripting.Hosting;

namespace IronRuby
{
    public static class Ruby
    {
        public static LanguageSetup CreateRubySetup()
        {
            return new LanguageSetup(typeof(RubyContext).AssemblyQualifiedName, "IronRuby",
                new[] { "IronRuby", "Ruby", "rb" }, new[] { ".rb" });
        }

        public static ScriptRuntime CreateRuntime(ScriptRuntimeSetup setup)
        {
            return new ScriptRuntime(setup);
        }

        public static ScriptEngine GetEngine(ScriptRuntime runtime)
        {
            return runtime.GetEngine("Ruby");
        }
    }
}
