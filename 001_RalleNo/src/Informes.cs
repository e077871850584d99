/*
 * Sends operator problem reports from the web page to the site's report endpoint, or stores them
 * on disk when they can't be sent. EnviarAsync validates the JSON body, builds the context,
 * decodes and type-checks the images, and can attach the gzip diagnostic from Diagnostico. It then
 * checks the total size and calls PostAsync with the session key. A missing or rejected key, a
 * network failure or a timeout makes it call Guarda, which keeps the newest pending reports as
 * JSON files. Lee reads them back, and Pendientes counts them.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalleNo;

/// <summary>
/// Aviso de un problema desde el navegador de la web, sin llamada telefónica.
///
/// Compone el texto, el diagnóstico (presentado con Diagnostico) y las imágenes que
/// adjunte el operador, y los manda a la web de 3DVelbeRex.
///
/// El aviso manda **la llave del operador** (Bearer): es la cuenta con la que se ha
/// iniciado sesión.
///
/// Si no hay cuenta o no hay red, el aviso y su diagnóstico se guardan en disco para
/// reintentarlos más adelante (ReintentarAsync).
/// </summary>
public static partial class Informes
{
    public const int MaxImagenes = 4;
    public const int MaxImagenBytes = 5_242_880;
    public const int MaxCuerpo = 4_300_000;
    public const int MaxTexto = 4000;
    private const int MaxPendientes = 5;
    /// <summary>
    /// One client shared by every send, so each request gets the same timeouts and User-Agent.
    /// </summary>
    private static readonly HttpClient Http = Crear();
    private static readonly object Cerrojo = new();
    private static bool _pasadaArranque;
    private static bool _reintentando;

    private static HttpClient Crear()
    {
        // The connect timeout is short, while the overall Timeout is long enough for large
        // uploads; when Timeout runs out, PostAsync gets a TaskCanceledException and turns it into
        // a RED error.
        HttpClient cliente = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) })
        {
            // Holgado: subir hasta 4 capturas.
            Timeout = TimeSpan.FromSeconds(90),
        };
        cliente.DefaultRequestHeaders.UserAgent.ParseAdd("3dskyhub/" + Program.Version);
        return cliente;
    }

    private static string Carpeta => Config.Ruta("informes_pendientes");
    private static string Web => Config.Actual.WebBase.TrimEnd('/');

    /// <summary>JPEG, PNG, GIF o WebP por la cabecera; el resto se rechaza antes de salir.</summary>
    public static (string Mime, string Ext)? TipoImagen(ReadOnlySpan<byte> b)
    {
        // Every check below reads up to index 11, so anything shorter than 12 bytes returns null.
        // An empty or missing image always ends up here.
        if (b.Length < 12)
        {
            return null;
        }

        // Each branch compares the leading bytes with one format's signature, and the first match
        // decides the MIME type and extension.
        if (b[0] is 0xFF && b[1] is 0xD8 && b[2] is 0xFF)
        {
            return ("image/jpeg", "jpg");
        }

        if (b[0] is 0x89 && b[1] is 0x50 && b[2] is 0x4E && b[3] is 0x47 && b[4] is 0x0D && b[5] is 0x0A && b[6] is 0x1A && b[7] is 0x0A)
        {
            return ("image/png", "png");
        }

        if (b[0] is 0x47 && b[1] is 0x49 && b[2] is 0x46 && b[3] is 0x38 && b[4] is 0x37 or 0x39 && b[5] is 0x61)
        {
            return ("image/gif", "gif");
        }

        // This check skips bytes 4 to 7 and compares only the first four bytes and bytes 8 to 11.
        if (b[0] is 0x52 && b[1] is 0x49 && b[2] is 0x46 && b[3] is 0x46 && b[8] is 0x57
            && b[9] is 0x45 && b[10] is 0x42 && b[11] is 0x50)
        {
            return ("image/webp", "webp");
        }

        return null;
    }

    /// <summary>
    /// Vista previa del diagnóstico que se adjuntaría al aviso; no envía nada.
    /// </summary>
    public static async Task<object> VistaAsync(ContextoInforme ctx)
    {
        // Builds the same package EnviarAsync would attach, with the same flags and size limit, so
        // the preview matches what would be sent.
        Paquete paquete = await Diagnostico.ConstruyeAsync(ctx, true, true, Diagnostico.MaxGz);
        return new
        {
            log = true,
            diagnosticPreview = paquete.Texto,
            diagnosticBytes = paquete.Gz.Length,
            diagnosticLines = paquete.Lineas,
        };
    }

    /// <summary>
    /// imagenes: imágenes en base64 adjuntadas por el operador en la web de 3DVelbeRex.
    /// Como mucho Informes.MaxImagenes; cada una pesa menos de MaxImagenBytes y es JPEG, PNG, GIF o WebP.
    /// </summary>
    public static async Task<object> EnviarAsync(JsonElement b)
    {
        // Texto returns "" for a missing or non-string field, so the trim and clean always run on
        // a string.
        string texto = Limpieza.Limpia(Texto(b, "texto").Trim());
        ContextoInforme ctx = new(
            Campo(b.TryGetProperty("contexto", out JsonElement c) && c.ValueKind == JsonValueKind.Object ? c : default, "origen"),
            Campo(c, "codigo"), Campo(c, "modelo"), Campo(c, "programa"), Campo(c, "error", 400));
        // The log is attached unless "adjuntar_log" is exactly JSON false; a missing field, a
        // string or a number all count as true.
        bool registro = !b.TryGetProperty("adjuntar_log", out JsonElement l) || l.ValueKind != JsonValueKind.False;

        if (texto.Length == 0 && ctx.Codigo.Length == 0 && ctx.Error.Length == 0)
        {
            // Sin texto ni código de error no hay nada que avisar.
            throw new ErrorLocal(400, "PARAMETRO", "falta «texto»");
        }

        // The fallback text prefers the error over the code. For example, error "E12" and code ""
        // give "(no description) E12".
        if (texto.Length == 0)
        {
            texto = "(no description) " + (ctx.Error.Length > 0 ? ctx.Error : ctx.Codigo);
        }

        // The cut happens after the fallback, so the stored text never exceeds MaxTexto
        // characters, whatever its source.
        if (texto.Length > MaxTexto)
        {
            texto = texto[..MaxTexto];
        }

        List<ImagenInforme> imagenes = [];
        if (b.TryGetProperty("imagenes", out JsonElement fotos) && fotos.ValueKind == JsonValueKind.Array)
        {
            // The count is checked before any decoding, so five images fail at once, even if all
            // of them are valid.
            if (fotos.GetArrayLength() > MaxImagenes)
            {
                throw new ErrorLocal(400, "DEMASIADAS_IMAGENES", $"Como mucho {MaxImagenes} imágenes");
            }

            foreach (JsonElement f in fotos.EnumerateArray())
            {
                // Cada foto llega como string base64 o como objeto con «datos».
                string? datos = f.ValueKind == JsonValueKind.String ? f.GetString() : f.TryGetProperty("datos", out JsonElement d) ? d.GetString() : null;
                byte[] bytes;
                try
                {
                    // A null "datos" becomes an empty array. It passes the size check and then
                    // fails TipoImagen with 415.
                    bytes = Convert.FromBase64String(datos ?? "");
                }
                catch (FormatException)
                {
                    throw new ErrorLocal(400, "IMAGEN", "Imagen no válida");
                }

                // Size is checked on the decoded bytes, not on the base64 string.
                if (bytes.Length > MaxImagenBytes)
                {
                    throw new ErrorLocal(413, "IMAGEN_GRANDE", "Cada imagen debe pesar menos de 5 MB");
                }

                if (TipoImagen(bytes) is var (mime, ext))
                {
                    imagenes.Add(new ImagenInforme(mime, ext, bytes));
                }
                else
                {
                    throw new ErrorLocal(415, "IMAGEN", "Solo se admiten imágenes JPEG, PNG, GIF o WebP");
                }
            }
        }

        byte[]? gz = null;
        if (registro)
        {
            Paquete paquete = await Diagnostico.ConstruyeAsync(ctx, true, true, Diagnostico.MaxGz);
            gz = paquete.Gz;
        }

        // The estimate adds the diagnostic, the UTF-8 text and the images, plus a fixed 8,192
        // bytes. For example, 100,000 + 2,000 + 1,000,000 + 8,192 = 1,110,192, which is under
        // MaxCuerpo.
        long peso = (gz?.Length ?? 0) + Encoding.UTF8.GetByteCount(texto) + imagenes.Sum(i => (long)i.Datos.Length) + 8_192;
        if (peso > MaxCuerpo)
        {
            throw new ErrorLocal(413, "DEMASIADO_GRANDE", $"El aviso pesa demasiado ({peso / 1024} KB; el máximo es {MaxCuerpo / 1024} KB). Quita alguna imagen o desmarca el registro.");
        }

        // A 32-character hex id. Its first 8 characters appear in log lines and in the
        // "referencia" context field, and they are the fallback reference.
        string id = Guid.NewGuid().ToString("N");
        Solicitud solicitud = new(id, texto, ctx, gz, imagenes, DateTime.UtcNow);

        // Without a session the report is never sent; it goes straight to disk with reason
        // "sin_cuenta".
        if (Cuenta.Token == null)
        {
            Guarda(solicitud, "sin_cuenta");
            Registro.Log($"Informe {id[..8]}: sin cuenta, guardado para enviarlo al iniciar sesión");
            return new { savedLocally = true, saved = true, reason = "sin_cuenta", reference = id };
        }

        try
        {
            string referencia = await PostAsync(solicitud);
            string mensaje = $"Informe enviado: referencia {referencia}, {imagenes.Count} imagen(es), registro {(gz != null ? "sí" : "no")}";
            Registro.Log(mensaje);
            // Con el envío hecho se pone al día el resto de la cola.
            _ = Task.Run(() => ReintentarAsync("exito"));
            return new { sent = true, reference = referencia };
        }
        catch (ErrorLocal ex) when (ex.Codigo == "SIN_CUENTA")
        {
            // La llave ya no vale (401): se guarda como sin cuenta, para enviarlo al volver a iniciar sesión.
            Guarda(solicitud, "sin_cuenta");
            // Reached when PostAsync finds no key or gets a 401; in the 401 case the local session
            // has already been closed.
            Registro.Log($"Informe {id[..8]}: {ex.Message}, guardado para enviarlo al iniciar sesión");
            return new { savedLocally = true, saved = true, reason = "sin_cuenta", reference = id };
        }
        catch (ErrorLocal ex) when (ex.Codigo == "RED")
        {
            // Sin red: se guarda para reintentarlo cuando haya conexión.
            Guarda(solicitud, "sin_red");
            // Only network failures and timeouts are saved. Other ErrorLocal codes (429, 413, 415,
            // WEB) reach the caller, and the report is lost.
            Registro.Log($"Informe {id[..8]}: sin red, guardado para reintentarlo ({ex.Message})");
            return new { savedLocally = true, saved = true, reason = "sin_red", reference = id };
        }
    }

    private static async Task<string> PostAsync(Solicitud s)
    {
        // Reads the key again, since it may have changed since the check in EnviarAsync; a null
        // key throws SIN_CUENTA, which EnviarAsync turns into a local save.
        string llave = Cuenta.Token ?? throw new ErrorLocal(401, "SIN_CUENTA", "Hace falta una cuenta conectada para enviar el aviso");
        using MultipartFormDataContent formulario = new();
        formulario.Add(new StringContent(s.Texto, Encoding.UTF8), "message");
        formulario.Add(new StringContent(Program.Version), "app_version");

        // The host version is sent only when a destination with non-empty software is known.
        string? host = Conexiones.Destino?.Software;
        if (host is { Length: > 0 })
        {
            formulario.Add(new StringContent(host), "host_version");
        }

        JsonObject datos = new()
        {
            ["origen"] = s.Ctx.Origen,
            ["codigo"] = s.Ctx.Codigo,
            ["modelo"] = s.Ctx.Modelo,
            ["programa"] = s.Ctx.Programa,
            ["error"] = s.Ctx.Error,
            ["idioma"] = Config.Actual.Ajustes.Idioma,
            ["instalacion"] = Diagnostico.IdInstalacion(),
            ["os"] = Limpieza.Limpia(RuntimeInformation.OSDescription),
            ["referencia"] = s.Id[..8],
        };
        // The context travels as a single JSON text field, serialised with the shared options.
        formulario.Add(new StringContent(datos.ToJsonString(Json.Opciones), Encoding.UTF8), "context");

        if (s.Gz != null)
        {
            ByteArrayContent archivo = new(s.Gz);
            archivo.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
            // The diagnostic is sent as a file part, already gzip-compressed.
            formulario.Add(archivo, "diagnostic", "diagnostico.txt.gz");
        }

        int n = 0;
        foreach (ImagenInforme foto in s.Imagenes)
        {
            ByteArrayContent contenido = new(foto.Datos);
            contenido.Headers.ContentType = new MediaTypeHeaderValue(foto.Mime);
            // The file names are numbered from 1 in list order, for example captura-1.png and
            // captura-2.jpg.
            formulario.Add(contenido, "images", $"captura-{++n}.{foto.Ext}");
        }

        try
        {
            using HttpRequestMessage req = new(HttpMethod.Post, Web + "/api/plugin/report") { Content = formulario };
            // La llave es la cuenta del operador (Bearer).
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", llave);

            using HttpResponseMessage resp = await Http.SendAsync(req);

            // The body is read before the status is checked, so it is ready for parsing in the
            // success path.
            string texto = await resp.Content.ReadAsStringAsync();
            int status = (int)resp.StatusCode;

            if (status is 401)
            {
                // Closes the local session so that Cuenta.Token becomes null and later sends save
                // straight to disk instead of retrying the bad key.
                Cuenta.CerrarSesionLocal();
                throw new ErrorLocal(401, "SIN_CUENTA", "La llave de la cuenta ya no vale");
            }

            if (status is 429)
            {
                throw new ErrorLocal(429, "DEMASIADOS_AVISOS", "Has enviado muchos avisos seguidos; prueba más tarde");
            }

            if (status is 413)
            {
                throw new ErrorLocal(413, "DEMASIADO_GRANDE", "La web rechazó el aviso por tamaño; quita alguna imagen");
            }

            if (status is 415)
            {
                throw new ErrorLocal(415, "IMAGEN", "La web no aceptó alguna de las imágenes");
            }

            // Every 5xx status is reported to the caller as 502 "WEB".
            if (status >= 500)
            {
                throw new ErrorLocal(502, "WEB", $"La web no pudo guardar el aviso (HTTP {status})");
            }

            // Any other non-success status, such as 400 or 403, also becomes 502 "WEB".
            if (!resp.IsSuccessStatusCode)
            {
                throw new ErrorLocal(502, "WEB", $"La web no aceptó el aviso (HTTP {status})");
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(texto);
                // A missing or non-string "reference", or a body that isn't JSON, falls through to
                // the local fallback.
                if (doc.RootElement.TryGetProperty("reference", out JsonElement r) && r.ValueKind == JsonValueKind.String)
                {
                    return r.GetString()!;
                }
            }
            catch (JsonException)
            {
            }

            // Si la web no devuelve referencia, la propia identifica el aviso igual.
            return s.Id[..8].ToUpperInvariant();
        }
        catch (HttpRequestException e)
        {
            // The ErrorLocal errors thrown above aren't caught by these two catches, so they pass
            // through unchanged; only transport failures become RED.
            throw new ErrorLocal(0, "RED", "No se pudo contactar con la web: " + e.Message);
        }
        catch (TaskCanceledException)
        {
            // Also catches the 90-second Timeout of the shared client.
            throw new ErrorLocal(0, "RED", "La web no respondió a tiempo");
        }
    }

    /// <summary>
    /// Guarda el aviso en disco para reintentarlo más adelante.
    /// </summary>
    private static void Guarda(Solicitud s, string motivo)
    {
        try
        {
            Directory.CreateDirectory(Carpeta);
            JsonObject reporte = new()
            {
                ["id"] = s.Id,
                ["creado"] = s.Creado.ToString("O"),
                ["motivo"] = motivo,
                ["texto"] = s.Texto,
                ["ctx"] = new JsonObject
                {
                    ["origen"] = s.Ctx.Origen, ["codigo"] = s.Ctx.Codigo,
                    ["modelo"] = s.Ctx.Modelo, ["programa"] = s.Ctx.Programa, ["error"] = s.Ctx.Error,
                },
                ["gz"] = s.Gz == null ? null : Convert.ToBase64String(s.Gz),
                // Fotos: base64 en el JSON.
                ["imagenes"] = new JsonArray(s.Imagenes.Select(i => (JsonNode?)Convert.ToBase64String(i.Datos)).ToArray()),
            };

            // Escritura atómica: un corte no deja un reporte a medias.
            string ruta = Path.Combine(Carpeta, s.Id + ".json");
            // Writes to a .tmp file and then renames it over the target, so a .json file is either
            // complete or absent.
            File.WriteAllText(ruta + ".tmp", reporte.ToJsonString());
            File.Move(ruta + ".tmp", ruta, true);

            // Solo se conservan los más nuevos.
            foreach (FileInfo viejo in new DirectoryInfo(Carpeta).GetFiles("*.json")
                .OrderByDescending(x => x.CreationTimeUtc).ToList().Skip(MaxPendientes))
            {
                try { viejo.Delete(); }
                catch { }
            }
        }
        catch (Exception e)
        {
            Registro.Log($"No se pudo guardar el aviso pendiente: {e.Message}");
        }
    }

    /// <summary>
    /// Rebuilds a saved Solicitud, or returns null when the file can't be read. motivo is set
    /// first, so it is always assigned, and it is "" when the file fails.
    /// </summary>
    private static Solicitud? Lee(string ruta, out string motivo)
    {
        motivo = "";
        try
        {
            JsonNode json = JsonNode.Parse(File.ReadAllText(ruta))!;
            motivo = json["motivo"]?.GetValue<string>() ?? "";
            JsonNode ctx = json["ctx"]!;
            List<ImagenInforme> imagenes = [];
            foreach (JsonNode? i in json["imagenes"]!.AsArray())
            {
                byte[] datos = Convert.FromBase64String(i!.GetValue<string>());
                // Stored images that no longer pass the type check are dropped without an error,
                // and the rest of the report is kept.
                if (TipoImagen(datos) is var (mime, ext))
                {
                    imagenes.Add(new ImagenInforme(mime, ext, datos));
                }
            }

            return new Solicitud(
                json["id"]!.GetValue<string>(),
                json["texto"]!.GetValue<string>(),
                new ContextoInforme(
                    ctx["origen"]?.GetValue<string>() ?? "", ctx["codigo"]?.GetValue<string>() ?? "",
                    ctx["modelo"]?.GetValue<string>() ?? "", ctx["programa"]?.GetValue<string>() ?? "",
                    ctx["error"]?.GetValue<string>() ?? ""),
                json["gz"]?.GetValue<string>() is { } gz ? Convert.FromBase64String(gz) : null,
                imagenes,
                DateTime.Parse(json["creado"]!.GetValue<string>(), null, DateTimeStyles.RoundtripKind));
        }
        catch (Exception e)
        {
            // Only the exception type is logged, not its message.
            Registro.Log($"Aviso pendiente ilegible ({Path.GetFileName(ruta)}): {e.GetType().Name}");
            return null;
        }
    }

    /// <summary>Avisos guardados sin enviar.</summary>
    public static int Pendientes()
    {
        try
        {
            // Counts only the .json files; a missing folder or any error gives 0.
            return Directory.Exists(Carpeta) ? Directory.GetFiles(Carpeta, "*.json").Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns "" when b isn't an object, when the key is missing or when its value isn't a string.
    /// </summary>
    private static string Texto(JsonElement b, string clave) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(clave, out JsonElement t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";

    /// <summary>
    /// Each context field becomes one line: line breaks turn into spaces, it is trimmed and
    /// cleaned, and then cut to max characters. The default max is 160, and EnviarAsync passes 400
    /// for "error".
    /// </summary>
    private static string Campo(JsonElement c, string clave, int max = 160)
    {
        string valor = c.ValueKind == JsonValueKind.Object ? Texto(c, clave) : "";
        valor = Limpieza.Limpia(valor.ReplaceLineEndings(" ").Trim());
        return valor.Length <= max ? valor : valor[..max];
    }

    /// <summary>
    /// Creado is UTC, set when EnviarAsync builds the request.
    /// </summary>
    private sealed record Solicitud(string Id, string Texto, ContextoInforme Ctx, byte[]? Gz, List<ImagenInforme> Imagenes, DateTime Creado);
}
