// Stand-in for IronRuby that runs scripts with Debian's ruby.
using System;

namespace IronRuby.Builtins
{
    /// <summary>
    /// Thrown when a script ends with a non-zero exit status.
    /// </summary>
    public class SystemExit : Exception
    {
        public SystemExit(int status)
            : base("exit " + status)
        {
            Status = status;
        }

        public int Status { get; private set; }
    }
}
