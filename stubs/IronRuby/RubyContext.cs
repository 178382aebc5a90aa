// Stand-in for IronRuby that runs scripts with Debian's ruby.
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using IronRuby.Builtins;
using Microsoft.Scripting;
using Microsoft.Scripting.Runtime;

namespace IronRuby.Runtime
{
    /// <summary>
    /// The language context that Ruby.CreateRubySetup names; ARGV comes from the "Arguments"
    /// option.
    /// </summary>
    public class RubyContext : LanguageContext
    {
        private readonly string[] arguments_;

        public RubyContext(ScriptDomainManager manager, IDictionary<string, object> options)
            : base(manager)
        {
            object arguments;
            arguments_ = options.TryGetValue("Arguments", out arguments) ? (string[])arguments : new string[0];
        }

        public override ScriptCode CompileSourceCode(SourceUnit sourceUnit, CompilerOptions options, ErrorSink errorSink)
        {
            return new RubyScriptCode(sourceUnit, arguments_);
        }
    }

    /// <summary>
    /// Hands the source text to ruby on its standard input; the script writes to this process's
    /// standard output, and a non-zero exit status becomes a SystemExit.
    /// </summary>
    public class RubyScriptCode : ScriptCode
    {
        private readonly string[] arguments_;

        public RubyScriptCode(SourceUnit sourceUnit, string[] arguments)
            : base(sourceUnit)
        {
            arguments_ = arguments;
        }

        public override object Run(Scope scope)
        {
            // Each argument is quoted so one with spaces reaches ARGV whole.
            StringBuilder commandLine = new StringBuilder("-");
            foreach (string argument in arguments_)
                commandLine.Append(" \"").Append(argument.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
            ProcessStartInfo info = new ProcessStartInfo("ruby", commandLine.ToString());
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            using (Process ruby = Process.Start(info))
            {
                byte[] code = new UTF8Encoding(false).GetBytes(SourceUnit.GetCode());
                ruby.StandardInput.BaseStream.Write(code, 0, code.Length);
                ruby.StandardInput.Close();
                ruby.WaitForExit();
                if (ruby.ExitCode != 0)
                    throw new SystemExit(ruby.ExitCode);
            }
            return null;
        }
    }
}
