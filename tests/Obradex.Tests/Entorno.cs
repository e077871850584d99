using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Obradex;

// El conector usa puertos fijos, variables de entorno y datos del dominio: una prueba cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obradex.Tests
{
    /// <summary>Carpetas de datos y de registro de las pruebas, y utilidades comunes.</summary>
    internal static class Entorno
    {
        public static readonly string Datos = Path.Combine(Path.GetTempPath(), "obradex-pruebas-" + Guid.NewGuid().ToString("N"));

        static Entorno()
        {
            Directory.CreateDirectory(Datos);
            Environment.SetEnvironmentVariable("VELBEREX_BETA_DATOS", Datos);   // registro de conexiones
            Environment.SetEnvironmentVariable("VELBEREX_DATOS", Datos);        // log y caché del conector
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Datos);          // log del cargador
        }

        public static string Carpeta(string nombre)
        {
            string d = Path.Combine(Datos, nombre);
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Conexiones => Path.Combine(Datos, "conexiones");

        /// <summary>El puerto anunciado en el fichero de registro de ese programa.</summary>
        public static int Puerto(string programa = "*")
        {
            string f = Directory.GetFiles(Conexiones, programa + "-*.json").Single();
            return int.Parse(Json.LeeObjetoPlano(File.ReadAllText(f))["port"]);
        }

        /// <summary>Una petición como las del lanzador (Canal.cs): la primera línea de la respuesta.</summary>
        public static string Pide(int puerto, string orden, string campos = "")
        {
            using (var c = new TcpClient("127.0.0.1", puerto))
            {
                var ns = c.GetStream();
                byte[] b = Encoding.UTF8.GetBytes("VELBEREX 1 " + orden + "\n" + campos + "END\n");
                ns.Write(b, 0, b.Length);
                var r = new StreamReader(ns, Encoding.UTF8);
                return r.ReadLine();
            }
        }

        /// <summary>Un proyecto abierto en una vista 3D, con un nivel y el recurso Generic.</summary>
        public static UIApplication Revit(string titulo = "Casa")
        {
            var doc = new Document { Title = titulo };
            var nivel = doc.Agrega(new Level { Name = "Level 1", Elevation = 10 });
            doc.ActiveView = doc.Agrega(new View { ViewType = ViewType.ThreeD, GenLevel = nivel });
            var app = new Autodesk.Revit.ApplicationServices.Application { ShortCurveTolerance = 0.00256 };
            app.Recursos.Add(new Asset("Generic", new AssetPropertyDoubleArray4d("generic_diffuse"),
                new AssetPropertyDouble("generic_glossiness"), new AssetPropertyDouble("generic_transparency")));
            return new UIApplication(app, IntPtr.Zero) { ActiveUIDocument = new UIDocument(doc) };
        }

        public static List<T> De<T>(Document doc) where T : Element =>
            new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

        /// <summary>
        /// Un .gltf con un buffer data: de posiciones (accesor 0, float VEC3) e índices (accesor 1, u16).
        /// </summary>
        public static string Gltf(string ruta, float[] pos, ushort[] idx, string primitivas,
            string nodos = "[{\"mesh\":0}]", string extra = "")
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            foreach (var f in pos) w.Write(f);
            foreach (var i in idx) w.Write(i);
            int lp = pos.Length * 4, li = idx.Length * 2;
            File.WriteAllText(ruta, "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":" + nodos
                + ",\"meshes\":[{\"primitives\":" + primitivas + "}]"
                + ",\"buffers\":[{\"byteLength\":" + (lp + li) + ",\"uri\":\"data:application/octet-stream;base64," + Convert.ToBase64String(ms.ToArray()) + "\"}]"
                + ",\"bufferViews\":[{\"buffer\":0,\"byteLength\":" + lp + "},{\"buffer\":0,\"byteOffset\":" + lp + ",\"byteLength\":" + li + "}]"
                + ",\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":" + pos.Length / 3 + ",\"type\":\"VEC3\"},"
                + "{\"bufferView\":1,\"componentType\":5123,\"count\":" + idx.Length + ",\"type\":\"SCALAR\"}]" + extra + "}");
            return ruta;
        }

        /// <summary>Un PNG de 4×4 de un solo color.</summary>
        public static byte[] Png(System.Drawing.Color c)
        {
            using (var b = new System.Drawing.Bitmap(4, 4))
            using (var ms = new MemoryStream())
            {
                using (var g = System.Drawing.Graphics.FromImage(b)) g.Clear(c);
                b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }

        public static Orden Orden(string id, string file, string categoria = "") =>
            new Orden(new Dictionary<string, string> { { "id", id }, { "file", file }, { "name", "Silla #12" }, { "category", categoria } });
    }
}
