/*
 * Runs the IronRuby script otktest.rb so that its file and assembly lookups can also be served
 * from parts of a System.IO.Packaging package. Main names IRHost as the host type and passes the
 * package as the host's constructor argument; IRHost wraps that package in a PackagePAL and
 * returns it as the runtime's platform adaptation layer. The Ruby engine then calls that layer to
 * check whether files exist, to open streams and to load assemblies, and each method chooses
 * between the package and the disk. The exit code is 0 when the script finishes, or the status of
 * a Ruby exit.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using IronRuby;
using IronRuby.Builtins;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using Microsoft.Scripting.Utils;

namespace OTKTest
{
    public class EntryPoint
    {
        /// <summary>
        /// Only SystemExit is turned into a return value, so any other exception from the script
        /// propagates out of Main.
        /// </summary>
        public static int Main(Package package, string[] args)
        {

            ScriptRuntimeSetup setup = new ScriptRuntimeSetup();
            setup.LanguageSetups.Add(Ruby.CreateRubySetup());
            // The script name and the command-line arguments are handed to the Ruby runtime
            // through these options.
            setup.Options["MainFile"] = "otktest.rb";
            setup.Options["Arguments"] = args;

            setup.HostType = typeof(IRHost);
            // These arguments must match IRHost's only constructor, which takes a single Package.
            setup.HostArguments = new object[] { package };

            ScriptRuntime runtime = Ruby.CreateRuntime(setup);
            ScriptEngine engine = Ruby.GetEngine(runtime);

            try
            {
                engine.ExecuteFile("otktest.rb");
                return 0;
            }
            catch (SystemExit se)
            {
                // SystemExit is the exception behind Ruby's exit, and Status carries the code it
                // was given.
                return se.Status;
            }
        }

        /// <summary>
        /// This layer resolves file and assembly requests against CurrentPackage, with the disk as
        /// the other source.
        /// </summary>
        public class PackagePAL : PlatformAdaptationLayer
        {
            public PackagePAL(Package pkg)
            {
                CurrentPackage = pkg;
            }

            /// <summary>
            /// It is set once by the constructor and read on every lookup, so it must be non-null
            /// before the runtime first touches a file.
            /// </summary>
            public Package CurrentPackage { get; set; }

            /// <summary>
            /// Maps a disk path to a package part URI relative to the app domain base directory,
            /// plus RelativeSearchPath when one is set. A base of C:\app and a path of
            /// C:\app\lib\x.dll leave "\lib\x.dll" as the relative part. Paths outside the base are
            /// used as given, less their root (C:\ or /).
            /// </summary>
            private Uri ToPackageLoadPath(string path)
            {
                AppDomain currentDomain = AppDomain.CurrentDomain;

                string fullPath = Path.GetFullPath(path);
                string fullBasePath = Path.GetFullPath(currentDomain.RelativeSearchPath == null
                    ? currentDomain.BaseDirectory : Path.Combine(currentDomain.BaseDirectory,
                    currentDomain.RelativeSearchPath));

                // StartsWith here is case-sensitive, so a path whose base differs only in letter
                // case takes the fallback branch.
                if (fullPath.StartsWith(fullBasePath))
                {
                    string relativePath =
                        fullPath.Substring(fullBasePath.Length, fullPath.Length - fullBasePath.Length);
                    return PackUriHelper.CreatePartUri(new Uri(relativePath, UriKind.Relative));
                }
                return PackUriHelper.CreatePartUri(new Uri(path.Substring(Path.GetPathRoot(path).Length), UriKind.Relative));
            }

            /// <summary>
            /// This works like ToPackageLoadPath, but the base is the directory of the entry
            /// assembly. With the entry assembly at C:\app\host.exe, a path of C:\app\otktest.rb
            /// leaves \otktest.rb as the relative part.
            /// </summary>
            private Uri ToPackagePath(string path)
            {
                string fullPath = Path.GetFullPath(path);
                string fullBasePath = Path
                    .GetDirectoryName(Path.GetFullPath(System.Reflection.Assembly.GetEntryAssembly().Location));

                if (fullPath.StartsWith(fullBasePath))
                {
                    string relativePath =
                        fullPath.Substring(fullBasePath.Length, fullPath.Length - fullBasePath.Length);
                    return PackUriHelper.CreatePartUri(new Uri(relativePath, UriKind.Relative));
                }
                return PackUriHelper.CreatePartUri(new Uri(path.Substring(Path.GetPathRoot(path).Length), UriKind.Relative));
            }

            /// <summary>
            /// Only an exact FullName match reuses an assembly that is already loaded, so a partial
            /// name always falls through to Assembly.Load.
            /// </summary>
            public override System.Reflection.Assembly LoadAssembly(string name)
            {
                foreach (var tmpAsm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (tmpAsm.FullName == name)
                        return tmpAsm;
                }
                return System.Reflection.Assembly.Load(name);
            }

            /// <summary>
            /// The disk is tried first. Only a FileNotFoundException leads to the package, and any
            /// other load failure propagates.
            /// </summary>
            public override System.Reflection.Assembly LoadAssemblyFromPath(string path)
            {
                try
                {
                    return System.Reflection.Assembly.LoadFile(path);
                }
                catch (FileNotFoundException fnfe)
                {
                    Uri partUri = ToPackageLoadPath(path);
                    if (CurrentPackage.PartExists(partUri))
                    {
                        Stream partStream = CurrentPackage.GetPart(partUri)
                            .GetStream(FileMode.Open, FileAccess.Read);
                        // Read may return fewer bytes than asked for, so the loop keeps reading. A
                        // return of 0 stops it if the part turns out shorter than its reported
                        // Length.
                        byte[] bytes = new byte[partStream.Length];
                        int offset = 0;
                        while (offset < bytes.Length)
                        {
                            int read = partStream.Read(bytes, offset, bytes.Length - offset);
                            if (read <= 0)
                                break;
                            offset += read;
                        }
                        partStream.Close();
                        return System.Reflection.Assembly.Load(bytes);
                    }
                    // When the part does not exist either, the original disk error is raised.
                    throw fnfe;
                }
            }

            /// <summary>
            /// The disk wins here, while the stream methods below prefer a package part. The
            /// package lookup uses the entry-assembly base, not the app domain base used for
            /// assemblies.
            /// </summary>
            public override bool FileExists(string path)
            {
                if (File.Exists(path))
                    return true;
                Uri partUri = ToPackagePath(path);
                return CurrentPackage.PartExists(partUri);
            }

            /// <summary>
            /// Only Open with Read access consults the package, so any write or create request
            /// always goes to the disk. When a matching part exists, the share argument is ignored.
            /// </summary>
            public Stream OpenInputFileStream(string path, FileMode mode, FileAccess access, FileShare share)
            {
                if (mode == FileMode.Open && access == FileAccess.Read)
                {
                    Uri partUri = ToPackagePath(path);
                    if (CurrentPackage.PartExists(partUri))
                    {
                        return CurrentPackage.GetPart(partUri).GetStream(mode, access);
                    }
                    else
                    {
                        return new FileStream(path, mode, access, share);
                    }
                }
                else
                    return new FileStream(path, mode, access, share);
            }

            /// <summary>
            /// bufferSize only applies to disk streams, because package parts open with just mode
            /// and access.
            /// </summary>
            public override Stream OpenInputFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize)
            {
                if (mode == FileMode.Open && access == FileAccess.Read)
                {
                    Uri partUri = ToPackagePath(path);
                    if (CurrentPackage.PartExists(partUri))
                    {
                        return CurrentPackage.GetPart(partUri).GetStream(mode, access);
                    }
                    else
                    {
                        return new FileStream(path, mode, access, share, bufferSize);
                    }

                }
                else
                    return new FileStream(path, mode, access, share, bufferSize);
            }
            /// <summary>
            /// This overload is always read-only and checks the package before the disk.
            /// </summary>
            public Stream OpenInputFileStream(string path)
            {
                Uri partUri = ToPackagePath(path);
                if (CurrentPackage.PartExists(partUri))
                {
                    return CurrentPackage.GetPart(partUri).GetStream(FileMode.Open, FileAccess.Read);
                }
                else
                {
                    return new FileStream(path, FileMode.Open, FileAccess.Read);
                }
            }
        }
        /// <summary>
        /// The runtime creates this host from HostType and HostArguments, so the layer is built
        /// once for each host.
        /// </summary>
        public class IRHost : ScriptHost
        {
            public IRHost(Package pkg)
            {
                PAL_ = new PackagePAL(pkg);
            }

            private PlatformAdaptationLayer PAL_;
            public override PlatformAdaptationLayer PlatformAdaptationLayer
            {
                get
                {
                    return PAL_;
                }
            }
        }
    }
}
