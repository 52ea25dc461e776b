// Example host: stands in for the product's Data Server, which is served nowhere. Like it, it loads
// the IDataPlugin exports found in its own folder, initializes them and uninitializes them at the end.
using System;
using System.ComponentModel.Composition.Hosting;
using Atlas.SoftwareConfiguration.DataServer.Shared;

namespace Atlas.SoftwareConfiguration.DataServer
{
    internal static class Program
    {
        private static void Main()
        {
            using (var container = new CompositionContainer(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory)))
            {
                // The list is taken once, so the same instances that get initialized are later
                // uninitialized.
                var plugins = container.GetExportedValues<IDataPlugin>();
                foreach (var plugin in plugins)
                {
                    plugin.Initialize();
                }
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
                // This runs inside the using block, so every plug-in is uninitialized before the
                // container is disposed.
                foreach (var plugin in plugins)
                {
                    plugin.UnInitialize();
                }
            }
        }
    }
}
