// Programa anfitrión: hace lo que hacen Revit y Rhino con el conector, sobre los sustitutos en
// memoria de stubs/ (RevitAPI, RevitAPIUI, RhinoCommon, System.Runtime.Loader).
//   revit <fichero .addin> [--proyecto Nombre] [--segundos N]
//     lee el manifiesto, carga el ensamblado que nombra, OnStartup con un
//     UIControlledApplication, bucle de mensajes que lanza Idling y ejecuta los eventos externos
//     pedidos, OnShutdown al salir. El documento abierto tiene una vista 3D y un nivel a cota 0.
//   rhino <fichero .rhp> [orden.3dskyhub ...] [--segundos N]
//     crea el plug-in, OnLoad, y ReadFile de cada orden "soltada".
// Por la entrada, una línea por orden: "salir" acaba; en Rhino, "cerrar" cierra Rhino (Closing)
// y cualquier otra línea es una orden soltada.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Application = System.Windows.Forms.Application;
using View = Autodesk.Revit.DB.View;
using System.Xml.Linq;
using ControlledApplication = Autodesk.Revit.ApplicationServices.ControlledApplication;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Rhino;
using Rhino.PlugIns;

static class Anfitrion
{
    static readonly ConcurrentQueue<string> Entrada = new ConcurrentQueue<string>();

    static int Main(string[] args)
    {
        if (args.Length < 2 || (args[0] != "revit" && args[0] != "rhino"))
        {
            Console.Error.WriteLine("uso: Anfitrion revit <.addin> [--proyecto N] [--segundos N] | rhino <.rhp> [orden ...] [--segundos N]");
            return 2;
        }
        var resto = args.Skip(2).ToList();
        string Opcion(string nombre, string def)
        {
            int i = resto.IndexOf(nombre);
            if (i < 0 || i + 1 >= resto.Count) return def;
            string v = resto[i + 1];
            resto.RemoveRange(i, 2);
            return v;
        }
        int segundos = int.Parse(Opcion("--segundos", "0"));
        string proyecto = Opcion("--proyecto", "Proyecto");

        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) Entrada.Enqueue(l.Trim()); })
            { IsBackground = true }.Start();
        return args[0] == "revit" ? Revit(args[1], proyecto, segundos) : Rhino(args[1], resto, segundos);
    }

    /// <summary>El bucle de mensajes: cada 100 ms el pulso del programa, hasta "salir" o el plazo.</summary>
    static void Bucle(int segundos, Action<string> linea, Action pulso)
    {
        var fin = segundos > 0 ? DateTime.UtcNow.AddSeconds(segundos) : DateTime.MaxValue;
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (s, e) =>
        {
            while (Entrada.TryDequeue(out var l))
            {
                if (l == "salir") { fin = DateTime.MinValue; break; }
                if (l.Length > 0) linea(l);
            }
            if (DateTime.UtcNow >= fin) { t.Stop(); Application.ExitThread(); return; }
            pulso();
        };
        t.Start();
        Application.Run();
    }

    static int Revit(string addin, string proyecto, int segundos)
    {
        var x = XDocument.Load(addin).Descendants("AddIn").First(a => (string)a.Attribute("Type") == "Application");
        string dll = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(addin)),
            x.Element("Assembly").Value.Trim().Replace('\\', Path.DirectorySeparatorChar));
        var ext = (IExternalApplication)Activator.CreateInstance(
            Assembly.LoadFrom(dll).GetType(x.Element("FullClassName").Value.Trim(), true));

        var doc = new Document { Title = proyecto };
        var nivel = doc.Agrega(new Level { Name = "Level 0", Elevation = 0 });
        doc.ActiveView = doc.Agrega(new View { Name = "{3D}", ViewType = ViewType.ThreeD, GenLevel = nivel });
        var app = new Autodesk.Revit.ApplicationServices.Application { ShortCurveTolerance = 0.00256 };
        app.Recursos.Add(new Asset("Generic", new AssetPropertyDoubleArray4d("generic_diffuse"),
            new AssetPropertyDouble("generic_glossiness"), new AssetPropertyDouble("generic_transparency")));
        var uiapp = new UIApplication(app, IntPtr.Zero) { ActiveUIDocument = new UIDocument(doc) };
        var uic = new UIControlledApplication(new ControlledApplication { VersionNumber = "2027", VersionBuild = "27.0.0.0" }, IntPtr.Zero);

        Console.WriteLine("OnStartup: " + ext.OnStartup(uic));
        Bucle(segundos, l => { }, () =>
        {
            ExternalEvent.EjecutaPedidos(uiapp);
            for (int i = 0; i < 50 && uic.LanzaIdling(uiapp); i++) { }
        });
        Console.WriteLine("OnShutdown: " + ext.OnShutdown(uic));
        Console.WriteLine("DirectShape en el documento: " + new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Count());
        return 0;
    }

    static int Rhino(string rhp, List<string> ordenes, int segundos)
    {
        var tipo = Assembly.LoadFrom(rhp).GetTypes().First(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
        var plugin = (FileImportPlugIn)Activator.CreateInstance(tipo);
        RhinoDoc.ActiveDoc = new RhinoDoc();
        Console.WriteLine("OnLoad: " + plugin.Carga());
        foreach (var o in ordenes) Entrada.Enqueue(o);
        Bucle(segundos, l =>
        {
            if (l == "cerrar") { RhinoApp.LanzaClosing(); Console.WriteLine("Closing"); }
            else Console.WriteLine("ReadFile " + l + ": " + plugin.Lee(l, RhinoDoc.ActiveDoc));
        }, () => { });
        RhinoApp.LanzaClosing();
        plugin.Descarga();
        Console.WriteLine("Objetos en el documento: " + RhinoDoc.ActiveDoc.Objects.Count);
        return 0;
    }
}
