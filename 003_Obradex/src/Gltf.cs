// Lector de glTF 2.0 (.gltf con .bin o buffers data:, y .glb) sin paquetes ajenos: el contexto
// de carga del cargador no resuelve dependencias. Deja los triángulos ya en coordenadas del
// proyecto (Z arriba, pies) y las texturas incrustadas extraídas a la caché.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Obradex
{
    internal sealed class GMaterial
    {
        public string Nombre = "";
        // Color base lineal y su alfa.
        public double R = 1, G = 1, B = 1, A = 1;
        public double Rough = 1, Metal = 1, Transmision;
        public bool Mezcla;
        /// <summary>Ruta de la imagen del color base; null si no hay o no se encontró.</summary>
        public string Textura;
    }

    internal sealed class GModelo
    {
        public long Triangulos;
        /// <summary>En el orden del glTF; al final uno por defecto si alguna primitiva no lleva.</summary>
        public List<GMaterial> Materiales = new List<GMaterial>();
        public List<string> TexturasFaltan = new List<string>();
        /// <summary>Los triángulos en coordenadas del proyecto: 9 valores (3 puntos) por triángulo.</summary>
        public List<double> Puntos = new List<double>();
        /// <summary>El índice en Materiales de cada triángulo.</summary>
        public List<int> MaterialDe = new List<int>();
    }

    internal sealed class Gltf
    {
        private static readonly string[] Soportadas =
            { "KHR_materials_transmission", "KHR_texture_transform", "KHR_materials_emissive_strength" };

        private readonly string dir, cache;
        private readonly GModelo m = new GModelo();
        private object j;
        private byte[] bin;
        private byte[][] buffers;
        private int defecto = -1;

        private Gltf(string ruta, string dirCache)
        {
            dir = Path.GetDirectoryName(Path.GetFullPath(ruta));
            cache = dirCache;
        }

        public static GModelo Lee(string ruta, string dirCache)
        {
            byte[] todo;
            try { todo = File.ReadAllBytes(ruta); }
            catch (Exception e) { throw new AvisoError("Could not read the model file: " + e.Message); }
            try { return new Gltf(ruta, dirCache).Lee(todo); }
            catch (AvisoError) { throw; }
            catch (Exception e) { throw new AvisoError("The model file is damaged (" + e.Message + ")."); }
        }

        private GModelo Lee(byte[] todo)
        {
            string texto;
            if (todo.Length >= 12 && BitConverter.ToUInt32(todo, 0) == 0x46546C67) // "glTF": un .glb
            {
                texto = null;
                int p = 12;
                while (p + 8 <= todo.Length)
                {
                    int largo = BitConverter.ToInt32(todo, p);
                    uint tipo = BitConverter.ToUInt32(todo, p + 4);
                    if (tipo == 0x4E4F534A) texto = Encoding.UTF8.GetString(todo, p + 8, largo);
                    else if (tipo == 0x004E4942) { bin = new byte[largo]; Buffer.BlockCopy(todo, p + 8, bin, 0, largo); }
                    p += 8 + largo;
                }
                if (texto == null) throw new AvisoError("The model file is damaged (no glTF JSON chunk).");
            }
            else texto = Encoding.UTF8.GetString(todo);
            j = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 }
                .DeserializeObject(texto.TrimStart('\uFEFF'));
            if (!(j is Dictionary<string, object>)) throw new AvisoError("The model file is not glTF.");

            foreach (var x in Lista(j, "extensionsRequired"))
                if (Array.IndexOf(Soportadas, x as string) < 0)
                    throw new AvisoError("The model needs a glTF extension this connector cannot read (" + x + ").");

            // Se cuentan antes de leer nada más: un modelo que no cabe no gasta más tiempo.
            Recorre((malla, mt) =>
            {
                foreach (var p in Lista(Lista(j, "meshes")[malla], "primitives"))
                    if (Ent(p, "mode", 4) == 4 && Campo(Campo(p, "attributes"), "POSITION") != null)
                        m.Triangulos += Ent(Lista(j, "accessors")[Ent(p, Campo(p, "indices") != null ? "indices" : "POSITION", 0)], "count", 0) / 3;
            });
            if (m.Triangulos > Importador.MaxTriangulos) return m;

            buffers = new byte[Lista(j, "buffers").Length][];
            var mats = Lista(j, "materials");
            for (int i = 0; i < mats.Length; i++) m.Materiales.Add(Material(mats[i], i));
            Recorre(Malla);
            return m;
        }

        // ---- acceso al JSON ----------------------------------------------------------------

        private static object Campo(object o, string k)
        {
            object v = null;
            var d = o as Dictionary<string, object>;
            return d != null && d.TryGetValue(k, out v) ? v : null;
        }

        private static object[] Lista(object o, string k) { return Campo(o, k) as object[] ?? new object[0]; }

        private static double Num(object o, string k, double def)
        {
            var v = Campo(o, k);
            return v == null || v is string || v is bool ? def : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        private static int Ent(object o, string k, int def) { return (int)Num(o, k, def); }

        private static double[] Nums(object o, string k)
        {
            var a = Campo(o, k) as object[];
            return a == null ? null : a.Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
        }

        // ---- buffers, vistas y accesores ---------------------------------------------------

        private static byte[] Datos(string uri)
        {
            int coma = uri.IndexOf(',');
            return Convert.FromBase64String(uri.Substring(coma + 1));
        }

        private byte[] Buf(int i)
        {
            if (buffers[i] != null) return buffers[i];
            string uri = Campo(Lista(j, "buffers")[i], "uri") as string;
            if (uri == null)
            {
                if (bin == null) throw new AvisoError("The model file is damaged (no binary chunk).");
                return buffers[i] = bin;
            }
            if (uri.StartsWith("data:", StringComparison.Ordinal)) return buffers[i] = Datos(uri);
            string f = Path.Combine(dir, Uri.UnescapeDataString(uri));
            if (!File.Exists(f)) throw new AvisoError("A file of the model is missing: " + uri);
            return buffers[i] = File.ReadAllBytes(f);
        }

        private byte[] Vista(int v)
        {
            var bv = Lista(j, "bufferViews")[v];
            var r = new byte[Ent(bv, "byteLength", 0)];
            Buffer.BlockCopy(Buf(Ent(bv, "buffer", 0)), Ent(bv, "byteOffset", 0), r, 0, r.Length);
            return r;
        }

        private double[] Accesor(int i, out int comps)
        {
            var a = Lista(j, "accessors")[i];
            int n = Ent(a, "count", 0);
            string tipoDato = Campo(a, "type") as string ?? "SCALAR";
            comps = tipoDato == "VEC2" ? 2 : tipoDato == "VEC3" ? 3 : tipoDato == "VEC4" ? 4 : tipoDato == "MAT4" ? 16 : 1;
            var r = new double[n * comps];
            if (Campo(a, "bufferView") == null) return r; // sin vista: ceros
            var bv = Lista(j, "bufferViews")[Ent(a, "bufferView", 0)];
            byte[] buf = Buf(Ent(bv, "buffer", 0));
            int tipo = Ent(a, "componentType", 5126);
            int tam = tipo == 5126 || tipo == 5125 ? 4 : tipo == 5123 || tipo == 5122 ? 2 : 1;
            int paso = Ent(bv, "byteStride", 0);
            if (paso == 0) paso = tam * comps;
            int ini = Ent(bv, "byteOffset", 0) + Ent(a, "byteOffset", 0);
            for (int k = 0; k < n; k++)
                for (int c = 0; c < comps; c++)
                {
                    int p = ini + k * paso + c * tam;
                    double v;
                    switch (tipo)
                    {
                        case 5126: v = BitConverter.ToSingle(buf, p); break;
                        case 5125: v = BitConverter.ToUInt32(buf, p); break;
                        case 5123: v = BitConverter.ToUInt16(buf, p); break;
                        case 5122: v = BitConverter.ToInt16(buf, p); break;
                        case 5121: v = buf[p]; break;
                        case 5120: v = (sbyte)buf[p]; break;
                        default: throw new AvisoError("The model file is damaged (component type " + tipo + ").");
                    }
                    r[k * comps + c] = v;
                }
            return r;
        }

        // ---- materiales y texturas ---------------------------------------------------------

        private GMaterial Material(object mo, int i)
        {
            string nombre = Campo(mo, "name") as string;
            var g = new GMaterial { Nombre = string.IsNullOrEmpty(nombre) ? "Material " + (i + 1) : nombre };
            var pbr = Campo(mo, "pbrMetallicRoughness");
            var f = Nums(pbr, "baseColorFactor");
            if (f != null && f.Length >= 4) { g.R = f[0]; g.G = f[1]; g.B = f[2]; g.A = f[3]; }
            g.Rough = Num(pbr, "roughnessFactor", 1);
            g.Metal = Num(pbr, "metallicFactor", 1);
            g.Transmision = Num(Campo(Campo(mo, "extensions"), "KHR_materials_transmission"), "transmissionFactor", 0);
            g.Mezcla = Campo(mo, "alphaMode") as string == "BLEND";
            var tx = Campo(pbr, "baseColorTexture");
            if (tx != null) g.Textura = Imagen(Ent(tx, "index", 0));
            return g;
        }

        /// <summary>La ruta de la imagen de la textura: la del fichero, o la copia extraída a la caché.</summary>
        private string Imagen(int textura)
        {
            var tex = Lista(j, "textures")[textura];
            if (Campo(tex, "source") == null) return null;
            int i = Ent(tex, "source", 0);
            var im = Lista(j, "images")[i];
            string uri = Campo(im, "uri") as string;
            byte[] d;
            if (uri != null && !uri.StartsWith("data:", StringComparison.Ordinal))
            {
                string f = Path.GetFullPath(Path.Combine(dir, Uri.UnescapeDataString(uri)));
                if (File.Exists(f)) return f;
                if (!m.TexturasFaltan.Contains(uri)) m.TexturasFaltan.Add(uri);
                return null;
            }
            d = uri != null ? Datos(uri) : Vista(Ent(im, "bufferView", 0));
            string ext = d.Length > 1 && d[0] == 0x89 && d[1] == 0x50 ? ".png" : d.Length > 1 && d[0] == 0xFF && d[1] == 0xD8 ? ".jpg" : ".img";
            Directory.CreateDirectory(cache);
            string destino = Path.Combine(cache, "imagen" + i + ext);
            File.WriteAllBytes(destino, d);
            return destino;
        }

        // ---- escena ------------------------------------------------------------------------

        /// <summary>Recorre los nodos de la escena por defecto con su matriz en el mundo.</summary>
        private void Recorre(Action<int, double[]> malla)
        {
            var nodos = Lista(j, "nodes");
            var escenas = Lista(j, "scenes");
            IEnumerable<int> raices;
            if (escenas.Length > 0)
                raices = Lista(escenas[Ent(j, "scene", 0)], "nodes").Select(x => Convert.ToInt32(x));
            else
            {
                var hijos = new HashSet<int>(nodos.SelectMany(n => Lista(n, "children")).Select(x => Convert.ToInt32(x)));
                raices = Enumerable.Range(0, nodos.Length).Where(i => !hijos.Contains(i));
            }
            var camino = new HashSet<int>();
            foreach (int r in raices) Nodo(r, Identidad(), malla, camino);
        }

        private void Nodo(int i, double[] padre, Action<int, double[]> malla, HashSet<int> camino)
        {
            if (!camino.Add(i)) return; // un ciclo no es un árbol
            var n = Lista(j, "nodes")[i];
            double[] mt = Mul(padre, Local(n));
            if (Campo(n, "mesh") != null) malla(Ent(n, "mesh", 0), mt);
            foreach (var h in Lista(n, "children")) Nodo(Convert.ToInt32(h), mt, malla, camino);
            camino.Remove(i);
        }

        private static double[] Identidad() { return new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }; }

        /// <summary>La matriz local del nodo (por columnas, como glTF): la suya, o T·R·S.</summary>
        private static double[] Local(object n)
        {
            var mat = Nums(n, "matrix");
            if (mat != null && mat.Length == 16) return mat;
            var t = Nums(n, "translation") ?? new double[] { 0, 0, 0 };
            var q = Nums(n, "rotation") ?? new double[] { 0, 0, 0, 1 };
            var s = Nums(n, "scale") ?? new double[] { 1, 1, 1 };
            double x = q[0], y = q[1], z = q[2], w = q[3];
            return new[]
            {
                (1 - 2 * (y * y + z * z)) * s[0], 2 * (x * y + z * w) * s[0], 2 * (x * z - y * w) * s[0], 0,
                2 * (x * y - z * w) * s[1], (1 - 2 * (x * x + z * z)) * s[1], 2 * (y * z + x * w) * s[1], 0,
                2 * (x * z + y * w) * s[2], 2 * (y * z - x * w) * s[2], (1 - 2 * (x * x + y * y)) * s[2], 0,
                t[0], t[1], t[2], 1
            };
        }

        private static double[] Mul(double[] a, double[] b)
        {
            var r = new double[16];
            for (int c = 0; c < 4; c++)
                for (int f = 0; f < 4; f++)
                    for (int k = 0; k < 4; k++)
                        r[c * 4 + f] += a[k * 4 + f] * b[c * 4 + k];
            return r;
        }

        private static double Det(double[] a)
        {
            return a[0] * (a[5] * a[10] - a[9] * a[6]) - a[4] * (a[1] * a[10] - a[9] * a[2]) + a[8] * (a[1] * a[6] - a[5] * a[2]);
        }

        /// <summary>Los triángulos de una malla, llevados al mundo y de Y arriba en metros a Z arriba en pies.</summary>
        private void Malla(int malla, double[] mt)
        {
            bool gira = Det(mt) < 0;
            foreach (var p in Lista(Lista(j, "meshes")[malla], "primitives"))
            {
                var at = Campo(p, "attributes");
                if (Ent(p, "mode", 4) != 4 || Campo(at, "POSITION") == null) continue;
                int cp;
                double[] pos = Accesor(Ent(at, "POSITION", 0), out cp);
                int nv = pos.Length / cp;
                var w = new double[nv * 3];
                for (int v = 0; v < nv; v++)
                {
                    double x = pos[v * cp], y = pos[v * cp + 1], z = pos[v * cp + 2];
                    double wx = mt[0] * x + mt[4] * y + mt[8] * z + mt[12];
                    double wy = mt[1] * x + mt[5] * y + mt[9] * z + mt[13];
                    double wz = mt[2] * x + mt[6] * y + mt[10] * z + mt[14];
                    w[v * 3] = wx * Importador.Pie;
                    w[v * 3 + 1] = -wz * Importador.Pie;
                    w[v * 3 + 2] = wy * Importador.Pie;
                }
                int ci;
                double[] idx = Campo(p, "indices") != null
                    ? Accesor(Ent(p, "indices", 0), out ci)
                    : Enumerable.Range(0, nv).Select(v => (double)v).ToArray();
                int mat = Campo(p, "material") != null ? Ent(p, "material", 0) : Defecto();
                for (int t = 0; t + 2 < idx.Length; t += 3)
                {
                    int a = (int)idx[t], b = (int)idx[t + (gira ? 2 : 1)], c = (int)idx[t + (gira ? 1 : 2)];
                    foreach (int v in new[] { a, b, c })
                        for (int k = 0; k < 3; k++) m.Puntos.Add(w[v * 3 + k]);
                    m.MaterialDe.Add(mat);
                }
            }
        }

        private int Defecto()
        {
            if (defecto < 0)
            {
                defecto = m.Materiales.Count;
                m.Materiales.Add(new GMaterial { Nombre = "Default" });
            }
            return defecto;
        }
    }
}
