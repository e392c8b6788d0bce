using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace GPQuabenia.RevitSelector
{
    public static class DependencyBootstrap
    {
        private static int initialized;

        /// <summary>
        /// Neither Revit nor the installer probes the add-in's own folder, so the add-in's
        /// dependencies are resolved from the folder that holds this DLL. The handler stays for the
        /// whole process, so it is registered only once.
        /// </summary>
        public static void Initialize()
        {
            if (Interlocked.Exchange(ref initialized, 1) == 1)
            {
                return;
            }
            var folder = Path.GetDirectoryName(typeof(DependencyBootstrap).Assembly.Location);
            AppDomain.CurrentDomain.AssemblyResolve += (s, args) =>
            {
                var path = Path.Combine(folder, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
        }
    }
}
