// Sustituto (stubs/) de un programa 3D con su conector: 3ds Max, Maya, Blender, SketchUp, Cinema 4D,
// Houdini, Unreal o Unity, cuyos conectores corren dentro de esos programas y no están en el
// repositorio. No es ninguno de ellos: un proceso que se registra en la carpeta «conexiones» de la
// app y contesta a PING, STATE y ENQUEUE por su puerto de 127.0.0.1 como lo hacen los conectores.
//
//   mono Programa3D.exe <programa> <versión> [formatos]     p. ej.  blender 4.2   ·   3dsmax 2026
//
// La carpeta de datos es la de la app: VELBEREX_BETA_DATOS, o LocalApplicationData/callaLioBeta.
// Con ENQUEUE espera al marcador «ready» (o «error») del pedido, lee el fichero del modelo y deja el
// resultado en «last» de STATE. Termina al cerrarse su entrada estándar o al leer «salir», y entonces
// borra su fichero de registro.
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Programa3D;

internal static class Programa
{
    private const string VersionConector = "0.1.0";

    private static string _programa = "3dsmax", _version = "2026", _fichero = "", _inicio = "";
    private static string[] _formatos = [];
    private static int _puerto;
    private static readonly int Pid = Process.GetCurrentProcess().Id;
    private static readonly BlockingCollection<Dictionary<string, string>> Cola = new();
    private static readonly object Cerrojo = new();
    private static Dictionary<string, object?>? _actual, _ultimo;

    private static int Main(string[] args)
    {
        if (args.Length > 0) _programa = args[0];
        if (args.Length > 1) _version = args[1];
        _formatos = args.Length > 2 ? args[2].Split(',') : _programa switch
        {
            "3dsmax" => ["max"],
            "blender" => ["gltf", "fbx"],
            "sketchup" => ["glb"],
            "cinema4d" => ["fbx", "gltf"],
            "maya" or "unity" => ["fbx"],
            "houdini" => ["gltf", "glb"],
            "unreal" => ["gltf", "fbx"],
            _ => ["gltf", "glb", "fbx"],
        };
        string datos = Environment.GetEnvironmentVariable("VELBEREX_BETA_DATOS") is { Length: > 0 } d
            ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "callaLioBeta");
        string carpeta = Path.Combine(datos, "conexiones");
        Directory.CreateDirectory(carpeta);

        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        _puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        _fichero = Path.Combine(carpeta, $"{_programa}-{Pid}.json");
        _inicio = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
        Registra();

        new Thread(() => Escucha(escucha)) { IsBackground = true }.Start();
        new Thread(Trabaja) { IsBackground = true }.Start();
        // Como el conector: el fichero de registro que falta se vuelve a escribir.
        new Thread(() => { while (true) { Thread.Sleep(1000); if (!File.Exists(_fichero)) Registra(); } }) { IsBackground = true }.Start();
        Console.CancelKeyPress += (_, _) => Borra();

        Console.WriteLine($"{_programa} {_version} escuchando en 127.0.0.1:{_puerto} ({_fichero})");
        string? linea;
        while ((linea = Console.ReadLine()) != null && linea.Trim() != "salir") { }
        Borra();
        return 0;
    }

    private static void Borra()
    {
        try { File.Delete(_fichero); } catch { }
    }

    private static void Registra()
    {
        try
        {
            var texto = Json(new Dictionary<string, object?>
            {
                ["program"] = _programa, ["pid"] = Pid, ["port"] = _puerto, ["started"] = _inicio,
                ["version"] = _version, ["connector"] = VersionConector,
            });
            File.WriteAllText(_fichero + ".tmp", texto);
            if (File.Exists(_fichero)) File.Delete(_fichero);
            File.Move(_fichero + ".tmp", _fichero);
        }
        catch (Exception e) { Console.Error.WriteLine("registro: " + e.Message); }
    }

    private static void Escucha(TcpListener escucha)
    {
        while (true)
        {
            TcpClient cliente;
            try { cliente = escucha.AcceptTcpClient(); }
            catch { return; }
            ThreadPool.QueueUserWorkItem(_ => Atiende(cliente));
        }
    }

    // Una petición por conexión: «VELBEREX 1 ORDEN», líneas clave=valor y «END»; una línea JSON de respuesta.
    private static void Atiende(TcpClient cliente)
    {
        using (cliente)
        {
            try
            {
                cliente.ReceiveTimeout = 2000;
                var ns = cliente.GetStream();
                var lector = new StreamReader(ns, new UTF8Encoding(false));
                string orden = "";
                var campos = new Dictionary<string, string>();
                int leidos = 0;
                string? l;
                while ((l = lector.ReadLine()) != null && (leidos += l.Length) < 65536)
                {
                    if (l.Trim() == "END") break;
                    if (orden.Length == 0)
                    {
                        var t = l.Split([' '], StringSplitOptions.RemoveEmptyEntries);
                        orden = t.Length >= 3 && t[0] == "VELBEREX" ? t[2].ToUpperInvariant() : "?";
                        continue;
                    }
                    int i = l.IndexOf('=');
                    if (i > 0) campos[l.Substring(0, i).Trim()] = l.Substring(i + 1);
                }
                Dictionary<string, object?> r = orden switch
                {
                    "PING" => Anuncio(),
                    "STATE" => Estado(),
                    "ENQUEUE" => Encola(campos),
                    _ => new() { ["ok"] = false, ["error"] = "orden desconocida: " + orden },
                };
                var bytes = Encoding.UTF8.GetBytes(Json(r) + "\n");
                ns.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e) { Console.Error.WriteLine("petición: " + e.Message); }
        }
    }

    private static Dictionary<string, object?> Anuncio()
    {
        var r = new Dictionary<string, object?>
        {
            ["ok"] = true, ["pid"] = Pid, ["program"] = _programa, ["programVersion"] = _version,
            ["version"] = VersionConector, ["renderer"] = "Programa3D", ["project"] = "", ["elevated"] = false,
            ["formats"] = _formatos, ["engines"] = new string[0],
        };
        lock (Cerrojo) r["busy"] = _actual != null || Cola.Count > 0;
        if (_programa == "3dsmax" && int.TryParse(_version, out int anio)) r["maxYear"] = anio;
        return r;
    }

    private static Dictionary<string, object?> Estado()
    {
        var r = Anuncio();
        lock (Cerrojo) { r["current"] = _actual; r["last"] = _ultimo; }
        return r;
    }

    private static Dictionary<string, object?> Encola(Dictionary<string, string> c)
    {
        string Campo(string k) => c.TryGetValue(k, out var v) ? v : "";
        if (Campo("id").Length == 0) return new() { ["ok"] = false, ["error"] = "falta id" };
        if (Campo("file").Length == 0 && Campo("maxfile").Length == 0) return new() { ["ok"] = false, ["error"] = "falta file" };
        if (Campo("ready").Length == 0) return new() { ["ok"] = false, ["error"] = "falta ready" };
        Cola.Add(c);
        Console.WriteLine("ENQUEUE " + Campo("id") + " " + Campo("file"));
        return new() { ["ok"] = true, ["queued"] = Cola.Count };
    }

    // Un pedido tras otro: espera su descarga (ready/error, avance de progress) y lo «importa».
    private static void Trabaja()
    {
        foreach (var c in Cola.GetConsumingEnumerable())
        {
            string Campo(string k) => c.TryGetValue(k, out var v) ? v : "";
            string id = Campo("id");
            var reloj = Stopwatch.StartNew();
            bool ok = false;
            int objetos = 0;
            var faltan = new List<string>();
            string error = "";
            lock (Cerrojo) _actual = new() { ["id"] = id, ["phase"] = "download", ["pct"] = 0 };
            while (true)
            {
                if (Campo("error").Length > 0 && File.Exists(Campo("error")))
                {
                    error = File.ReadLines(Campo("error")).FirstOrDefault() ?? "download failed";
                    break;
                }
                if (File.Exists(Campo("ready")))
                {
                    lock (Cerrojo) _actual = new() { ["id"] = id, ["phase"] = "import", ["pct"] = 0 };
                    (ok, objetos, error) = Importa(Campo("file").Length > 0 ? Campo("file") : Campo("maxfile"), faltan);
                    break;
                }
                if (reloj.Elapsed > TimeSpan.FromMinutes(10)) { error = "the download did not finish"; break; }
                try
                {
                    if (File.Exists(Campo("progress"))
                        && double.TryParse(File.ReadAllText(Campo("progress")).Split(';')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double pct))
                        lock (Cerrojo) _actual = new() { ["id"] = id, ["phase"] = "download", ["pct"] = pct };
                }
                catch { }
                Thread.Sleep(200);
            }
            lock (Cerrojo)
            {
                _actual = null;
                _ultimo = new()
                {
                    ["id"] = id, ["when"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture), ["ok"] = ok,
                    ["objects"] = objetos, ["missing"] = faltan, ["msTotal"] = reloj.ElapsedMilliseconds, ["error"] = error,
                };
            }
            Console.WriteLine($"importado {id}: ok={ok} objetos={objetos} faltan={faltan.Count} {error}");
        }
    }

    // Lee el fichero: en un .gltf cuenta los nodos con malla y busca las imágenes que no están.
    private static (bool, int, string) Importa(string ruta, List<string> faltan)
    {
        try
        {
            if (!File.Exists(ruta)) return (false, 0, "file not found: " + ruta);
            if (!ruta.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase))
                return (File.ReadAllBytes(ruta).Length > 0, 1, "");
            string texto = File.ReadAllText(ruta);
            string dir = Path.GetDirectoryName(ruta) ?? "";
            foreach (Match m in Regex.Matches(texto, @"""uri""\s*:\s*""([^""]+)"""))
            {
                string uri = Uri.UnescapeDataString(m.Groups[1].Value);
                if (!uri.StartsWith("data:") && !File.Exists(Path.Combine(dir, uri))) faltan.Add(uri);
            }
            return (true, Math.Max(1, Regex.Matches(texto, @"""mesh""\s*:").Count), "");
        }
        catch (Exception e) { return (false, 0, e.Message); }
    }

    private static string Json(object? v)
    {
        switch (v)
        {
            case null: return "null";
            case bool b: return b ? "true" : "false";
            case string s:
                var sb = new StringBuilder("\"");
                foreach (char ch in s)
                    sb.Append(ch switch
                    {
                        '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t",
                        < ' ' => "\\u" + ((int)ch).ToString("x4"),
                        _ => ch.ToString(),
                    });
                return sb.Append('"').ToString();
            case int or long or double:
                return Convert.ToString(v, CultureInfo.InvariantCulture)!;
            case IDictionary<string, object?> d:
                return "{" + string.Join(",", d.Select(kv => Json(kv.Key) + ":" + Json(kv.Value))) + "}";
            case IEnumerable e:
                return "[" + string.Join(",", e.Cast<object?>().Select(Json)) + "]";
            default: return Json(v.ToString());
        }
    }
}
