using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Obradex
{
    /// <summary>
    /// El protocolo del conector. Parser, validación de rutas y lectura del progreso.
    /// Aislado de Revit para poder probarse sin él.
    /// </summary>
    internal static class Protocolo
    {
        public const string ExtOrden = ".3dskyhub";

        // Formatos de salida admitidos: extensión sólo en minúsculas.
        public static readonly string[] Formatos = { "gltf", "glb" };

        // Campos de la orden que llevan rutas.
        private static readonly string[] CamposRuta = { "file", "ready", "error", "assetdir", "thumb", "progress" };

        public static void Parsea(byte[] datos, int n, out string orden,
                                  out Dictionary<string, string> campos)
        {
            var lineas = Encoding.UTF8.GetString(datos, 0, n).Replace("\r", "").Split('\n');
            orden = "";
            campos = new Dictionary<string, string>();
            // The header must be "VELBEREX <x> <order>". The third token becomes the upper-case
            // order, and otherwise the order stays "".
            var c0 = lineas.Length > 0
                ? lineas[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                : new string[0];
            if (c0.Length >= 3 && c0[0] == "VELBEREX") orden = c0[2].ToUpperInvariant();
            for (int i = 1; i < lineas.Length; i++)
            {
                var l = lineas[i];
                // Lines after END are ignored. Without END, every line is read.
                if (l == "END") break;
                var eq = l.IndexOf('=');
                // eq > 0 skips lines that start with '='. The key is trimmed but the value is not,
                // and a repeated key keeps its last value.
                if (eq > 0) campos[l.Substring(0, eq).Trim()] = l.Substring(eq + 1);
            }
        }

        // --- Rutas: confinamiento de los campos relevantes -------------------------------------

        private static bool EsRed(string v)
        {
            v = (v ?? "").TrimStart();
            return v.StartsWith("\\\\") || v.StartsWith("//");
        }

        private static string Norm(string ruta)
        {
            try { return Path.GetFullPath((ruta ?? "").Trim()).ToLowerInvariant(); }
            catch { return (ruta ?? "").Trim().ToLowerInvariant(); }
        }

        private static string Nombre(string ruta)
        {
            // Both separators are treated as path breaks, so the name is taken the same way from
            // "a\b" and "a/b".
            var s = (ruta ?? "").Replace('\\', '/');
            int i = s.LastIndexOf('/');
            return i < 0 ? s : s.Substring(i + 1);
        }

        /// <summary>Devuelve null si los 6 campos de ruta son válidos; si no, el motivo.</summary>
        public static string ValidaRutas(Dictionary<string, string> c, string fichero)
        {
            // Network paths are rejected before the absolute-path check, so a UNC "file" gets the
            // network message.
            foreach (var k in CamposRuta)
            {
                string v = k == "file" ? fichero : Get(c, k);
                if (v.Length > 0 && EsRed(v)) return "ruta de red no permitida en " + k;
            }
            string f = (fichero ?? "").Trim();
            bool abs;
            // Only drive-letter paths such as "C:\x\m.glb" pass. Rooted paths like "\x\m.glb" and
            // "\\server\..." fail.
            try { abs = Path.IsPathRooted(f) && !f.StartsWith("\\") && f.Length > 2 && f[1] == ':'; }
            catch { abs = false; }
            if (!abs) return "file debe ser una ruta absoluta";
            string ext = Path.GetExtension(f).ToLowerInvariant();
            // ".GLB" is lowercased to "glb" first, so the extension check ignores case.
            if (System.Array.IndexOf(Formatos, ext.TrimStart('.')) < 0)
                return "file debe acabar en .gltf o .glb (" + ext + ")";
            var ready = Get(c, "ready");
            var error = Get(c, "error");
            if (ready.Length > 0 && !Nombre(ready).StartsWith("_LISTO",
                    StringComparison.OrdinalIgnoreCase))
                return "el nombre de ready debe empezar por _LISTO";
            if (error.Length > 0 && !Nombre(error).StartsWith("_ERROR",
                    StringComparison.OrdinalIgnoreCase))
                return "el nombre de error debe empezar por _ERROR";
            var ad = Get(c, "assetdir").Trim();
            if (ad.Length > 0)
            {
                // Norm lowercases both sides, so the plain != comparisons below ignore case.
                var dir = Norm(ad);
                var fobj = Norm(f);
                // The trailing separator stops "c:\a\bc\m.glb" from counting as inside "c:\a\b".
                string dentro = dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                // "file" may be directly in assetdir or in any subfolder of it.
                if (Path.GetDirectoryName(fobj) != dir && !fobj.StartsWith(dentro,
                        StringComparison.OrdinalIgnoreCase))
                    return "file no esta dentro de assetdir";
                // "ready" and "error" must sit directly in assetdir, not in a subfolder.
                if (ready.Length > 0 && Path.GetDirectoryName(Norm(ready)) != dir)
                    return "ready no esta en la carpeta de assetdir";
                if (error.Length > 0 && Path.GetDirectoryName(Norm(error)) != dir)
                    return "error no esta en la carpeta de assetdir";
            }
            return null;
        }

        // --- Estado en disco: progreso ---------------------------------------------------------

        public static string Get(Dictionary<string, string> c, string k)
        {
            string v;
            return c != null && c.TryGetValue(k, out v) && v != null ? v : "";
        }

        // FileShare.ReadWrite: otro proceso puede estar escribiendo y leer a mitad no puede trabar ni reventar.
        public static string PrimeraLinea(string ruta)
        {
            try
            {
                using (var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8, true))
                    return (sr.ReadLine() ?? "").Trim();
            }
            catch { return ""; }
        }

        // '70', '70.0', '70;estado': primer número, clamp 0..100. Inválido → -1.
        public static double LeeProgreso(string ruta)
        {
            if (string.IsNullOrEmpty(ruta)) return -1;
            var lin = PrimeraLinea(ruta);
            if (lin.Length == 0) return -1;
            // Only the text before the first ';' counts, and a decimal comma is accepted:
            // "70,5;copiando" gives 70.5.
            var tok = lin.Split(';')[0].Trim().Replace(',', '.');
            double v;
            if (!double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return -1;
            // Out-of-range values are clamped: 150 gives 100 and -3 gives 0. -1 is returned only
            // for a missing or unreadable value.
            return Math.Max(0, Math.Min(100, v));
        }
    }

    /// <summary>El log: %LOCALAPPDATA%\3dskyhub\registro_revit.log, rotación simple >1 MiB.</summary>
    internal static class Registro
    {
        private const string Nombre = "registro_revit.log";
        private const long Max = 1048576;      // > 1 MiB
        private const int Resto = 512 * 1024;  // conserva el último medio MiB
        private static int n;

        // Carpetas donde volcar el log: las de "3dskyhub" y "3dskyhub-beta" que existan.
        // VELBEREX_DATOS manda sola.
        public static List<string> Datos()
        {
            var lista = new List<string>();
            try
            {
                // When VELBEREX_DATOS is set, it is the only folder and it is created if needed.
                // Otherwise, only folders that already exist are used.
                var ext = Environment.GetEnvironmentVariable("VELBEREX_DATOS");
                if (!string.IsNullOrEmpty(ext))
                {
                    try { Directory.CreateDirectory(ext); } catch { }
                    lista.Add(ext);
                    return lista;
                }
                string baseLocal = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                if (string.IsNullOrEmpty(baseLocal))
                    baseLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                foreach (var sub in new[] { "3dskyhub", "3dskyhub-beta" })
                {
                    string d = Path.Combine(baseLocal, sub);
                    if (Directory.Exists(d)) lista.Add(d);
                }
            }
            catch { }
            return lista;
        }

        // Carpeta principal: la primera de Datos o, si no hay ninguna, %LOCALAPPDATA%\3dskyhub.
        public static string DatosPrincipal()
        {
            var lista = Datos();
            // The fallback folder is returned even if it does not exist, and it is not created
            // here.
            if (lista.Count > 0) return lista[0];
            string baseLocal = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            if (string.IsNullOrEmpty(baseLocal))
                baseLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(baseLocal, "3dskyhub");
        }

        // Sanea la línea antes de escribirla: los caracteres de control (\n \r \t \0…) se
        // sustituyen por un espacio, para que cada mensaje sea una sola entrada de log.
        public static string Limpia(string t)
        {
            var s = new StringBuilder(t == null ? 0 : t.Length);
            foreach (var ch in t ?? "")
                s.Append(ch < ' ' ? ' ' : ch);
            return s.ToString();
        }

        // Vuelca en cada carpeta de Datos; fallar una no anula la otra. Los errores se
        // ignoran en silencio. En la primera línea y cada 100 recorta por tamaño.
        public static void Log(string texto)
        {
            try
            {
                string l = "[" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "] " +
                           Limpia(texto) + "\n";
                // n is a plain static counter without locking, so concurrent calls may skip or
                // repeat a trim check.
                n++;
                // If Datos returns an empty list, the line is written nowhere.
                foreach (var carpeta in Datos())
                {
                    try
                    {
                        string ruta = Path.Combine(carpeta, Nombre);
                        // Trimming runs on the first call and every 100th call, counted per
                        // process. Between checks the log can grow past Max.
                        if (n == 1 || (n % 100) == 0) Recorta(ruta);
                        File.AppendAllText(ruta, l, new UTF8Encoding(false));
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void Recorta(string ruta)
        {
            try
            {
                var fi = new FileInfo(ruta);
                if (!fi.Exists || fi.Length <= Max) return;
                byte[] cola;
                using (var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite))
                {
                    // The file is larger than Max here, so it is always longer than Resto and
                    // seeking Resto bytes back from the end stays inside it.
                    fs.Seek(-Resto, SeekOrigin.End);
                    cola = new byte[Resto];
                    int got = 0;
                    while (got < Resto) { int r = fs.Read(cola, got, Resto - got); if (r <= 0) break; got += r; }
                }
                // The tail usually starts mid-line, so everything up to the first newline is
                // dropped; if there is no newline the whole tail is kept.
                int nl = Array.IndexOf(cola, (byte)'\n'); // cortar en el borde de línea
                int off = nl >= 0 ? nl + 1 : 0;
                string tmp = ruta + ".tmp";
                using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                    o.Write(cola, off, cola.Length - off);
                // File.Move does not overwrite, so the old log is deleted first. If the process
                // stops between the two calls, only the .tmp file is left.
                if (File.Exists(ruta)) File.Delete(ruta);
                File.Move(tmp, ruta);
            }
            catch { }
        }
    }

    /// <summary>
    /// Metadatos del conector: versión, programa y puertos.
    /// </summary>
    internal static class Ver
    {
        public const string Conector = "0.1.1";
        public const string Programa = "revit";
        public const int PuertoBase = 47930;
        /// <summary>
        /// This gives ten ports, 47930 to 47939.
        /// </summary>
        public const int PuertosExtra = 9;   // PuertoBase..PuertoBase+9
    }
}
