using System.Globalization;
using System.Text.Json;

namespace RalleNo;

/// <summary>
/// La cuenta conectada: su llave (Bearer), guardada en <c>cuenta.json</c> de la carpeta de datos; el plan,
/// el lanzamiento, el cupo y el freno tal como los da el servidor; y lo que se lleva bajado en esta sesión.
/// Entrar abre la página de acceso de la web y pregunta al servidor hasta que la sesión queda aprobada.
/// </summary>
public static class Cuenta
{
    private static readonly object Cerrojo = new();
    private static string Fichero => Config.Ruta("cuenta.json");
    private static string? _token, _usuario, _plan;
    private static bool _lanzamiento;
    private static JsonElement? _cupo, _freno;
    private static DateTime _refrescada = DateTime.MinValue;
    private static int _refrescando;
    private static CancellationTokenSource? _entrando;
    private static readonly Dictionary<string, long> Gastos = new();
    private static readonly Dictionary<string, long> Extras = new();

    public static string? Token { get { lock (Cerrojo) return _token; } }
    public static bool Conectada => Token != null;
    public static string? Plan { get { lock (Cerrojo) return _plan; } }
    public static bool EnLanzamiento { get { lock (Cerrojo) return _lanzamiento; } }

    /// <summary>Código del modelo que se está bajando ahora.</summary>
    public static string? Descarga { get; set; }

    /// <summary>Al arrancar: la llave guardada, puesta al día con el servidor (sin red se queda como
    /// estaba) y después los avisos pendientes.</summary>
    public static async Task IniciarAsync()
    {
        try
        {
            if (File.Exists(Fichero))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(Fichero));
                string? Texto(string k) => doc.RootElement.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                lock (Cerrojo) { _token = Texto("key"); _usuario = Texto("usuario"); }
            }
        }
        catch (Exception e) { Registro.Log("Cuenta: no se pudo leer cuenta.json: " + e.Message); }
        if (Conectada) await RefrescarAsync();
        await Informes.ReintentarAsync("cuenta");
    }

    /// <summary>Abre la página de acceso y espera a que el servidor apruebe la sesión.</summary>
    public static async Task<(string? Usuario, string? Key)> EntrarAsync()
    {
        var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        lock (Cerrojo) { _entrando?.Cancel(); _entrando = cts; }
        try
        {
            string codigo, url;
            int intervalo;
            using (var ses = await ServidorRemoto.PostAsync("/v1/sesion", new { }, cts.Token))
            {
                var r = ses.RootElement;
                codigo = r.GetProperty("codigo").GetString()!;
                url = r.GetProperty("url").GetString()!;
                intervalo = r.TryGetProperty("intervalo", out var i) && i.ValueKind == JsonValueKind.Number ? Math.Max(1, i.GetInt32()) : 2;
            }
            Abrir.Url(url);
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(intervalo), cts.Token);
                using var doc = await ServidorRemoto.GetAsync("/v1/sesion/" + Uri.EscapeDataString(codigo), cts.Token);
                if (!doc.RootElement.TryGetProperty("key", out var k) || k.ValueKind != JsonValueKind.String) continue;   // 202: aún no
                string key = k.GetString()!;
                string? usuario = doc.RootElement.TryGetProperty("usuario", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
                lock (Cerrojo) { _token = key; _usuario = usuario; }
                Config.EscribirAtomico(Fichero, JsonSerializer.Serialize(new { key, usuario }));
                Registro.Log("Cuenta: sesión iniciada" + (usuario != null ? " (" + usuario + ")" : ""));
                await RefrescarAsync();
                _ = Task.Run(() => Informes.ReintentarAsync("cuenta"));
                return (usuario, key);
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            throw new ErrorLocal(409, "CANCELADO", "Sign-in was cancelled");
        }
        catch (ErrorServidor e)
        {
            throw new ErrorLocal(e.Estado == 0 ? 503 : 502, "RED", "Could not sign in: " + e.Message);
        }
        finally
        {
            lock (Cerrojo) if (_entrando == cts) _entrando = null;
            cts.Dispose();
        }
    }

    public static void Cancelar()
    {
        lock (Cerrojo) _entrando?.Cancel();
    }

    /// <summary>Cierra la sesión en el servidor (si se puede) y aquí.</summary>
    public static async Task SalirAsync()
    {
        if (Conectada)
        {
            try { using var _ = await ServidorRemoto.EnviarAsync(HttpMethod.Delete, "/v1/sesion", null, CancellationToken.None); }
            catch (ErrorServidor e) { Registro.Log("Cuenta: el servidor no cerró la sesión: " + e.Message); }
        }
        CerrarSesionLocal();
    }

    /// <summary>Olvida la llave y lo que dijo el servidor de ella.</summary>
    public static void CerrarSesionLocal()
    {
        lock (Cerrojo) { _token = _usuario = _plan = null; _lanzamiento = false; _cupo = _freno = null; }
        try { File.Delete(Fichero); } catch { }
        Registro.Log("Cuenta: sesión cerrada");
    }

    /// <summary>Desde la ventana: si hace rato que no se pregunta, pregunta en segundo plano.</summary>
    public static void RefrescarSiVieja()
    {
        if (!Conectada || DateTime.UtcNow - _refrescada < TimeSpan.FromMinutes(10)) return;
        if (Interlocked.Exchange(ref _refrescando, 1) == 1) return;
        _ = Task.Run(async () => { try { await RefrescarAsync(); } finally { _refrescando = 0; } });
    }

    /// <summary>GET /v1/cuenta: usuario, plan, lanzamiento, cupo y freno. 401 cierra la sesión; sin red no cambia nada.</summary>
    private static async Task RefrescarAsync()
    {
        try
        {
            using var doc = await ServidorRemoto.GetAsync("/v1/cuenta");
            var r = doc.RootElement;
            string? Texto(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            lock (Cerrojo)
            {
                _usuario = Texto("usuario") ?? _usuario;
                _plan = Texto("plan");
                _lanzamiento = r.TryGetProperty("lanzamiento", out var l) && l.ValueKind == JsonValueKind.True;
            }
            if (r.TryGetProperty("cupo", out var c)) PonerCupo(c);
            if (r.TryGetProperty("freno", out var f)) PonerFreno(f);
            _refrescada = DateTime.UtcNow;
        }
        catch (ErrorServidor e) when (e.Estado == 401) { CerrarSesionLocal(); }
        catch (Exception e) { Registro.Log("Cuenta: no se pudo refrescar: " + e.Message); }
    }

    public static Dictionary<string, object?> Objeto()
    {
        lock (Cerrojo)
            return new()
            {
                ["conectado"] = _token != null, ["usuario"] = _usuario, ["plan"] = _plan,
                ["lanzamiento"] = _lanzamiento, ["cupo"] = _cupo, ["freno"] = _freno,
            };
    }

    public static void PonerCupo(JsonElement cupo) { lock (Cerrojo) _cupo = cupo.Clone(); }
    public static void PonerFreno(JsonElement freno) { lock (Cerrojo) _freno = freno.Clone(); }

    // ----- lo bajado en esta sesión, por modelo y fichero -----

    public static void RegistrarDescarga(string codigo, string ruta, long bytes)
    {
        lock (Gastos) Gastos[codigo + "|" + ruta] = bytes;
    }

    /// <summary>Bytes apuntados para ese fichero del modelo (0 si ninguno).</summary>
    public static long MirarGasto(string codigo, string formato, string ruta)
    {
        lock (Gastos) return Gastos.TryGetValue(codigo + "|" + ruta, out var b) ? b : 0;
    }

    public static void PonerExtra(string codigo, long bytes)
    {
        lock (Gastos) Extras[codigo] = (Extras.TryGetValue(codigo, out var b) ? b : 0) + bytes;
    }

    public static string Fmt(long bytes) => bytes switch
    {
        < 1024 => bytes.ToString(CultureInfo.InvariantCulture) + " B",
        < 1 << 20 => (bytes / 1024d).ToString("0.#", CultureInfo.InvariantCulture) + " KB",
        < 1L << 30 => (bytes / 1048576d).ToString("0.#", CultureInfo.InvariantCulture) + " MB",
        _ => (bytes / 1073741824d).ToString("0.##", CultureInfo.InvariantCulture) + " GB",
    };
}
