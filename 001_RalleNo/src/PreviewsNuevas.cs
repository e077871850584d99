using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalleNo;

/// <summary>
/// Vistas previas servidas desde un CDN (config previewsBase; la variable VELBEREX_BETA_PREVIEWS_BASE manda sobre ella).
/// Un índice mapea cada RIC a {codigo, n, v} y las imágenes están en {codigo}/{v}/{n}.jpg, pedidas a uno de los anchos fijos de <see cref="Anchos"/>.
///
/// El índice está repartido en 256 trozos según los dos primeros hexadecimales del SHA1 del RIC. Cada trozo se guarda en disco bajo previews/indice
/// y se da por bueno mientras su fecha de escritura no pase de la edad máxima; después se vuelve a bajar. Sin red se sirve el trozo viejo del disco.
/// Las imágenes bajadas se guardan en disco y no se vuelven a pedir.
/// </summary>
public static class PreviewsNuevas
{
    /// <summary>CDN por defecto.</summary>
    public const string BasePorDefecto = "https://previews-cdn.example/previews";

    /// <summary>
    /// Anchos a los que se redondea el ancho pedido.
    /// </summary>
    public static readonly int[] Anchos = [96, 160, 240, 360, 480, 720, 1200];

    /// <summary>Un trozo del disco se da por bueno seis horas; pasadas, se vuelve a bajar del CDN.</summary>
    private static readonly TimeSpan EdadMaxIndice = TimeSpan.FromHours(6);

    private static readonly Regex RxCodigo = new("^[0-9A-Za-z_-]+$", RegexOptions.Compiled);
    private static readonly Regex RxV = new("^[0-9a-f]{8}$", RegexOptions.Compiled);
    private static readonly SemaphoreSlim LimiteImagenes = new(16);
    private static readonly SemaphoreSlim LimiteTrozos = new(6);
    private static readonly HttpClient Http;
    private static readonly ConcurrentDictionary<string, Lazy<Task<Trozo>>> Trozos = new();
    private static readonly ConcurrentDictionary<string, Lazy<Task<string?>>> EnCurso = new();
    private static readonly ConcurrentDictionary<string, DateTime> Fallos = new(); // a qué imágenes no va ni una; hasta los cinco minutos no se vuelve

    static PreviewsNuevas()
    {
        Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("callalio-beta/" + Program.Version);
    }

    /// <summary>
    /// Dónde bajarlas, sin barra al final: la variable (pruebas) manda; si falta, la config actual y, si tampoco hay, la de por defecto.
    /// </summary>
    public static string Base => (Environment.GetEnvironmentVariable("VELBEREX_BETA_PREVIEWS_BASE") ?? Config.Actual.PreviewsBase ?? BasePorDefecto).Trim().TrimEnd('/');

    public static bool Activo => Base.Length > 0;

    /// <summary>El trozo de este RIC: los dos primeros hexadecimales, en minúscula, de su SHA1 en UTF-8.</summary>
    public static string TrozoDe(string ric) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(ric))).ToLowerInvariant()[..2];

    /// <summary>
    /// Redondea un ancho al primero de <see cref="Anchos"/> que lo cubra; cero, negativo o más grande que todos da el mayor.
    /// </summary>
    public static int Cubo(int w)
    {
        if (w <= 0)
        {
            return Anchos[^1];
        }
        foreach (var a in Anchos)
        {
            if (w <= a)
            {
                return a;
            }
        }
        return Anchos[^1];
    }

    private static EntradaPreview? Validar(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Array || e.GetArrayLength() < 3)
        {
            return null;
        }
        var a = e.EnumerateArray().ToArray();
        if (a[0].ValueKind != JsonValueKind.String || a[1].ValueKind != JsonValueKind.Number || a[2].ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var codigo = a[0].GetString()!;
        if (!a[1].TryGetInt32(out var n) || n < 1 || n > 50)
        {
            return null;
        }
        var v = a[2].GetString()!;
        return RxCodigo.IsMatch(codigo) && RxV.IsMatch(v) ? new EntradaPreview(codigo, n, v) : null;
    }

    private static Dictionary<string, EntradaPreview>? Analizar(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("modelos", out var m) || m.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var d = new Dictionary<string, EntradaPreview>(StringComparer.Ordinal);
            foreach (var p in m.EnumerateObject())
            {
                var e = Validar(p.Value);
                if (e is not null)
                {
                    d[p.Name] = e;
                }
            }
            return d;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Carga (descarga si hace falta) el trozo de preview de índice indicado.
    /// </summary>
    private static async Task<Trozo> CargarTrozoAsync(string xx)
    {
        var disco = Config.Ruta("previews", "indice", xx + ".json");
        Dictionary<string, EntradaPreview>? viejo = null;
        try
        {
            if (File.Exists(disco))
            {
                var viejoTxt = await File.ReadAllTextAsync(disco);
                viejo = Analizar(viejoTxt);
                if (viejo is not null && DateTime.UtcNow - File.GetLastWriteTimeUtc(disco) < EdadMaxIndice)
                {
                    return new Trozo { Datos = viejo, Hasta = DateTime.UtcNow.AddMinutes(30) };
                }
            }
        }
        catch (IOException)
        {
            // no se pudo leer el del disco; se baja del CDN
        }
        await LimiteTrozos.WaitAsync();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var resp = await Http.GetAsync(Base + "/indice/" + xx + ".json", cts.Token);
            if (!resp.IsSuccessStatusCode)
            {
                throw new IOException("CDN " + (int)resp.StatusCode);
            }
            var txt = await resp.Content.ReadAsStringAsync(cts.Token); // el timeout de arriba cubre también la lectura del cuerpo
            var datos = Analizar(txt) ?? throw new IOException("índice no válido");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(disco)!);
                Config.EscribirAtomico(disco, txt);
            }
            catch (Exception e)
            {
                Registro.Log("Previews: no pude guardar el trozo " + xx + " del índice: " + e.Message);
            }
            return new Trozo { Datos = datos, Hasta = DateTime.UtcNow.AddMinutes(30) };
        }
        catch (Exception e)
        {
            Registro.Log("Previews: trozo " + xx + " del índice: " + e.Message + (viejo is null ? "" : " (uso la copia de disco)"));
            return new Trozo { Datos = viejo ?? [], Hasta = DateTime.UtcNow.AddSeconds(viejo is null ? 30 : 120) }; // pasado ese plazo se vuelve a intentar
        }
        finally
        {
            LimiteTrozos.Release();
        }
    }

    private static async Task<Dictionary<string, EntradaPreview>> LeerTrozoAsync(string xx)
    {
        var clave = Base + "|" + xx;
        for (var vez = 0; vez < 2; vez++)
        {
            var pedido = Trozos.GetOrAdd(clave, _ => new Lazy<Task<Trozo>>(() => CargarTrozoAsync(xx)));
            var trozo = await pedido.Value;
            if (DateTime.UtcNow <= trozo.Hasta)
            {
                return trozo.Datos;
            }
            Trozos.TryRemove(new KeyValuePair<string, Lazy<Task<Trozo>>>(clave, pedido));
        }
        return [];
    }

    /// <summary>
    /// La entrada de un RIC, o null si no está en el índice.
    /// </summary>
    public static async Task<EntradaPreview?> ResolverAsync(string ric)
    {
        if (string.IsNullOrEmpty(ric) || !Activo)
        {
            return null;
        }
        var trozo = await LeerTrozoAsync(TrozoDe(ric));
        return trozo.TryGetValue(ric, out var e) ? e : null;
    }

    /// <summary>
    /// Carga en segundo plano, poco después de arrancar, los 256 trozos del índice en memoria, sin bloquear ninguna ventana.
    /// </summary>
    public static void PrecargaIndice()
    {
        if (!Activo)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(4)); // que las ventanas ya estén antes de empezar
                await Parallel.ForEachAsync(Enumerable.Range(0, 256).Select(i => i.ToString("x2")).ToList(),
                    new ParallelOptions { MaxDegreeOfParallelism = 3 }, async (xx, _) => { await LeerTrozoAsync(xx); });
                Registro.Log("Previews: índice completo en memoria");
            }
            catch (Exception e)
            {
                Registro.Log("Previews: precarga del índice: " + e.Message);
            }
        });
    }

    /// <summary>
    /// La entrada, pero con un tope de tiempo: null si el índice no ha respondido en ese tiempo.
    /// </summary>
    public static async Task<EntradaPreview?> ResolverConTopeAsync(string ric, TimeSpan tope)
    {
        var t = ResolverAsync(ric);
        return await Task.WhenAny(t, Task.Delay(tope)) == t ? await t : null;
    }

    /// <summary>
    /// La entrada solo si su trozo ya está cargado en memoria (sin red ni disco); si no, null.
    /// </summary>
    public static EntradaPreview? ResolverEnMemoria(string ric)
    {
        if (string.IsNullOrEmpty(ric) || !Activo)
        {
            return null;
        }
        return Trozos.TryGetValue(Base + "|" + TrozoDe(ric), out var l) && l.IsValueCreated && l.Value.IsCompletedSuccessfully
            && l.Value.Result.Datos.TryGetValue(ric, out var e) ? e : null;
    }

    /// <summary>La ruta local de una imagen en la caché de disco. No comprueba que n ≤ N.</summary>
    public static string RutaImagen(EntradaPreview e, int n, int ancho) => Config.Ruta("previews", e.Codigo, $"{e.V}_{n}_{Cubo(ancho)}.jpg");

    /// <summary>
    /// La ruta de una imagen, o null si no hay (no está en el índice o no pudo bajarse ahora).
    /// </summary>
    public static Task<string?> ImagenAsync(EntradaPreview e, int n, int ancho)
    {
        if (n < 1 || n > e.N)
        {
            return Task.FromResult<string?>(null);
        }
        var w = Cubo(ancho);
        var ruta = RutaImagen(e, n, w);
        if (File.Exists(ruta))
        {
            return Task.FromResult<string?>(ruta);
        }
        return Fallos.TryGetValue(ruta, out var fallo) && DateTime.UtcNow - fallo < TimeSpan.FromMinutes(5) ? Task.FromResult<string?>(null) : EnCurso.GetOrAdd(ruta, _ => new Lazy<Task<string?>>(() => BajarAsync(e, n, w, ruta))).Value;
    }

    private static async Task<string?> BajarAsync(EntradaPreview e, int n, int w, string ruta)
    {
        try
        {
            await LimiteImagenes.WaitAsync();
            try
            {
                if (File.Exists(ruta))
                {
                    return ruta;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
                var tmp = ruta + "." + Environment.CurrentManagedThreadId + ".tmp";
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, $"{Base}/{e.Codigo}/{e.V}/{n}.jpg?width={w}");
                    req.Headers.Accept.ParseAdd("image/jpeg");
                    using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                    if (!resp.IsSuccessStatusCode)
                    {
                        throw new IOException("CDN " + (int)resp.StatusCode);
                    }
                    var tipo = resp.Content.Headers.ContentType?.MediaType ?? "";
                    if (!tipo.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("no es una imagen (" + tipo + ")");
                    }
                    using (var fs = File.Create(tmp))
                    {
                        await (await resp.Content.ReadAsStreamAsync()).CopyToAsync(fs);
                    }
                    if (new FileInfo(tmp).Length < 64)
                    {
                        throw new IOException("imagen vacía");
                    }
                    File.Move(tmp, ruta, true);
                    return ruta;
                }
                catch
                {
                    try { File.Delete(tmp); } catch { }
                    throw;
                }
            }
            finally
            {
                LimiteImagenes.Release();
            }
        }
        catch (Exception ex)
        {
            Fallos[ruta] = DateTime.UtcNow;
            Registro.Log($"Preview {e.Codigo}/{e.V}/{n}@{w}: {ex.Message}");
            return null;
        }
        finally
        {
            EnCurso.TryRemove(ruta, out _);
        }
    }

    private sealed class Trozo
    {
        public Dictionary<string, EntradaPreview> Datos = new();
        public DateTime Hasta;
    }
}

/// <summary>
/// Una entrada del índice.
/// </summary>
public sealed record EntradaPreview(string Codigo, int N, string V);
