/*
 * Starts the program from a zip package embedded in the entry assembly as a resource. It preloads
 * a fixed list of scripting assemblies, trying a normal load first and falling back to the
 * package. It then loads the entry assembly from the package and invokes its Main with the package
 * and the arguments. An AssemblyResolve handler lets later by-name binds reach assemblies already
 * in the domain.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Reflection;

namespace OTKTest
{
  public class BootLoader
  {
    private static Assembly LoadAssemblyFromPackage(AppDomain domain, Package package, string file)
    {
      var uri = PackUriHelper.CreatePartUri(new Uri(file, UriKind.Relative));
      if (package.PartExists(uri))
      {
        var stream = package.GetPart(uri).GetStream(FileMode.Open, FileAccess.Read);
        var blob = new byte[stream.Length];
        var offset = 0;
        // Read may return fewer bytes than asked for, so the loop repeats until the buffer is full
        // or the stream ends.
        while (offset < blob.Length)
        {
          var read = stream.Read(blob, offset, blob.Length - offset);
          if (read <= 0)
            break;
          offset += read;
        }
        stream.Close();
        return domain.Load(blob);
      }
      else
        return null;
    }

    private static Assembly LoadAssembly(AppDomain domain, Package package, string file)
    {
      Assembly assembly;
      try
      {
        // Only a FileNotFoundException falls back to the package, and a part missing from the
        // package yields null.
        assembly = domain.Load(file);
      }
      catch (FileNotFoundException)
      {
        assembly = LoadAssemblyFromPackage(domain, package, file);
      }
      return assembly;
    }

    public static int Main(string[] args)
    {
      var domain = AppDomain.CurrentDomain;
      // Requested names are matched against the full names of loaded assemblies, and any name left
      // unmatched throws.
      domain.AssemblyResolve +=
          (sender, e) =>
          {
            foreach (var assembly in domain.GetAssemblies())
              if (e.Name == assembly.FullName)
                return assembly;
            throw new FileNotFoundException(e.Name);
          };
      var stream = Assembly
          .GetEntryAssembly()
          .GetManifestResourceStream("OTKTest.zip");
      var package = Package.Open(stream, FileMode.Open, FileAccess.Read);
      LoadAssembly(domain, package, "Microsoft.Dynamic.dll");
      LoadAssembly(domain, package, "Microsoft.Scripting.dll");
      LoadAssembly(domain, package, "Microsoft.Scripting.Core.dll");
      LoadAssembly(domain, package, "IronRuby.dll");
      LoadAssembly(domain, package, "IronRuby.Libraries.dll");
      LoadAssembly(domain, package, "IronRuby.Libraries.Yaml.dll");
      var assembly = LoadAssemblyFromPackage(domain, package, "OTKTest.EntryPoint.dll");
      var entry = assembly.GetType("OTKTest.EntryPoint")
                          .GetMethod("Main");
      var ret = (int)entry.Invoke(null, new object[] { package, args }); // package is argv[0]
      package.Close();
      return ret;
    }
  }
}
