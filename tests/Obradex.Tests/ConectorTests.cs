using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Obradex;
using Rhino;
using Rhino.PlugIns;

namespace Obradex.Tests
{
    public class ConectorTests
    {
        public ConectorTests() { _ = Entorno.Datos; }

        static UIControlledApplication Arranque() =>
            new UIControlledApplication(new ControlledApplication { VersionNumber = "2027" }, IntPtr.Zero);

        [Fact]
        public void Revit_ElCargadorArrancaElConectorQueSeRegistraYContesta()
        {
            var uic = Arranque();
            var cargador = new Loader();
            Assert.Equal(Result.Succeeded, cargador.OnStartup(uic));
            try
            {
                var reg = Json.LeeObjetoPlano(File.ReadAllText(Directory.GetFiles(Entorno.Conexiones, "revit-*.json")[0]));
                Assert.Equal(Process.GetCurrentProcess().Id.ToString(), reg["pid"]);
                Assert.Equal("2027", reg["version"]);
                Assert.Equal(Ver.Conector, reg["connector"]);
                int puerto = int.Parse(reg["port"]);
                Assert.InRange(puerto, Ver.PuertoBase, Ver.PuertoBase + Ver.PuertosExtra);

                // Revit ocioso con un proyecto abierto: el anuncio lleva su título.
                uic.LanzaIdling(Entorno.Revit("Casa"));
                var ping = Json.LeeObjetoPlano(Entorno.Pide(puerto, "PING"));
                Assert.Equal("true", ping["ok"]);
                Assert.Equal("revit", ping["program"]);
                Assert.Equal("2027", ping["programVersion"]);
                Assert.Equal("Casa", ping["project"]);
                Assert.Equal("false", Json.LeeObjetoPlano(Entorno.Pide(puerto, "STATE"))["busy"]);
            }
            finally { Assert.Equal(Result.Succeeded, cargador.OnShutdown(uic)); }
            Assert.Empty(Directory.GetFiles(Entorno.Conexiones, "revit-*.json"));
        }

        [Fact]
        public void Revit_SinLaLogicaElCargadorLoAnotaYAcabaBien()
        {
            string dll = Path.Combine(Path.GetDirectoryName(typeof(Loader).Assembly.Location), "velberex_connector.dll");
            File.Move(dll, dll + ".fuera");
            try { Assert.Equal(Result.Succeeded, new Loader().OnStartup(Arranque())); }
            finally { File.Move(dll + ".fuera", dll); }
            Assert.Contains("falta velberex_connector.dll",
                File.ReadAllText(Path.Combine(Entorno.Datos, "3dskyhub", "registro_revit.log")));
            Assert.False(Directory.Exists(Entorno.Conexiones) && Directory.GetFiles(Entorno.Conexiones).Length > 0);
        }

        [Fact]
        public void Enqueue_ElLanzadorRecibeElMotivoDelRechazo()
        {
            var con = new Connector();
            Assert.True(con.Arranca());
            try
            {
                int p = Entorno.Puerto();
                // Los campos que manda la app para Revit (Acciones.cs); en Linux la ruta no lleva unidad.
                Assert.Equal("{\"ok\":false,\"error\":\"file debe ser una ruta absoluta\"}", Entorno.Pide(p, "ENQUEUE",
                    "id=42\nfile=/tmp/a/m.gltf\nformat=gltf\nassetdir=/tmp/a\nname=Silla\nready=/tmp/a/_LISTO_gltf\n"
                    + "error=/tmp/a/_ERROR_gltf\nvia=app\nprogress=/tmp/a/_PROGRESO\n"));
                Assert.Equal("{\"ok\":false,\"error\":\"falta id\"}", Entorno.Pide(p, "ENQUEUE", "file=C:\\a\\m.gltf\n"));
                Assert.Equal("false", Json.LeeObjetoPlano(Entorno.Pide(p, "HOLA"))["ok"]);
                Assert.Equal("false", Json.LeeObjetoPlano(Entorno.Pide(p, "STATE"))["busy"]);
            }
            finally { con.Para(); }
            Assert.Empty(Directory.GetFiles(Entorno.Conexiones));
        }

        [Fact]
        public void Cola_LaOrdenCorreCuandoEstaListaYQuedaEnLast()
        {
            AppDomain.CurrentDomain.SetData("velberex.dir", "revit");
            var con = new Connector();
            Assert.True(con.Arranca());
            int pedidas = 0;
            con.PideContexto = () => pedidas++;
            try
            {
                int p = Entorno.Puerto();
                string d = Entorno.Carpeta("cola");
                string f = Entorno.Gltf(Path.Combine(d, "m.gltf"), new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, new ushort[] { 0, 1, 2 },
                    "[{\"attributes\":{\"POSITION\":0},\"indices\":1}]");
                // En Linux ValidaRutas rechaza toda ruta (sin letra de unidad): la orden entra a la cola directamente.
                var cola = (List<Orden>)typeof(Connector).GetField("cola", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(con);
                Orden Orden(string id) => new Orden(new Dictionary<string, string> { { "id", id }, { "file", f },
                    { "ready", Path.Combine(d, "_LISTO_gltf") }, { "error", Path.Combine(d, "_ERROR_gltf") }, { "progress", Path.Combine(d, "_PROGRESO") } });
                cola.Add(Orden("A1"));
                File.WriteAllText(Path.Combine(d, "_PROGRESO"), "42;0;0");
                con.Tick();
                Assert.False(con.HayTrabajo);
                Assert.Contains("\"current\":{\"id\":\"A1\",\"phase\":\"download\",\"pct\":42}", Entorno.Pide(p, "STATE"));

                File.WriteAllText(Path.Combine(d, "_LISTO_gltf"), "m.gltf");
                con.Tick();
                Assert.True(con.HayTrabajo);
                Assert.Equal(1, pedidas);
                con.EjecutaPendiente(Entorno.Revit());
                string estado = Entorno.Pide(p, "STATE");
                Assert.Contains("\"current\":null", estado);
                Assert.Matches("\"last\":\\{\"id\":\"A1\",\"when\":\"[^\"]+\",\"ok\":true,\"objects\":1,\"missing\":\\[\\],\"msTotal\":\\d+,\"error\":\"\"\\}", estado);

                File.Delete(Path.Combine(d, "_LISTO_gltf"));
                File.WriteAllText(Path.Combine(d, "_ERROR_gltf"), "Download failed\nsegunda");
                cola.Add(Orden("B2"));
                con.Tick();
                Assert.Contains("\"ok\":false,\"objects\":0,\"missing\":[],\"msTotal\":", estado = Entorno.Pide(p, "STATE"));
                Assert.Contains("\"error\":\"Download failed\"}", estado);
            }
            finally
            {
                con.Para();
                AppDomain.CurrentDomain.SetData("velberex.dir", null);
            }
        }

        [Fact]
        public void Rhino_ElPlugInAnunciaRhinoYRechazaLaOrdenSoltada()
        {
            AppDomain.CurrentDomain.SetData("velberex.dir", null); // el cargador de Revit no ha pasado por aquí
            var plugin = new VelberexPlugIn();
            var doc = new RhinoDoc();
            string orden = Path.Combine(Entorno.Carpeta("rhino"), "pedido.3dskyhub");
            File.WriteAllText(orden, "VELBEREX 1 ENQUEUE\nid=9\nfile=/tmp/a/m.glb\nassetdir=/tmp/a\nEND\n");
            var consola = new StringWriter();
            var antes = Console.Out;
            Console.SetOut(consola);
            try
            {
                Assert.Equal(LoadReturnCode.Success, plugin.Carga());
                var ping = Json.LeeObjetoPlano(Entorno.Pide(Entorno.Puerto("rhino"), "PING"));
                Assert.Equal("rhino", ping["program"]);
                Assert.Equal("9", ping["programVersion"]);

                Assert.False(plugin.Lee(orden, doc));
                Assert.Contains("the dropped order was rejected (file debe ser una ruta absoluta)", consola.ToString());

                RhinoApp.LanzaClosing();
                Assert.Empty(Directory.GetFiles(Entorno.Conexiones, "rhino-*.json"));
                Assert.False(plugin.Lee(orden, doc));
                Assert.Contains("orden soltada rechazada: conector parado",
                    File.ReadAllText(Path.Combine(Entorno.Datos, "registro_revit.log")));
            }
            finally
            {
                Console.SetOut(antes);
                plugin.Descarga();
            }
        }
    }
}
