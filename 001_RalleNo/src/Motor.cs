// El motor de Max viene en la carpeta max del lanzador. La fuente (velberex_beta_engine.ms)
// lleva su versión en la cabecera:
//     global skb_version = "0.14.0"
// y se despliega en la carpeta engine de la caché:
//     velberex_engine_<versión>.ms   motor versionado
//     velberex_beta_engine.ms        cargador fijo: lee actual.txt y hace fileIn
//     actual.txt                   nombre del motor vigente
using System.Text;
using System.Text.RegularExpressions;

namespace RalleNo;

public static class Motor
{
    // Nombre FIJO del cargador: no cambia entre versiones.
    public const string Cargador = "velberex_beta_engine.ms";
    private const string Fuente = "velberex_beta_engine.ms";
    const string Actual = "actual.txt";

    const string TextoCargador =
        "-- callalio: cargador del motor. Este fichero no cambia entre versiones: lee actual.txt (el nombre del\r\n" +
        "-- motor vigente, en esta misma carpeta) y lo carga.\r\n" +
        "(\r\n" +
        "    local skb_dir = getFilenamePath (getThisScriptFilename())\r\n" +
        "    local skb_nombre = \"\"\r\n" +
        "    try (\r\n" +
        "        local skb_f = openFile (skb_dir + \"actual.txt\")\r\n" +
        "        if skb_f != undefined do ( skb_nombre = trimRight (trimLeft (readLine skb_f)) ; close skb_f )\r\n" +
        "    ) catch ()\r\n" +
        "    if skb_nombre != \"\" and (doesFileExist (skb_dir + skb_nombre)) do fileIn (skb_dir + skb_nombre)\r\n" +
        ")\r\n";

    private static string? _version;

    private static string RutaFuente => Path.Combine(AppContext.BaseDirectory, "max", Fuente);

    public static string Version
    {
        get
        {
            if (_version != null) return _version;
            var v = "0.0.0";
            try
            {
                if (File.Exists(RutaFuente))
                    foreach (var linea in File.ReadLines(RutaFuente))
                    {
                        var m = Regex.Match(linea, @"^\s*global\s+skb_version\s*=\s*""([^""]+)""");
                        if (m.Success) { v = m.Groups[1].Value; break; }
                    }
            }
            catch { }
            return _version = v;
        }
    }

    private static string NombreVersionado =>
        "velberex_engine_" + Regex.Replace(Version, @"[^0-9A-Za-z.\-]", "_") + ".ms";

    /// Ruta del motor versionado
    public static string RutaVersionada => Config.Ruta("engine", NombreVersionado);

    public static string RutaCargador => Config.Ruta("engine", Cargador);

    /// Despliega el motor que viene en la carpeta del lanzador, apunta el cargador a él y
    /// borra los motores versionados de otras versiones.
    public static void Instalar()
    {
        try
        {
            var origen = RutaFuente;
            if (File.Exists(origen))
            {
                EscribirSiCambia(RutaVersionada, File.ReadAllBytes(origen));
                EscribirSiCambia(Config.Ruta("engine", Actual), Encoding.ASCII.GetBytes(NombreVersionado + "\r\n"));
                EscribirSiCambia(RutaCargador, Encoding.ASCII.GetBytes(TextoCargador));
                foreach (var otro in Directory.EnumerateFiles(Config.Ruta("engine"), "velberex_engine_*.ms"))
                    if (!string.Equals(Path.GetFileName(otro), NombreVersionado, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(otro); } catch { }
            }

            // La plantilla de arrastre se copia también si viene con el lanzador.
            var plano = Path.Combine(AppContext.BaseDirectory, "max", "drop_template.ms");
            if (File.Exists(plano))
                EscribirSiCambia(Config.Ruta("engine", "drop_template.ms"), File.ReadAllBytes(plano));
        }
        catch (Exception ex)
        {
            Registro.Log("No se pudo instalar el motor de Max: " + ex.Message);
        }
    }

    private static void EscribirSiCambia(string destino, byte[] contenido)
    {
        try
        {
            // Solo se escribe si el contenido cambió; la escritura pasa por un .tmp.
            if (File.Exists(destino) && File.ReadAllBytes(destino).AsSpan().SequenceEqual(contenido))
                return;
            File.WriteAllBytes(destino + ".tmp", contenido);
            File.Move(destino + ".tmp", destino, true);
            Registro.Log("Motor de Max: escrito " + Path.GetFileName(destino));
        }
        catch (Exception ex)
        {
            Registro.Log("Motor de Max: no se pudo escribir " + Path.GetFileName(destino) + ": " + ex.Message);
        }
    }
}
