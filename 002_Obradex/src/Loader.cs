/*
 * Acts as the Revit entry point that loads a second assembly from its own folder and passes
 * startup and shutdown on to an IExternalApplication inside it. OnStartup reads that DLL into a
 * separate load context, creates Obradex.App and stores it in app. OnShutdown forwards only when
 * that instance was stored. Each outcome, failure included, is logged through Anota and reported
 * to Revit as Succeeded.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Autodesk.Revit.UI;

namespace Obradex
{
    public sealed class Loader : IExternalApplication
    {
        public const string LOADER_VERSION = "1";

        private const string Logica = "velberex_connector.dll";

        private IExternalApplication app;

        /// <summary>
        /// Appends one timestamped line under LOCALAPPDATA, turning CR and LF into spaces so each
        /// entry stays on one line. Any I/O error is swallowed, so logging never breaks startup.
        /// </summary>
        private static void Anota(string t)
        {
            try
            {
                string dir = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                if (string.IsNullOrEmpty(dir)) return;
                string carp = Path.Combine(dir, "3dskyhub");
                if (!Directory.Exists(carp)) Directory.CreateDirectory(carp);
                File.AppendAllText(Path.Combine(carp, "registro_revit.log"),
                    "[" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "] cargador v"
                    + LOADER_VERSION + ": " + t.Replace('\r', ' ').Replace('\n', ' ') + "\n");
            }
            catch { }
        }

        public Result OnStartup(UIControlledApplication a)
        {
            try
            {
                string carp = Path.GetDirectoryName(typeof(Loader).Assembly.Location);
                string ruta = Path.Combine(carp, Logica);
                if (!File.Exists(ruta))
                {
                    Anota("falta velberex_connector.dll en " + carp + ": no se carga nada");
                    return Result.Succeeded;
                }
                // Publishes the loader's folder so code in the loaded assembly can read it back
                // with AppDomain.GetData.
                AppDomain.CurrentDomain.SetData("velberex.dir", carp);
                // Passing false makes the context non-collectible, so it cannot be unloaded later.
                AssemblyLoadContext ctx = new AssemblyLoadContext("3dskyhub", false);
                Assembly asm;
                // Loading from an in-memory copy avoids loading straight from the file path.
                using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(ruta)))
                {
                    asm = ctx.LoadFromStream(ms);
                }
                // Passing true makes a missing type throw into the catch below instead of
                // returning null.
                Type t = asm.GetType("Obradex.App", true);
                app = (IExternalApplication)Activator.CreateInstance(t);
                app.OnStartup(a);
                Anota("logica " + asm.GetName().Version + " cargada de " + carp);
            }
            catch (Exception ex)
            {
                // Clearing app keeps OnShutdown from calling an instance whose OnStartup failed.
                app = null;
                Anota("no se pudo cargar la logica: " + ex.GetType().Name + ": " + ex.Message);
            }
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication a)
        {
            try { if (app != null) app.OnShutdown(a); }
            catch (Exception ex) { Anota("parada: " + ex.Message); }
            return Result.Succeeded;
        }
    }
}
