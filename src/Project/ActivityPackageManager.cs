using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace UiPath.Project
{
    /// <summary>
    /// Makes the assemblies of a project's activity packages loadable. The packages are not
    /// downloaded: each lies in the local packages folder (the PackagesFolder setting, beside the program by default) as
    /// name/version/, with its assemblies anywhere below.
    /// </summary>
    public class ActivityPackageManager
    {
        static readonly Dictionary<string, string> _assemblies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static ActivityPackageManager Instance { get; } = new ActivityPackageManager();

        public string PackagesFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["PackagesFolder"] ?? "packages");

        public void InstallProjectDependencies(IDictionary<string, string> dependencies)
        {
            foreach (var dependency in dependencies)
            {
                var folder = Path.Combine(PackagesFolder, dependency.Key, dependency.Value);
                foreach (var file in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
                    _assemblies[Path.GetFileNameWithoutExtension(file)] = Path.GetFullPath(file);
            }
        }

        /// <summary>
        /// The AssemblyResolve handler: loads an assembly of an installed package, or gives null.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            return _assemblies.TryGetValue(new AssemblyName(args.Name).Name, out var path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
