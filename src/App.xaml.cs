/*
 * Keeps a single instance running and loads assemblies from resources embedded in this executable
 * when normal probing fails. OnStartup registers ResolveAssembly first and then takes a named
 * mutex, and a second copy exits immediately.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace Melrivik
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held in a field so the owned mutex stays reachable for the whole life of this instance.
        /// </summary>
        private Mutex mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            bool result;
            // The mutex is owned on creation, and result is false when a mutex with this name
            // already exists, meaning another instance holds it.
            mutex = new Mutex(true, "melrivik.draveto", out result);
            if (!result)
            {
                Environment.Exit(0);
                return;
            }
        }

        static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = executingAssembly.GetName();
            string resourcesAssemblyName = assemblyName.Name + ".resources";
            AssemblyName requestedName = new AssemblyName(args.Name);
            string resourceName = "";
            if (resourcesAssemblyName == requestedName.Name)
            {
                resourceName = assemblyName.Name + ".g.resources";
            }
            else
            {
                resourceName = requestedName.Name + ".dll";
                if (!requestedName.CultureInfo.Equals(CultureInfo.InvariantCulture))
                {
                    // A culture-specific request is looked up under a culture prefix, so Foo with
                    // culture de-DE becomes de-DE\Foo.dll.
                    resourceName = string.Format("{0}\\{1}", requestedName.CultureInfo, resourceName);
                }
            }
            using (Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(resourceName))
            {
                if (manifestResourceStream == null)
                {
                    // Returning null tells the runtime that this handler could not supply the
                    // assembly.
                    return null;
                }
                byte[] assemblyData = new byte[manifestResourceStream.Length];
                manifestResourceStream.Read(assemblyData, 0, assemblyData.Length);
                // The stream is buffered into a byte array, and the assembly is loaded from memory
                // rather than from a file path.
                return Assembly.Load(assemblyData);
            }
        }
    }
}
