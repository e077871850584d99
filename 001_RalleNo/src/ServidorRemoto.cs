using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace RalleNo;

/// <summary>
/// Cliente del servidor (base <see cref="Config.ServidorUrl"/>): JSON de ida y vuelta con la llave de la
/// cuenta en cada pedido. Una respuesta que no es 2xx se lanza como <see cref="ErrorServidor"/>; sin red
/// (o sin respuesta a tiempo), como uno con Estado 0 y código RED.
/// </summary>
public static class ServidorRemoto
{
    /// <summary>Pedidos JSON y sondeos: 60 s. La llave va por pedido, no por defecto (también sondea pasarelas).</summary>
    public static HttpClient Http { get; } = Crear(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
    }, TimeSpan.FromSeconds(60));

    /// <summary>Ficheros de los modelos: sin llave, sin descompresión, sin tope de tiempo (vigila
    /// DescargaCliente) y con conexiones de sobra para los trozos.</summary>
    public static HttpClient HttpFicheros { get; } = Crear(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.None,
        MaxConnectionsPerServer = 32,
    }, Timeout.InfiniteTimeSpan);

    private static HttpClient Crear(HttpMessageHandler manejador, TimeSpan tope)
    {
        var cliente = new HttpClient(manejador) { Timeout = tope };
        cliente.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "callalio-beta/" + Program.Version);
        return cliente;
    }

    public static Task<JsonDocument> GetAsync(string ruta, CancellationToken ct = default) =>
        EnviarAsync(HttpMethod.Get, ruta, null, ct);

    public static Task<JsonDocument> PostAsync(string ruta, object cuerpo, CancellationToken ct = default,
        IEnumerable<(string Nombre, string Valor)>? cabeceras = null) =>
        EnviarAsync(HttpMethod.Post, ruta, cuerpo, ct, cabeceras);

    /// <summary>Un pedido a <c>ServidorUrl + ruta</c>; 2xx → su JSON (vacío = <c>{}</c>).</summary>
    internal static async Task<JsonDocument> EnviarAsync(HttpMethod metodo, string ruta, object? cuerpo,
        CancellationToken ct, IEnumerable<(string Nombre, string Valor)>? cabeceras = null)
    {
        using var req = new HttpRequestMessage(metodo, Config.Actual.ServidorUrl + ruta);
        if (Cuenta.Token is { } llave) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", llave);
        foreach (var (nombre, valor) in cabeceras ?? []) req.Headers.TryAddWithoutValidation(nombre, valor);
        if (cuerpo != null)
            req.Content = new StringContent(JsonSerializer.Serialize(cuerpo, cuerpo.GetType()), Encoding.UTF8, "application/json");
        string texto;
        HttpResponseMessage rsp;
        try
        {
            rsp = await Http.SendAsync(req, ct);
            texto = await rsp.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            throw new ErrorServidor(0, "Sin respuesta del servidor: " + e.Message, e) { Codigo = "RED" };
        }
        using (rsp)
        {
            if (!rsp.IsSuccessStatusCode) throw Traducir(rsp, texto);
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(texto) ? "{}" : texto);
        }
    }

    /// <summary>La respuesta no 2xx como error: estado, <c>codigo</c>, <c>aviso</c>, <c>cupo</c> y
    /// <c>freno</c> del JSON si lo es, y la espera de Retry-After.</summary>
    public static ErrorServidor Traducir(HttpResponseMessage rsp, string cuerpo)
    {
        int estado = (int)rsp.StatusCode;
        string? codigo = null, aviso = null;
        JsonElement? cupo = null, freno = null;
        try
        {
            using var doc = JsonDocument.Parse(cuerpo);
            var raiz = doc.RootElement;
            if (raiz.ValueKind == JsonValueKind.Object)
            {
                string? Texto(string k) => raiz.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                codigo = Texto("codigo");
                aviso = Texto("aviso");
                if (raiz.TryGetProperty("cupo", out var c)) cupo = c.Clone();
                if (raiz.TryGetProperty("freno", out var f)) freno = f.Clone();
            }
        }
        catch (JsonException) { }
        TimeSpan? espera = rsp.Headers.RetryAfter switch
        {
            { Delta: { } d } => d,
            { Date: { } cuando } => cuando - DateTimeOffset.UtcNow,
            _ => null,
        };
        if (espera < TimeSpan.Zero) espera = TimeSpan.Zero;
        return new ErrorServidor(estado, $"El servidor respondió {estado}" + (codigo != null ? " " + codigo : "") + (aviso != null ? ": " + aviso : ""))
        {
            Codigo = codigo, Aviso = aviso, Espera = espera, Cupo = cupo, Freno = freno,
        };
    }
}
