using System.Collections.Concurrent;

namespace RalleNo;

// Miniaturas que se bajan bajo demanda a la caché, en mini\<id/1000>\. Con tope de
// paralelismo y, tras un fallo, sin reintento durante cinco minutos.
public static class Miniaturas
{
    public static string Ruta(long id)
        => Config.Ruta("mini", (id / 1000) + "", id + ".jpg");

    // Ruta de la miniatura en la resolución que pide la ficha (n = imagen pedida, 1..N).
    // Primero la preview nueva, con tope de espera; si no hay, la imagen 1 cae en la
    // miniatura heredada y las demás en null. Nueva indica si salió de la preview nueva.
    public static async Task<(string? Ruta, bool Nueva)> ObtenerAnchoAsync(long id, int ancho, int n = 1)
    {
        try
        {
            string? ric = null;
            if (PreviewsNuevas.Activo && (ric = Consultas.RicDe(id)) is { Length: > 0 }
                && await PreviewsNuevas.ResolverConTopeAsync(ric,
                    TimeSpan.FromMilliseconds(n > 1 ? 3000 : 1500)) is { } p
                && n <= p.N)
            {
                if (await PreviewsNuevas.ImagenAsync(p, n, ancho) is { } r)
                    return (r, true);
            }
        }
        catch (Exception ex) { Registro.Log($"Preview nueva de {id}: {ex.Message}"); }
        if (n > 1) return (null, false);
        return (await ObtenerAsync(id), false);
    }

    // Ruta de la miniatura para mostrar en programas: la preview nueva si ya está en disco
    // o llega en 800 ms; si no, la heredada, que se baja en segundo plano si falta.
    public static string RutaParaProgramas(long id)
    {
        try
        {
            if (PreviewsNuevas.Activo)
            {
                var ric = Consultas.RicDe(id);
                var pre = PreviewsNuevas.ResolverEnMemoria(ric);
                if (pre != null)
                {
                    int[] tallas = [360, 480, 240, 720];
                    foreach (var talla in tallas)
                    {
                        var rutaTalla = PreviewsNuevas.RutaImagen(pre, 1, talla);
                        if (File.Exists(rutaTalla)) { CachesDisco.Toca(rutaTalla); return rutaTalla; }
                    }
                    var ft = PreviewsNuevas.ImagenAsync(pre, 1, 360);
                    if (ft.Wait(800) && ft.Result is { } rt) return rt;
                }
                else if (ric != null)
                {
                    // Sin entrada en memoria: se resuelve y se baja para la próxima vez.
                    PreviewsNuevas.ResolverAsync(ric).ContinueWith(t =>
                    {
                        if (t.Result is { } e) _ = PreviewsNuevas.ImagenAsync(e, 1, 360);
                    }, TaskContinuationOptions.OnlyOnRanToCompletion);
                }
            }
        }
        catch (Exception ex) { Registro.Log($"Miniatura para programas de {id}: {ex.Message}"); }
        var ruta = Ruta(id);
        CachesDisco.Toca(ruta);
        if (!File.Exists(ruta)) _ = ObtenerAsync(id);   // en segundo plano
        return ruta;
    }

    static Miniaturas()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("callalio-beta/" + Program.Version);
    }

    public static Task<string?> ObtenerAsync(long id)
    {
        var local = Ruta(id);
        if (File.Exists(local)) return Task.FromResult<string?>(local);
        // Fallo reciente => no reintentamos.
        if (Fallos.TryGetValue(id, out var fallo) && DateTime.UtcNow - fallo < TimeSpan.FromMinutes(5))
            return Task.FromResult<string?>(null);
        return EnCurso.GetOrAdd(id,
            i => new Lazy<Task<string?>>(() => BajarAsync(i))).Value;
    }

    private static async Task<string?> BajarAsync(long id)
    {
        try
        {
            var url = Consultas.UrlMini(id);
            if (url == null) return null;

            await Limite.WaitAsync();
            try
            {
                var ruta = Ruta(id);
                if (File.Exists(ruta)) return ruta;   // Se bajó mientras nos tocaba
                Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
                if (Diag) Registro.Log($"[mini] bajando {id} (descargas simultáneas ahora: {8 - Limite.CurrentCount})");
                var tmp = ruta + "." + Environment.CurrentManagedThreadId + ".tmp";
                try
                {
                    // Streaming a disco, sin cargar la imagen entera en memoria.
                    using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    if (!resp.IsSuccessStatusCode) throw new IOException("CDN " + (int)resp.StatusCode);
                    using (var f = File.Create(tmp))
                        await (await resp.Content.ReadAsStreamAsync()).CopyToAsync(f);
                    if (new FileInfo(tmp).Length == 0) throw new IOException("miniatura vacía");
                    File.Move(tmp, ruta, true);
                    return ruta;
                }
                catch
                {
                    try { File.Delete(tmp); } catch { }
                    throw;
                }
            }
            finally { Limite.Release(); }
        }
        catch (Exception ex)
        {
            Fallos[id] = DateTime.UtcNow;
            Registro.Log($"Miniatura {id}: {ex.Message}");
            return null;
        }
        finally { EnCurso.TryRemove(id, out _); }
    }

    // Tope de descargas simultáneas.
    private static readonly SemaphoreSlim Limite = new(8);
    // id → descarga en curso: varias peticiones de la misma miniatura comparten una sola descarga.
    private static readonly ConcurrentDictionary<long, Lazy<Task<string?>>> EnCurso = new();
    // id → cuándo falló por última vez.
    private static readonly ConcurrentDictionary<long, DateTime> Fallos = new();
    // Traza de diagnóstico: solo con la variable de entorno VELBEREX_BETA_DIAG=1.
    private static readonly bool Diag = Environment.GetEnvironmentVariable("VELBEREX_BETA_DIAG") == "1";
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };
}
