using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace OTKTest
{
    public class BootLoaderTests
    {
        /// <summary>
        /// The OTKTest.exe that 001_OTKTest builds, with its package embedded.
        /// </summary>
        internal static readonly string Exe = typeof(BootLoaderTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "OTKTest.exe").Value;

        [Fact]
        public void PrintsEachArgumentAndExitsZero()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" alpha \"beta gamma\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // Running from the temp directory means the working directory is not the folder that
            // holds the exe.
            info.WorkingDirectory = Path.GetTempPath();
            using (Process otktest = Process.Start(info))
            {
                // All of standard output is read before WaitForExit, because waiting first can
                // deadlock once the pipe buffer fills.
                string output = otktest.StandardOutput.ReadToEnd();
                otktest.WaitForExit();
                // The output is split only on '\n', and RemoveEmptyEntries drops the empty piece
                // after the last newline, so "alpha\nbeta gamma\n" gives exactly the two expected
                // entries.
                Assert.Equal(new[] { "alpha", "beta gamma" }, output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                Assert.Equal(0, otktest.ExitCode);
            }
        }
    }
}
