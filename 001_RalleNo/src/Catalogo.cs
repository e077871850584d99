using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RalleNo;

/// <summary>
/// El catálogo del cliente: una base SQLite en la carpeta de datos (catalogo.db) que
/// se baja entera del servidor cuando cambia su versión y se cambia de una vez.
/// <para>Todas las consultas pasan por <see cref="Con{T}"/>: una sola conexión, de solo
/// lectura, tras un cerrojo. Sin catálogo aún, una base en memoria con el esquema vacío.</para>
/// </summary>
public static class Catalogo
{
    private static readonly object Cerrojo = new();
    private static readonly SemaphoreSlim Turno = new(1, 1);   // una actualización a la vez
    private static readonly TimeSpan Periodo = TimeSpan.FromMinutes(30);
    private static SqliteConnection? _cx;
    private static long _version = File.Exists(Ruta) ? 1 : 0;
    private static long _modelosVersion = -1;
    private static int _modelos;
    private static string _estado = "listo";
    private static string? _error;
    private static int? _pct;
    private static Task? _ciclo;

    private static string Ruta => Config.Ruta("catalogo.db");

    private const string Esquema =
        "CREATE TABLE assets(id INTEGER PRIMARY KEY, slug TEXT, title TEXT, ric TEXT, tier_free INTEGER, " +
        "categoria TEXT, subcategoria TEXT, marca TEXT, ruta TEXT, mini TEXT, fecha TEXT, palabras TEXT);" +
        "CREATE TABLE fuente(ric TEXT NOT NULL PRIMARY KEY, codigo TEXT NOT NULL, max_json TEXT NOT NULL, " +
        "bytes INTEGER, formatos TEXT, origen TEXT);" +
        "CREATE TABLE meta(clave TEXT PRIMARY KEY, valor TEXT);";

    /// <summary>Cambia con cada catálogo nuevo (0 = ninguno): las cachés de Fuentes y Biblioteca van por él.</summary>
    public static long Version => Interlocked.Read(ref _version);

    /// <summary>Una consulta sobre el catálogo. Las SqliteException pasan tal cual.</summary>
    public static T Con<T>(Func<SqliteConnection, T> f)
    {
        lock (Cerrojo)
        {
            _cx ??= Abrir();
            return f(_cx);
        }
    }

    private static SqliteConnection Abrir()
    {
        if (File.Exists(Ruta))
        {
            var cx = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = Ruta, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            cx.Open();
            return cx;
        }
        // Aún sin catálogo: el esquema vacío, para que todo responda «nada».
        var vacia = new SqliteConnection("Data Source=:memory:");
        vacia.Open();
        using var cmd = vacia.CreateCommand();
        cmd.CommandText = Esquema;
        cmd.ExecuteNonQuery();
        return vacia;
    }

    /// <summary>Comprueba ahora y después cada cierto tiempo, en segundo plano.</summary>
    public static void Iniciar()
    {
        lock (Cerrojo)
            _ciclo ??= Task.Run(async () =>
            {
                while (true)
                {
                    await ComprobarAsync(false);
                    await Task.Delay(Periodo);
                }
            });
    }

    /// <summary>Pregunta la versión al servidor; si es más nueva (o «forzado»), baja el catálogo y lo cambia.</summary>
    public static Task ComprobarAsync(bool forzado) => ActualizarAsync(forzado);

    /// <summary>Vuelve a bajar el catálogo entero, sea cual sea su versión.</summary>
    public static Task CargaCompletaAsync() => ActualizarAsync(true);

    private static async Task ActualizarAsync(bool siempre)
    {
        await Turno.WaitAsync();
        try
        {
            _estado = "comprobando"; _error = null;
            long remota; string? sha = null;
            using (var doc = await ServidorRemoto.GetAsync("/v1/catalogo/version"))
            {
                remota = doc.RootElement.GetProperty("version").GetInt64();
                if (doc.RootElement.TryGetProperty("sha256", out var s) && s.ValueKind == JsonValueKind.String) sha = s.GetString();
            }
            if (!siempre && File.Exists(Ruta) && remota <= VersionLocal())
            {
                _estado = "listo";
                return;
            }
            _estado = "descargando"; _pct = 0;
            string tmp = Ruta + ".nuevo";
            await BajarAsync(tmp, sha);
            Preparar(tmp, remota);
            lock (Cerrojo)
            {
                _cx?.Dispose();
                _cx = null;
                File.Move(tmp, Ruta, true);
                Interlocked.Increment(ref _version);
            }
            _estado = "listo"; _pct = null;
            Registro.Log($"Catálogo: versión {remota}");
            Biblioteca.Escanear();
            Biblioteca.EmitirContadores();
            Sucesos.Emitir(new { tipo = "catalogo" });
        }
        catch (Exception e)
        {
            _estado = "error"; _error = e.Message; _pct = null;
            Registro.Log("Catálogo: " + e.Message);
        }
        finally { Turno.Release(); }
    }

    private static async Task BajarAsync(string tmp, string? sha)
    {
        using var rsp = await ServidorRemoto.HttpFicheros.GetAsync(Config.Actual.ServidorUrl + "/v1/catalogo", HttpCompletionOption.ResponseHeadersRead);
        if (!rsp.IsSuccessStatusCode) throw ServidorRemoto.Traducir(rsp, await rsp.Content.ReadAsStringAsync());
        long? total = rsp.Content.Headers.ContentLength;
        using var hash = SHA256.Create();
        using (var f = File.Create(tmp))
        using (var s = await rsp.Content.ReadAsStreamAsync())
        {
            var buf = new byte[81920];
            long leidos = 0;
            int n;
            while ((n = await s.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                await f.WriteAsync(buf, 0, n);
                hash.TransformBlock(buf, 0, n, null, 0);
                leidos += n;
                if (total > 0) _pct = (int)(leidos * 100 / total.Value);
            }
        }
        hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        if (sha != null && !string.Equals(Convert.ToHexString(hash.Hash!), sha, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tmp);
            throw new IOException("el catálogo bajado no coincide con su sha256");
        }
    }

    /// <summary>Comprueba que el fichero nuevo se lee y le apunta la versión del servidor.</summary>
    private static void Preparar(string tmp, long version)
    {
        using var cx = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = tmp, Pooling = false }.ToString());
        cx.Open();
        using var cmd = cx.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM assets; SELECT COUNT(*) FROM fuente; " +
                          "CREATE TABLE IF NOT EXISTS meta(clave TEXT PRIMARY KEY, valor TEXT); " +
                          "DELETE FROM meta WHERE clave='version'; INSERT INTO meta(clave, valor) VALUES ('version', $v)";
        cmd.Parameters.AddWithValue("$v", version.ToString(System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>La versión del servidor que trae el catálogo local (0 si no se sabe).</summary>
    private static long VersionLocal()
    {
        try
        {
            return Con(cx =>
            {
                using var cmd = cx.CreateCommand();
                cmd.CommandText = "SELECT valor FROM meta WHERE clave='version'";
                return long.TryParse(Convert.ToString(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture), out long v) ? v : 0;
            });
        }
        catch (SqliteException) { return 0; }
    }

    /// <summary>Para /api/estado.</summary>
    public static object ObjetoEstado()
    {
        long v = Version;
        if (_modelosVersion != v)
        {
            try { _modelos = Con(cx => { using var c = cx.CreateCommand(); c.CommandText = "SELECT COUNT(*) FROM assets"; return Convert.ToInt32(c.ExecuteScalar()); }); }
            catch (SqliteException) { _modelos = 0; }
            _modelosVersion = v;
        }
        return new Dictionary<string, object?>
        {
            ["version"] = VersionLocal(),
            ["modelos"] = _modelos,
            ["actualizado"] = File.Exists(Ruta) ? File.GetLastWriteTimeUtc(Ruta).ToString("o") : null,
            ["estado"] = File.Exists(Ruta) || _estado != "listo" ? _estado : "sin_catalogo",
            ["pct"] = _pct,
            ["error"] = _error,
        };
    }
}
