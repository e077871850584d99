using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Velopack;

namespace RalleNo;

// =================== errores de la API =====================================
/// <summary>Error devuelto por la API remota de 3dskyhub. Una respuesta no-2xx de la API
/// se expresa como esta excepción, con el estado HTTP y el mensaje legible del servidor; los
/// comandos la distinguen de un error interno para no reintentarla.</summary>
public sealed class ErrorApi : Exception
{
    public int Estado { get; }
    public ErrorApi(int estado, string mensaje) : base(mensaje) => Estado = estado;
}

// =================== cliente HTTP de la API remota ==========================
/// <summary>Cliente de la API remota de 3dskyhub. El proxy autenticado es la ÚNICA vía de datos
/// del comandante: esta clases e ramiento es lo que antes hacía <see cref="Base"/> (sql3 propio
/// vía UrlDatos, fetchGet/postGet a skill_backend9 y bd3). Autenticación: "Authorization:
/// Bearer <clave>", usando la misma clave que el proxy YA acepta (el secreto que el agente v1
/// inyecta; la API_KEY del cliente web es esa misma). El host se lee de Config.ApiRemotaBase—
/// jamás codificado aquí. Sin clave o sin host se indica con el diálogo de primera ejecución
/// (<see cref="PedirConfiguracion"/>) o llamando a <see cref="GuardarConfiguracion"/>.</summary>
public static class ApiRemota
{
    // ---- cliente HTTP reutilizable: keep-alive de conexión, revalidación ETag y
    //      descompresión gzip automática. ErrorApi de la API remota. ----
    private static readonly HttpClient Http = new(new SocketsHttpHandler {
        AutomaticDecompression = DecompressionMethods.All,  // Accept-Encoding: gzip
        ConnectTimeout = TimeSpan.FromSeconds(15),
    })
    {
        Timeout = TimeSpan.FromSeconds(120),
    };

    private static long _proxyHastaTicks;

    static ApiRemota() =>
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("3dskyhub-beta/" + Program.Version);

    /// <summary>La clave del proxy: la guardada en el fichero de configuración, o —como
    /// hacían los comandos antes— una variable de entorno del proceso (que el launcher
    /// carga desde ~/.skill_backend9_key).</summary>
    private static string? LeerClave()
    {
        Config cfg = Config.Actual;
        string nombre = string.IsNullOrWhiteSpace(cfg.ApiClaveVariable) ? "THREEDSKYHUB_API_KEY" : cfg.ApiClaveVariable;
        try
        {
            if (!string.IsNullOrWhiteSpace(cfg.ApiClaveFichero) && File.Exists(cfg.ApiClaveFichero))
            {
                // El patrón se escapa con Regex.Escape — antes, una variable con un
                // carácter de regex (un punto, sobre todo por el FQDN de la URL de la API
                // personalizada) hacía que el regex coincidiera con OTRA variable.
                var rx = new Regex(@"^\s*(?:export\s+)?" + Regex.Escape(nombre) + @"\s*=\s*(.*?)\s*$");
                foreach (string linea in File.ReadLines(cfg.ApiClaveFichero))
                {
                    Match? m = rx.Match(linea);
                    if (m.Success)
                    {
                        string v = m.Groups[1].Value.Trim().Trim('"', '\'');
                        if (v.Length > 0) return v;
                    }
                }
            }
        }
        catch (Exception ex) { Registro.Log("No se pudo leer el fichero de la clave de la API: " + ex.GetType().Name); }

        string? env = Environment.GetEnvironmentVariable(nombre);
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
        return null;
    }

    public static bool HayClave => LeerClave() != null;

    /// <summary>GET a la API remota y parseo a JsonDocument. Devuelve null si el JSON de
    /// respuesta está vacío o es 'null' (el equivalente al "si no hay datos" de Api.PostGet).
    /// Una respuesta no-2xx, la red ausente y el tiempo agotado se traducen al mismo tipo
    /// de excepción que usaban los comandos sobre Api.PostGet ("TooManyRequests", mensaje de
    /// reintento, etc.): así los catch de terminal/juegos no necesitan conversión alguna.</summary>
    public static async Task<JsonDocument?> GetAsync(string ruta, CancellationToken ct = default)
    {
        // petición GET autenticada. Si el servidor no devuelve 200 (error 500 con mensaje), la exponemos como
        // excepción que el menú muestra, igual que Api.PostGet. Ver cómo se usa en Base.FetchGet().
        string clave = LeerClave() ?? throw new InvalidOperationException("No hay clave de la API (proxy): configura el fichero de configuración.");
        string url = Config.Actual.ApiRemotaBase + ruta;  // la lectura ES el proxy
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + clave);
            using HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            using Stream stream = await resp.Content.ReadAsStreamAsync(ct);

            if ((int)resp.StatusCode == 429)  // rate limit: mismo mensaje que antes del endpoint pass2a
            {
                string encolado = "encolado" + HttpTraduccionError.TextoOrdinal(resp.Headers.TryGetValues("X-Numero-En-Cola", out var v) ? v.FirstOrDefault() : null);
                string msg = encolado + " " + (int)resp.StatusCode + " " + resp.ReasonPhrase + " — Hay " + encolado + " solicitudes pendientes ahora mismo de responder y aun no hay tiempo para la tuya. Vuelve a intentarlo de aqui a " + Constantes.Aviso_ReintentarCola + ".";
                throw new HttpRequestException(msg, null, HttpStatusCode.TooManyRequests);
            }
            if (resp.StatusCode != HttpStatusCode.OK)  // 401/403/5xx: el cuerpo no es éxito, no se reintenta
            {
                string err = "Error con la API remota: " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                string body = Transporte.LeerTexto(stream);
                if (!string.IsNullOrWhiteSpace(body)) err += "\n" + body.Trim();
                throw new HttpRequestException(err, null, resp.StatusCode);
            }

            JsonDocument? doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);  // STJ: mismo flujo que PostGet
            if (doc.RootElement.ValueKind == JsonValueKind.Null) { doc.Dispose(); return null; }
            return doc;
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // tiempo de espera agotado (no el de cancelación del usuario): el mismo mensaje de
            // siempre, que los puntos de conexión reconocen para decir "estás dentro".
            throw new Exception(Constantes.Aviso_TiempoEspera, ex);
        }
        catch (HttpRequestException ex)
        {
            // sin red: no activamos el proxy TCP; reportamos lo mismo. Resto: cortesía si va por proxy.
            throw ex.StatusCode == null ? new Exception(Constantes.Aviso_SinConexion, ex) : Transporte.NormalizarFallo(ex);
        }
    }
}
