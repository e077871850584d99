using System.Text.RegularExpressions;

namespace RalleNo;

// La versión del conector de cada app tal como está en el disco de esta instalación
// (<Instalacion>/conectores), para compararla con la que anuncian los conectores
// conectados.
public static class ConectorApp
{
    internal static readonly Regex Linea = new(@"^\s*VERSION\s*=\s*['""]([^'""]+)['""]",
        RegexOptions.Multiline | RegexOptions.Compiled);

    // Rhino y Revit: «version: x» en su manifest.yml.
    static readonly Regex LineaYml = new(@"^\s*version\s*:\s*['""]?([^'""\s#]+)",
        RegexOptions.Multiline | RegexOptions.Compiled);

    static readonly Regex LineaJson = new(@"""version""\s*:\s*""([^""]+)""",
        RegexOptions.Compiled);

    // Versión leída por programa (también cuando no se encontró).
    static readonly Dictionary<string, string?> Cache = new();

    // Versión del conector de una app concreta, leída sobre su conectores/<app>/ del disco.
    public static string? Version(string programa)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(programa, out var v)) return v;
            v = null;
            try
            {
                var pista = programa switch
                {
                    "sketchup" => Path.Combine("sketchup", "velberex_connector.rb"),
                    "blender" => Path.Combine("blender", "velberex_connector.py"),
                    "cinema4d" => Path.Combine("cinema4d", "velberex_connector.pyp"),
                    "maya" => Path.Combine("maya", "velberex_connector.py"),
                    "rhino" => Path.Combine("rhino", "rhino" + PuenteRhino.Admitidas[0], "manifest.yml"),
                    "houdini" => Path.Combine("houdini", "velberex_connector.py"),
                    "revit" => Path.Combine("revit", "revit" + PuenteRevit.Admitidas[0], "manifest.yml"),
                    "unreal" => Path.Combine("unreal", "velberex_connector.py"),
                    "unity" => Path.Combine("unity", "com.callalio.connector", "package.json"),
                    _ => null
                };
                if (pista is not null)
                {
                    var ruta = Path.Combine(AppContext.BaseDirectory, "conectores", pista);
                    // Rhino y Revit llevan un «manifest.yml»; Unity, un package.json; el resto, cabecera.
                    var patron = programa is "rhino" or "revit" ? LineaYml
                        : programa == "unity" ? LineaJson : Linea;
                    if (File.Exists(ruta) && patron.Match(File.ReadAllText(ruta)) is { Success: true } m)
                        v = m.Groups[1].Value;
                }
            }
            catch (Exception e) { Registro.Log($"Versión del conector de la app: {e.Message}"); }
            return Cache[programa] = v;
        }
    }

    // ¿Hay conexiones de esa app y versión cuyo conector anuncia una versión distinta
    // de la que está en el disco de esta instalación?
    public static bool ConectorViejo(string programa, string version, IEnumerable<Conexion> conexiones)
    {
        var app = Version(programa);
        return app is not null && conexiones.Any(c => c.Es(programa, version) && c.Conector.Length > 0 && c.Conector != app);
    }
}
