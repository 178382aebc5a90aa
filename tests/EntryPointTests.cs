/*
 * Exercises EntryPoint.Main and EntryPoint.PackagePAL against packages built in memory. Main is
 * given a package whose /otktest.rb holds the script, and its return value is compared with the
 * script's exit status. The PackagePAL tests assert that reads find package parts ahead of disk
 * files, and that assembly loads find already-loaded assemblies ahead of the package.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using Microsoft.Scripting;
using Xunit;

namespace OTKTest
{
    public class EntryPointTests
    {
        /// <summary>
        /// Each tuple becomes one part, with its string taken as a relative part URI and its bytes
        /// written in. The package stays open on the MemoryStream, and the caller disposes it.
        /// </summary>
        private static Package CreatePackage(params (string Uri, byte[] Content)[] parts)
        {
            Package package = Package.Open(new MemoryStream(), FileMode.Create);
            foreach (var part in parts)
            {
                using (Stream stream = package.CreatePart(new Uri(part.Uri, UriKind.Relative), "application/octet-stream").GetStream())
                    stream.Write(part.Content, 0, part.Content.Length);
            }
            return package;
        }

        private static string Read(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Theory]
        [InlineData("ARGV", 0)]
        [InlineData("exit ARGV.size", 3)]
        public void MainReturnsTheScriptsExitStatus(string script, int status)
        {
            // With the three arguments "a", "b c" and "d", the script "exit ARGV.size" must give
            // 3. That count only holds if "b c" reaches ARGV as one argument; split apart, it
            // would give 4.
            using (Package package = CreatePackage(("/otktest.rb", Encoding.UTF8.GetBytes(script))))
                Assert.Equal(status, EntryPoint.Main(package, new[] { "a", "b c", "d" }));
        }

        [Fact]
        public void PackagePartsComeBeforeDiskFiles()
        {
            // The temp file's own path is reused below as a part name, so the same path names both
            // a part and a disk file.
            string shared = Path.GetTempFileName();
            string onlyOnDisk = Path.GetTempFileName();
            File.WriteAllText(shared, "disk");
            File.WriteAllText(onlyOnDisk, "disk only");
            try
            {
                using (Package package = CreatePackage((shared, Encoding.UTF8.GetBytes("part")),
                    ("/only-in-package.rb", new byte[0])))
                {
                    PlatformAdaptationLayer pal = new EntryPoint.PackagePAL(package);
                    // A file that exists only on disk is still found.
                    Assert.True(pal.FileExists(onlyOnDisk));
                    Assert.True(pal.FileExists("/only-in-package.rb"));
                    Assert.False(pal.FileExists("/in-neither.rb"));
                    // A plain read of the shared path returns the part's "part" rather than the
                    // disk's "disk".
                    Assert.Equal("part", Read(pal.OpenInputFileStream(shared)));
                    Assert.Equal("disk only", Read(pal.OpenInputFileStream(onlyOnDisk)));
                    // When ReadWrite access is requested, the disk file's content comes back
                    // instead of the part's.
                    Assert.Equal("disk", Read(pal.OpenInputFileStream(shared, FileMode.Open, FileAccess.ReadWrite)));
                }
            }
            finally
            {
                // The deletes run in finally, so the temp files go even when an assertion fails.
                File.Delete(shared);
                File.Delete(onlyOnDisk);
            }
        }

        [Fact]
        public void AssembliesComeFromLoadedOnesThenThePackage()
        {
            using (Package package = CreatePackage(("/OTKTest.exe", File.ReadAllBytes(BootLoaderTests.Exe))))
            {
                PlatformAdaptationLayer pal = new EntryPoint.PackagePAL(package);
                // Assembly.Load cannot find a dynamic assembly by name, only the loaded ones can.
                Assembly dynamic = AppDomain.CurrentDomain.DefineDynamicAssembly(
                    new AssemblyName("EntryPointTests.Dynamic"), AssemblyBuilderAccess.Run);
                // Assert.Same requires the very instance already loaded, not a fresh load.
                Assert.Same(dynamic, pal.LoadAssembly(dynamic.FullName));
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // The package holds the exe bytes as /OTKTest.exe, and the assertion checks only
                // that the loaded assembly's name is OTKTest.
                Assert.Equal("OTKTest", pal.LoadAssemblyFromPath(Path.Combine(baseDirectory, "OTKTest.exe")).GetName().Name);
                // Missing.dll has no package part, and loading it must throw
                // FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => pal.LoadAssemblyFromPath(Path.Combine(baseDirectory, "Missing.dll")));
            }
        }
    }
}
