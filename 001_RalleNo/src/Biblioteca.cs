using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RalleNo;

public static class Biblioteca
{
    /// <summary>Modelos con todos los ficheros completos (por código + ric).</summary>
    private sealed record Local(string Codigo, string Ric, int Texturas, long Bytes);

    private static readonly object Cerrojo = new();
    private static readonly Dictionary<string, Local> PorCodigo = new();
    private static HashSet<string> _rics = new();
    private static long _versionLocales;
    public static long VersionLocales { get { lock (Cerrojo) return _versionLocales; } }

    public static void Escanear()
    {
        var nuevo = new Dictionary<string, Local>();
        try
        {
            var dir = Config.DirModelos;
            if (Directory.Exists(dir))
                foreach (var d in Directory.EnumerateDirectories(dir))
                {
                    var codigo = Resolver.CodigoDeCarpeta(Path.GetFileName(d));
                    if (codigo is null) continue;
                    Resolver.RegistrarCarpeta(codigo, Path.GetFileName(d));
                    if (!TieneListo(d)) continue;
                    nuevo[codigo] = Medir(codigo, d, RicDe(codigo));
                }
        }
        catch (Exception ex) { Registro.Log($"Escaneo de la biblioteca: {ex.Message}"); }
        lock (Cerrojo) { PorCodigo.Clear(); foreach (var kv in nuevo) PorCodigo[kv.Key] = kv.Value; Reconstruir(); }
        Registro.Log($"Biblioteca: {nuevo.Count} modelos en {Config.DirModelos}");
        EmitirCambios();
    }

    /// <summary>Si la lleva completa, pintamos el capullo aunque no sea del último catálogo
    /// — Oakland tiene archivos de descargas pasadas que el catálogo nuevo ya no trae.</summary>
    private static bool TieneListo(string dir)
    {
        try
        {
            if (File.Exists(Path.Combine(dir, "_LISTO"))) return true;
            return Directory.EnumerateFiles(dir, "_LISTO_*").Any(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    private static void Reconstruir()
    {
        _rics = PorCodigo.Values.Where(l => l.Ric.Length > 0).Select(l => l.Ric).ToHashSet();
        _versionLocales++;
    }

    private static Local Medir(string codigo, string dir, string ric)
    {
        var tex = 0; long bytes = 0;
        try
        {
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                bytes += f.Length;
                if (f.DirectoryName is { } d && d.Contains(Path.DirectorySeparatorChar + "textures", StringComparison.OrdinalIgnoreCase)) tex++;
            }
        }
        catch { /* medir es best-effort */ }
        return new Local(codigo, ric, tex, bytes);
    }

    private static string RicDe(string codigo)
    {
        if (Modo.Cliente)
        {
            // El índice en disco es del BACK; la fuente que cuenta es el catálogo
            // que recibe el CLIENTE. Sin esta consulta, el recuadro «Descargados»
            // del buscador se quedaba siempre en 0 en los clientes aunque la
            // biblioteca estuviera llena.
            try
            {
                return Catalogo.Con(cx =>
                {
                    using var cmd = cx.CreateCommand();
                    cmd.CommandText = "SELECT ric FROM fuente WHERE codigo=$c LIMIT 1";
                    cmd.Parameters.AddWithValue("$c", codigo);
                    return cmd.ExecuteScalar() as string ?? "";
                });
            }
            catch { return ""; }
        }
        try
        {
            var indice = Resolver.RutaIndice();
            if (!File.Exists(indice)) return "";
            var csb = new SqliteConnectionStringBuilder { DataSource = indice, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var cx = new SqliteConnection(csb.ToString());
            cx.Open();
            using var cmd = cx.CreateCommand();
            cmd.CommandText = "SELECT ric FROM modelos WHERE codigo=$c";
            cmd.Parameters.AddWithValue("$c", codigo);
            return cmd.ExecuteScalar() as string ?? "";
        }
        catch { return ""; }
    }

    /// <summary>Tras una descarga se actualiza solo: el COMPLETO, sin rescanear.</summary>
    public static void Registrar(string codigo, string ric)
    {
        var local = Medir(codigo, Resolver.DirModelo(codigo), ric);
        lock (Cerrojo) { PorCodigo[codigo] = local; Reconstruir(); }
        EmitirCambios();
    }

    /// <summary>Se borró una carpeta (vaciado de la caché del visor): si el modelo se
    /// había contado como completo, deja de estarlo. Sin esto el contador del buscador
    /// se quedaba diciendo «2 modelos» tras vaciar.</summary>
    public static void Revisar(string codigo)
    {
        bool quito;
        lock (Cerrojo)
        {
            if (!PorCodigo.ContainsKey(codigo)) return;
            if (TieneListo(Resolver.DirModelo(codigo))) return;
            quito = PorCodigo.Remove(codigo);
            if (quito) Reconstruir();
        }
        if (quito) EmitirCambios();
    }

    /// <summary>Si el RIC está en la biblioteca local completo — toda fuente:
    /// Oakland y Google también llevan su carpeta <ric> con _LISTO_<ric>.</summary>
    public static bool EsLocal(string ric)
    {
        if (string.IsNullOrEmpty(ric)) return false;
        lock (Cerrojo) return _rics.Contains(ric);
    }

    /// <summary>Copia del conjunto, para que el catálogo lo cache por número de versión
    /// (un «map» por modelo en 2.400 SKY y 746 Oakland durante un scroll rápido).</summary>
    public static HashSet<string> Rics() { lock (Cerrojo) return new HashSet<string>(_rics); }

    public static Dictionary<string, object?> Objeto()
    {
        int n, tex; long bytes;
        lock (Cerrojo) { n = PorCodigo.Count; tex = PorCodigo.Values.Sum(l => l.Texturas); bytes = PorCodigo.Values.Sum(l => l.Bytes); }
        long? libre = null;
        try
        {
            var raiz = Path.GetPathRoot(Path.GetFullPath(Config.DirModelos));
            if (!string.IsNullOrEmpty(raiz)) libre = new DriveInfo(raiz).AvailableFreeSpace;
        }
        catch { /* sin disco estimable */ }
        return new Dictionary<string, object?> { ["carpeta"] = Config.DirModelos, ["modelos"] = n, ["texturas"] = tex, ["bytes"] = bytes, ["libre_bytes"] = libre };
    }

    private static long _contadoVersion = -1, _contadoCatalogo = -1;

    /// <summary>Cuántos modelos completos de ESTA fuente hay en la biblioteca
    /// (no los totales del asset: un modelo puede tener de más sin bajar).</summary>
    public static int ContarDescargados()
    {
        long v;
        var cat = Catalogo.Version;
        lock (Cerrojo) { v = _versionLocales; if (_contadoVersion == v && _contadoCatalogo == cat) return _descargados; }
        var rics = Rics();
        var n = 0;
        if (rics.Count > 0)
            n = Catalogo.Con(cx =>
            {
                using var cmd = cx.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM assets WHERE ric IN (SELECT value FROM json_each($r))";
                cmd.Parameters.AddWithValue("$r", JsonSerializer.Serialize(rics));
                return Convert.ToInt32(cmd.ExecuteScalar());
            });
        lock (Cerrojo) { _descargados = n; _contadoVersion = v; _contadoCatalogo = cat; }
        return n;
    }
    private static int _descargados;

    /// <summary>Descargados y favoritos van en un único
    /// paquete a toda la UI.</summary>
    public static object Contadores() => new { descargados = ContarDescargados(), favoritos = Usuario.ContarFavoritos() };

    public static void EmitirCambios()
    {
        var d = Objeto(); d["tipo"] = "biblioteca"; Sucesos.Emitir(d);
        EmitirContadores();
    }

    /// <summary>Los recuadros «Descargados» y «Favoritos» del buscador — la UI se
    /// refresca sola al emitirlo, sin recargar la página. La biblioteca
    /// y los favoritos emiten por su lado; esto sirve a los dos a la vez.</summary>
    public static void EmitirContadores()
    {
        try { Sucesos.Emitir(new { tipo = "contadores", descargados = ContarDescargados(), favoritos = Usuario.ContarFavoritos() }); }
        catch (Exception e) { Registro.Log($"Contadores: {e.Message}"); }
    }
}
