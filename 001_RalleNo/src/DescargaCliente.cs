/*
 * Downloads every file of one model from the server into a directory. EjecutarAsync takes the
 * model's turn, asks PedirEnlacesAsync for the file list with URLs, sizes and md5, and checks that
 * list against the requested format. It then runs UnoAsync for each file in parallel. UnoAsync
 * writes each file to a resumable `.parte` (through PorTrozosAsync with several ranged connections
 * from 8 MiB), verifies its md5 and renames it into place. A Sesion shared by all file tasks holds
 * the current links with a generation number, the finished files, the connection semaphore and the
 * progress counter; 403 and 404 answers renew the links through it, at most once per generation.
 * Success writes a ready marker, while failure or cancellation writes an error marker and updates
 * the Descarga state.
 */
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalleNo;

/// <summary>
/// La descarga de un modelo desde el servidor: pide los enlaces por POST, baja cada
/// fichero a su `.parte` (por trozos si es grande), comprueba su md5 y lo renombra; al
/// terminar escribe el marcador de listo.
///
/// Descarga por trozos más allá de <see cref="UmbralTrozos"/>: N conexiones al mismo
/// enlace con Range, cada una a su propio fichero de trozo con reanudación propia, y al
/// final se unen. El progreso se acumula por trozos.
/// </summary>
public static class DescargaCliente
{
    /// <summary>
    /// Size of the SemaphoreSlim created in EjecutarAsync. Every chunk request waits on it, so at
    /// most 16 chunk connections are open at once across all files. Single-request downloads of
    /// smaller files do not take it.
    /// </summary>
    private const int Conexiones = 16;
    /// <summary>
    /// Files of at least 8 MiB (8 &lt;&lt; 20 = 8,388,608 bytes) go through PorTrozosAsync; smaller
    /// ones use one request.
    /// </summary>
    private const long UmbralTrozos = 8L << 20;
    /// <summary>
    /// NumTrozos divides the size by this 4 MiB and rounds up, so a 20 MiB file gives 5 chunks
    /// before clamping to the 2..MaxTrozos range.
    /// </summary>
    private const long TamTrozo = 4L << 20;
    /// <summary>
    /// Upper bound on chunks per file: anything over 28 MiB gets 8. BorraRestos sweeps chunk names
    /// for every count from 2 up to this value.
    /// </summary>
    private const int MaxTrozos = 8;
    /// <summary>
    /// Retry budget for transient failures. PedirEnlacesAsync retries status 0 or 502–504 this many
    /// times, and UnoAsync counts server errors, transient failures and md5 mismatches against it.
    /// </summary>
    private const int MaxReintentos = 3;
    /// <summary>
    /// RenovarAsync throws once a session asks for more renewals than this, ending a loop of links
    /// that keep expiring.
    /// </summary>
    private const int MaxRenovaciones = 5;
    /// <summary>
    /// Base backoff delay in milliseconds. A non-negative integer in the environment variable
    /// overrides the 1000 ms default; anything else falls back to it.
    /// </summary>
    private static readonly int EsperaBaseMs =
        int.TryParse(Environment.GetEnvironmentVariable("VELBEREX_BETA_ESPERA_MS"), out var m) && m >= 0 ? m : 1000;

    /// <summary>
    /// Cuántos trozos para <paramref name="bytes"/>: al menos 2 y como mucho <see cref="MaxTrozos"/>.
    /// </summary>
    private static int NumTrozos(long bytes) =>
        (int)Math.Clamp((bytes + TamTrozo - 1) / TamTrozo, 2, MaxTrozos);

    /// <summary>
    /// Texto cuando el servidor no tiene el modelo en el formato pedido.
    /// </summary>
    private static string TextoSinFormato(Descarga d) =>
        "This model is not available for " + (d.Programa.Length > 0 ? d.Programa : "that software") + " yet";

    /// <summary>Código de error para un <see cref="ErrorServidor"/>.</summary>
    private static string CodigoDe(ErrorServidor e) => e.Estado switch
    {
        401 => "SIN_CUENTA",
        403 => "PLAN",
        404 => e.Codigo == "SIN_FORMATO" ? "SIN_FORMATO" : "SIN_FUENTE",
        429 => e.Codigo == "LIMITE_DIA" ? "LIMITE_DIA" : "CUOTA",
        503 => "CUOTA",
        _ => "RED",
    };

    /// <summary>
    /// Frase en claro para el usuario según el estado HTTP y el código del cuerpo.
    /// </summary>
    private static string TextoDe(ErrorServidor e, Descarga d) => e.Estado switch
    {
        401 => "You need to sign in again",
        403 => "Your plan does not include this model",
        404 => e.Codigo == "SIN_FORMATO" ? TextoSinFormato(d) : "This model is not available yet",
        429 => e.Codigo == "LIMITE_DIA" && e.Aviso is not null ? e.Aviso
             : e.Codigo == "LIMITE_DIA" ? "You have reached the download limit for today"
             : "The server is very busy; try again in a moment",
        503 => "The download server cannot answer right now; try again in a few minutes",
        0 => "Could not reach the server; check your connection",
        _ => "The server answered with an error (" + e.Estado + ")",
    };

    /// <summary>
    /// El nombre del programa para la cabecera HTTP: solo ASCII imprimible y como mucho
    /// 32 caracteres. Si no queda nada, no se manda cabecera.
    /// </summary>
    internal static string? ProgramaCabecera(string? programa)
    {
        if (string.IsNullOrWhiteSpace(programa)) return null;
        // Keeps only codes 32 to 126, dropping control and non-ASCII characters so the value is
        // valid in an HTTP header; e.g. "  My App\n" becomes "My App".
        string s = new string(programa.Where(c => c >= ' ' && c < 127).ToArray()).Trim();
        // Trims again after the cut, because cutting at 32 can leave a trailing space.
        if (s.Length > 32) s = s[..32].Trim();
        // Null tells the caller to send no header at all.
        return s.Length > 0 ? s : null;
    }

    /// <summary>
    /// POST .../enlaces → (ficheros normalizados, formato cobrado, fichero principal).
    /// Cada fichero aporta su md5 y su tamaño.
    /// </summary>
    private static async Task<(List<Fichero> Ficheros, string? Formato, string? Principal)> PedirEnlacesAsync(
        Resuelto r, string dir, string formato, string? origen, CancellationToken ct, string? programa = null)
    {
        // Optional headers sent on every attempt; an invalid origin or program name is simply left
        // out.
        List<(string, string)> cabeceras = [];
        if (Origen.Valido(origen) is { } o) cabeceras.Add(("X-Sky-Origen", o));
        if (ProgramaCabecera(programa) is { } prg) cabeceras.Add(("X-Sky-Programa", prg));
        // Checked before any request, so a missing model id fails at once without retries.
        if (r.IdAsset <= 0) throw new ErrorDescarga("SIN_FUENTE", "Falta el id del modelo");
        // Runs until a request succeeds or no catch filter matches, in which case the
        // ErrorServidor propagates to the caller.
        for (int intento = 0; ; intento++)
        {
            try
            {
                // For "max" the body carries only the engine setting. Other formats also send the
                // requested format, which the server echoes back as "formato" for EjecutarAsync to
                // check.
                object cuerpo = formato == "max"
                    ? new { motor = Config.Actual.Ajustes.Motor }
                    : new { motor = Config.Actual.Ajustes.Motor, formato };
                using var doc = await ServidorRemoto.PostAsync(
                    $"/v1/modelo/{r.IdAsset}/enlaces", cuerpo, ct, cabeceras.Count > 0 ? cabeceras : null);
                // Reads a top-level string property, giving null when the root is not an object or
                // the value is not a string.
                string? Texto(string k) =>
                    doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                        ? v.GetString() : null;
                // Cada respuesta trae el cupo del día en curso.
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("cupo", out var cupoDeEnlaces))
                    Cuenta.PonerCupo(cupoDeEnlaces);
                // Formato and principal may be null; EjecutarAsync decides what that means for the
                // requested format.
                return (LeerEnlaces(doc.RootElement, dir), Texto("formato"), Texto("principal"));
            }
            catch (ErrorServidor e) when (e.Estado == 429 && e.Codigo == "LIMITE_DIA")
            {
                // No hay más descargas hasta mañana: reintentar no sirve.
                if (e.Cupo is { } c) Cuenta.PonerCupo(c);
                if (e.Freno is { } f) Cuenta.PonerFreno(f);
                // Rethrown unchanged after storing the quota and limit info carried by the error,
                // so the caller reports LIMITE_DIA.
                throw;
            }
            catch (ErrorServidor e) when (e.Estado == 429 && intento < 8)
            {
                // Other 429s get up to 8 retries (9 attempts). Each waits the server's hint or 2
                // s, capped by Limita at 60 s; a hint of 120 s waits 60 s. The daily-limit filter
                // comes first, so LIMITE_DIA never reaches this one.
                var espera = Limita(e.Espera ?? TimeSpan.FromSeconds(2), 60);
                Registro.Log($"Enlaces: 429, espero {espera.TotalSeconds:0.#} s");
                await Task.Delay(espera, ct);
            }
            catch (ErrorServidor e) when (e.Estado is 0 or >= 502 and <= 504 && intento < MaxReintentos)
            {
                // Status 0 (unreachable) or 502–504 gets up to MaxReintentos retries, waiting the
                // server's hint capped at 30 s or else the quadratic Espera backoff.
                await Task.Delay(e.Espera is { } w ? Limita(w, 30) : Espera(intento), ct);
            }
        }
    }

    /// <summary>Lo que nos digan no manda más que <paramref name="maxSeg"/> segundos.</summary>
    private static TimeSpan Limita(TimeSpan t, int maxSeg) =>
        t > TimeSpan.FromSeconds(maxSeg) ? TimeSpan.FromSeconds(maxSeg) : t;

    /// <summary>
    /// Quadratic backoff: with the default 1000 ms base, attempts 0, 1 and 2 wait 1 s, 4 s and 9 s.
    /// </summary>
    private static TimeSpan Espera(int intento) =>
        TimeSpan.FromMilliseconds(EsperaBaseMs * (intento + 1) * (intento + 1));

    /// <summary>
    /// Turns the "ficheros" array into Fichero records and rejects the whole answer at the first
    /// bad entry instead of skipping it.
    /// </summary>
    private static List<Fichero> LeerEnlaces(JsonElement raiz, string dir)
    {
        // An absent, non-array or empty list is SIN_FUENTE: nothing to download.
        if (!raiz.TryGetProperty("ficheros", out var lista) ||
            lista.ValueKind != JsonValueKind.Array || lista.GetArrayLength() == 0)
            throw new ErrorDescarga("SIN_FUENTE", "El servidor no devolvió ningún fichero");
        List<Fichero> resultado = [];
        // Case-insensitive, so two paths differing only in case count as a repeat and cannot land
        // on the same file where names ignore case.
        HashSet<string> rutas = new(StringComparer.OrdinalIgnoreCase);
        // Resolved once so RutaSegura compares every entry against a full path.
        string baseFull = Path.GetFullPath(dir);
        foreach (var it in lista.EnumerateArray())
        {
            // Missing or non-string properties read as "", which RutaSegura and Uri.TryCreate then
            // reject for ruta and url.
            string S(string k) => it.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
            // The md5 is trimmed and lowercased to match the lowercase hex that Md5Async produces.
            string ruta = S("ruta"), url = S("url"), md5 = S("md5").Trim().ToLowerInvariant();
            if (!RutaSegura(ruta, baseFull))
                throw new ErrorDescarga("RED", "El servidor envió una ruta no válida; se cancela la descarga");
            if (!rutas.Add(ruta)) throw new ErrorDescarga("RED", "El servidor envió una ruta repetida");
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme is not ("http" or "https")))
                throw new ErrorDescarga("RED", "El servidor envió un enlace no válido");
            // The size must be a non-negative 64-bit integer; it drives the progress total, the
            // chunking decision and resume checks.
            if (!it.TryGetProperty("bytes", out var by) || by.ValueKind != JsonValueKind.Number ||
                !by.TryGetInt64(out long bytes) || bytes < 0)
                throw new ErrorDescarga("RED", "El servidor no indicó el tamaño de " + ruta);
            resultado.Add(new Fichero(ruta, bytes, md5, url));
        }
        return resultado;
    }

    /// <summary>
    /// Una ruta del servidor es segura si no puede salir de <paramref name="dirCompleto"/>:
    /// relativa, con "/" como único separador, sin segmentos vacíos, "." ni "..", sin
    /// caracteres no válidos ni terminación .parte; y además su combinación cae dentro
    /// del directorio.
    /// </summary>
    public static bool RutaSegura(string ruta, string dirCompleto)
    {
        if (string.IsNullOrEmpty(ruta) || ruta.Length > 240) return false;
        // Refuses backslashes, drive colons, a leading slash (absolute path) and a trailing slash
        // (a directory rather than a file).
        if (ruta.Contains('\\') || ruta.Contains(':') || ruta.StartsWith('/') || ruta.EndsWith('/')) return false;
        var inval = Path.GetInvalidFileNameChars();
        foreach (var seg in ruta.Split('/'))
        {
            // Empty segments come from "//"; "." and ".." would step sideways or out of the
            // directory.
            if (seg.Length == 0 || seg is "." or "..") return false;
            // Windows drops trailing spaces and dots from names, so "a." and "a" could clash.
            if (seg.EndsWith(' ') || seg.EndsWith('.')) return false;
            if (seg.IndexOfAny(inval) >= 0) return false;
        }
        // A name ending in .parte would collide with the temporary files UnoAsync writes beside
        // each download.
        if (ruta.EndsWith(".parte", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            // Backstop after the textual checks: the resolved path must start with the directory
            // plus a separator. Any exception while resolving counts as unsafe.
            string full = Path.GetFullPath(Path.Combine(dirCompleto, ruta.Replace('/', Path.DirectorySeparatorChar)));
            return full.StartsWith(dirCompleto.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Streams the whole file from disk; the lowercase hex matches the md5 normalized in
    /// LeerEnlaces.
    /// </summary>
    private static async Task<string> Md5Async(string ruta, CancellationToken ct)
    {
        using var f = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024, useAsync: true);
        byte[] h = await MD5.HashDataAsync(f, ct);
        return Convert.ToHexString(h).ToLowerInvariant();
    }

    /// <summary>
    /// The chunk count is part of the name (e.g. "x.parte.t5_2" is chunk 2 of 5), so a chunk from a
    /// split with another count is never resumed as if it matched.
    /// </summary>
    private static string RutaTrozo(string parte, int n, int i) => parte + ".t" + n + "_" + i;

    /// <summary>
    /// Baja <paramref name="f"/> con varias conexiones al mismo enlace y junta los trozos
    /// en <paramref name="parte"/>. Cada conexión reanuda su trozo si ya hay datos (la
    /// longitud del fichero de trozo marca desde dónde pedir). El primer fallo cancela
    /// al resto de trozos.
    /// </summary>
    private static async Task PorTrozosAsync(Sesion s, Fichero f, int gen, string ruta, string parte,
        Action<long> ajusta, CancellationToken ct)
    {
        // A 10 MiB file (10,485,760 bytes) gets ceil(10 / 4) = 3 chunks.
        int numTrozos = NumTrozos(f.Bytes);
        // Removes files named parte plus ".t0" to ".t3". Those names do not match RutaTrozo, so
        // chunk files kept for resuming are untouched.
        for (int i = 0; i < 4; i++) try { File.Delete(parte + ".t" + i); } catch { }
        // Chunk length rounded up: 10,485,760 / 3 gives 3,495,254, so chunks 0 and 1 hold that
        // many bytes and the last holds the remaining 3,495,252.
        long tam = (f.Bytes + numTrozos - 1) / numTrozos;
        // Bytes done per chunk, read and written only under cerrojo. Their sum is what ajusta
        // receives, so progress adds up correctly across chunk tasks.
        long[] hechos = new long[numTrozos];
        object cerrojo = new();
        // Cancelled by ct or by the first chunk that fails, which stops every other chunk's
        // request.
        using var grupo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        async Task TrozoAsync(int i)
        {
                // Inclusive byte range, as the Range header expects, with hasta capped at the
                // file's last byte. Chunk 2 in the example spans 6,990,508 to 10,485,759.
                long desde = i * tam, hasta = Math.Min(f.Bytes, desde + tam) - 1;
                long len = hasta - desde + 1;
                string trozo = RutaTrozo(parte, numTrozos, i);
                // The resume point is the chunk file's length on disk; a file longer than its
                // chunk is discarded and started over.
                long hecho = File.Exists(trozo) ? new FileInfo(trozo).Length : 0;
                if (hecho > len) { File.Delete(trozo); hecho = 0; }
                // Reports the bytes already on disk before any request, so progress starts from
                // them.
                lock (cerrojo) { hechos[i] = hecho; ajusta(hechos.Sum()); }
                // A finished chunk returns without taking a connection slot.
                if (len <= 0 || hecho == len) return;
                // Awaited outside the try, so a cancelled wait leaves no slot to release.
                await s.Conexiones.WaitAsync(grupo.Token);
                // Any exception, retryable or not, cancels the whole group before propagating; the
                // finally always returns the slot.
                try
                {
                    // The counter advances only on 429/503; every other failure leaves the loop by
                    // exception.
                    for (int intento = 0; ;)
                    {
                            using var req = new HttpRequestMessage(HttpMethod.Get, f.Url);
                            // Requests only the missing tail of this chunk, from desde + hecho to
                            // hasta.
                            req.Headers.Range = new RangeHeaderValue(desde + hecho, hasta);
                            using var rsp = await ServidorRemoto.HttpFicheros
                                .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, grupo.Token);
                            int code = (int)rsp.StatusCode;
                            // 403 and 404 carry the generation of the links used, so UnoAsync can
                            // tell whether another task has already renewed them.
                            if (code == 403) throw new EnlaceCaducado(gen);
                            if (code == 404) throw new FicheroNoEncontrado(gen, ruta);
                            if (code == 429 || code == 503)
                            {
                                var b = await rsp.Content.ReadAsStringAsync(grupo.Token);
                                var e = ServidorRemoto.Traducir(rsp, b);
                                // A chunk tolerates 8 busy answers; the ninth fails the download
                                // with CUOTA.
                                if (++intento > 8)
                                    throw new ErrorDescarga("CUOTA",
                                        "The download server is busy or out of quota; try again in a few minutes");
                                await Task.Delay(e.Espera is { } w ? Limita(w, 60) : Espera(intento - 1), grupo.Token);
                                continue;
                            }
                            // Only a 206 starting exactly at the requested offset can be appended
                            // safely. Anything else becomes a Reintentable, retried by UnoAsync
                            // for the whole file.
                            if (code != 206 || rsp.Content.Headers.ContentRange?.From != desde + hecho)
                                throw new Reintentable("el servidor no admitió el trozo (HTTP " + code + ")");
                            using Stream cuerpo = await rsp.Content.ReadAsStreamAsync(grupo.Token);
                            // Appends when resuming and creates otherwise; FileShare.Read lets the
                            // file be read while it is written.
                            using var salida = new FileStream(trozo,
                                hecho > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 256 * 1024, useAsync: true);
                            byte[] buf = new byte[128 * 1024];
                            while (true)
                            {
                                int leido;
                                try
                                {
                                    // Una conexión que se queda colgada sin dar datos ni error.
                                    using var sinDatos = CancellationTokenSource.CreateLinkedTokenSource(grupo.Token);
                                    // Each read gets a fresh 45 s timeout linked to the group, so
                                    // only a stalled read trips it.
                                    sinDatos.CancelAfter(TimeSpan.FromSeconds(45));
                                    leido = await cuerpo.ReadAsync(buf, sinDatos.Token);
                                }
                                catch (OperationCanceledException) when (!grupo.IsCancellationRequested)
                                {
                                    // Reached only when the timeout, not the group, cancelled the
                                    // read; the stall becomes retryable instead of a cancellation.
                                    throw new Reintentable("sin datos durante 45 s");
                                }
                                // A read of 0 means the response body ended.
                                if (leido == 0) break;
                                await salida.WriteAsync(buf.AsMemory(0, leido), grupo.Token);
                                hecho += leido;
                                lock (cerrojo) { hechos[i] = hecho; ajusta(hechos.Sum()); }
                                // Checked after writing, so the extra bytes are already in the
                                // file. On the next attempt the length check at the start of the
                                // chunk discards it.
                                if (hecho > len) throw new Reintentable("el servidor envió más bytes de los esperados");
                            }
                            // A body that ends early keeps its bytes for the next attempt to
                            // resume.
                            if (hecho != len) throw new Reintentable("trozo incompleto de " + ruta);
                            break;
                    }
                }
                catch { try { grupo.Cancel(); } catch { } throw; }
                finally { s.Conexiones.Release(); }
        }
        // All chunks start at once on the thread pool; s.Conexiones throttles how many actually
        // hold connections.
        var tareas = Enumerable.Range(0, numTrozos).Select(i => Task.Run(() => TrozoAsync(i))).ToList();
        // Exceptions are swallowed here and inspected per task below, because WhenAll would
        // surface only one and it could be a mere cancellation.
        try { await Task.WhenAll(tareas); } catch { }
        // Relanza el error real, no la cancelación que provocó en los demás.
        var fallido = tareas.Where(t => t.IsFaulted).Select(t => t.Exception!.GetBaseException())
                            .FirstOrDefault(x => x is not OperationCanceledException);
        if (fallido is not null)
            ExceptionDispatchInfo.Capture(fallido).Throw();
        // If the caller cancelled, that cancellation is reported rather than a generic failure.
        ct.ThrowIfCancellationRequested();
        // What remains are tasks stopped through the group with no real fault recorded.
        if (tareas.Any(t => !t.IsCompletedSuccessfully))
            throw new Reintentable("la descarga por trozos se interrumpió");
        // Chunks are joined in order into a separate file that replaces parte only once every
        // chunk has been copied.
        string uniendo = parte + ".uniendo";
        using (var salida = new FileStream(uniendo, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
            for (int i = 0; i < numTrozos; i++)
            {
                string trozo = RutaTrozo(parte, numTrozos, i);
                // A chunk with no file contributes nothing.
                if (!File.Exists(trozo)) continue;
                using var fe = new FileStream(trozo, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
                await fe.CopyToAsync(salida, 1024 * 1024, ct);
            }
        File.Move(uniendo, parte, overwrite: true);
        // Chunk files are deleted only after the move has succeeded.
        for (int i = 0; i < numTrozos; i++) try { File.Delete(RutaTrozo(parte, numTrozos, i)); } catch { }
    }

    /// <summary>Restos de una descarga que no terminó: el parcial y los trozos.</summary>
    private static void BorraRestos(string parte)
    {
        // Chunk names are swept for every count from 2 to MaxTrozos, since an earlier run may have
        // used a different count.
        try { File.Delete(parte); } catch { }
        try { File.Delete(parte + ".uniendo"); } catch { }
        for (int N = 2; N <= MaxTrozos; N++)
            for (int i = 0; i < N; i++) try { File.Delete(RutaTrozo(parte, N, i)); } catch { }
    }

    /// <summary>Baja un fichero de la sesión a su `.parte`, comprueba el md5 y lo renombra.</summary>
    private static async Task UnoAsync(Sesion s, string ruta, CancellationToken ct)
    {
            // Current link and expected md5 for this path; throws SIN_FUENTE if the current links
            // no longer list it.
            var (f, gen) = s.Actual(ruta);
            // The prueba file records which md5 and size the leftover .parte belongs to.
            string prueba = Path.Combine(s.Dir, ruta + Resolver.SufPrueba);
            string parte = Path.Combine(s.Dir, ruta + Resolver.SufKit + Resolver.SufParte);
            // Paths may contain subfolders, so the parte's directory is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(parte)!);
            Cuenta.Descarga = s.D.Codigo;
            // Leftovers are kept only when prueba matches the current md5 and size; without a
            // prueba file they are always discarded.
            if (File.Exists(prueba))
            {
                // El .parte de otra versión del fichero no vale.
                if (await File.ReadAllTextAsync(prueba, ct) != Resolver.MarcaPrueba(f.Md5, f.Bytes))
                {
                    File.Delete(prueba);
                    BorraRestos(parte);
                }
            }
            else BorraRestos(parte);
            // Bytes already on disk; a parte larger than the expected size is not resumed.
            long contado = File.Exists(parte) ? new FileInfo(parte).Length : 0;
            if (contado > f.Bytes) contado = 0;
            // Turns absolute byte counts into deltas for s.Sumar. With contado at 3,000 and chunks
            // reporting 5,000, it adds 2,000 and sets contado to 5,000; ajusta(0) later subtracts
            // everything counted.
            Action<long> ajusta = hasta => { long d = hasta - contado; if (d != 0) { contado = hasta; s.Sumar(d); } };
            // Counts the resumed bytes into the session progress once.
            ajusta(contado);
            // The counter starts at 1, so the retry filters below allow MaxReintentos retries
            // after the first attempt.
            for (int intento = 1; ; intento++)
            {
                try
                {
                    (f, gen) = s.Actual(ruta);   // tras renovar, el enlace y el md5 nuevos
                    // Large files take the chunked path, whose progress flows through ajusta.
                    if (f.Bytes >= UmbralTrozos)
                        await PorTrozosAsync(s, f, gen, ruta, parte, ajusta, ct);
                    else
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Get, f.Url);
                        // Resumes with an open-ended range starting at the bytes already on disk.
                        if (contado > 0) req.Headers.Range = new RangeHeaderValue(contado, null);
                        using var rsp = await ServidorRemoto.HttpFicheros
                            .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                        int code = (int)rsp.StatusCode;
                        if (code == 403) throw new EnlaceCaducado(s.Generacion);
                        if (code == 404) throw new FicheroNoEncontrado(s.Generacion, ruta);
                        if (code == 429 || code == 503)
                        {
                            // Servidor saturado: reintenta honrando el Retry-After que traiga.
                            var body = await rsp.Content.ReadAsStringAsync(ct);
                            var e = ServidorRemoto.Traducir(rsp, body);
                            // Busy answers on this path share the file's attempt counter and fail
                            // with CUOTA once it passes MaxReintentos.
                            if (intento > MaxReintentos)
                                throw new ErrorDescarga("CUOTA",
                                    "The download server is busy or out of quota; try again in a few minutes");
                            await Task.Delay(e.Espera is { } w ? Limita(w, 60) : Espera(intento - 1), ct);
                            continue;
                        }
                        string modo; FileMode fm;
                        // Resumes only on a 206 starting exactly at contado. Any other 200 or 206
                        // rewrites the file from the start, and other statuses are retryable.
                        if (code == 206 && rsp.Content.Headers.ContentRange?.From == contado)
                        { modo = "resume"; fm = FileMode.Append; }
                        else if (code is 200 or 206)
                        { modo = "scratch"; fm = FileMode.Create; contado = 0; }
                        else throw new Reintentable("HTTP " + code);
                        // Al empezar de cero, la prueba: si se corta, la próxima vez se reanuda este .parte.
                        if (modo == "scratch")
                            await File.WriteAllTextAsync(prueba, Resolver.MarcaPrueba(f.Md5, f.Bytes), ct);
                        using Stream cuerpo = await rsp.Content.ReadAsStreamAsync(ct);
                        using (var salida = new FileStream(parte, fm, FileAccess.Write, FileShare.Read, 256 * 1024, useAsync: true))
                        {
                            byte[] buf = new byte[128 * 1024];
                            while (true)
                            {
                                int leido;
                                try
                                {
                                    // Same 45 s per-read stall timeout as the chunked path.
                                    using var sinDatos = CancellationTokenSource.CreateLinkedTokenSource(ct);
                                    sinDatos.CancelAfter(TimeSpan.FromSeconds(45));
                                    leido = await cuerpo.ReadAsync(buf, sinDatos.Token);
                                }
                                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                                {
                                    throw new Reintentable("sin datos durante 45 s");
                                }
                                if (leido == 0) break;
                                await salida.WriteAsync(buf.AsMemory(0, leido), ct);
                                // This path reports progress directly and keeps contado in step,
                                // so a later ajusta(0) reverts the right amount.
                                contado += leido;
                                s.Sumar(leido);
                            }
                        }
                    }
                    // Both paths are verified here against the md5 of the link that was used.
                    string md5 = await Md5Async(parte, ct);
                    if (md5 != f.Md5)
                    {
                        Registro.Log($"Descarga: md5 de {ruta} = {md5}, servidor dice {f.Md5}");
                        // On a mismatch the prueba file and all leftovers are removed, counted
                        // progress is reverted, and the links are renewed for the generation in
                        // use.
                        try { File.Delete(prueba); } catch { }
                        BorraRestos(parte);
                        ajusta(0);
                        await s.RenovarAsync(s.Generacion, ct);
                        // For a non-max format, if the principal still carries the same md5 after
                        // renewal, the server's own value cannot be met and retrying cannot help.
                        if (s.D.Formato != "max" && ruta == s.D.Principal &&
                            s.Actual(ruta).f.Md5 == f.Md5)
                            throw new ErrorDescarga("SIN_FUENTE",
                                "El servidor envió un fichero con un md5 que no cuadra (" + ruta + ")");
                        // Otherwise the file is fetched again: attempts 1 to 3 continue, and a
                        // fourth mismatch fails.
                        if (intento < MaxReintentos + 1)
                        { Registro.Log($"Descarga: {ruta} con el md5 divergente, se descarga otra vez"); continue; }
                        throw new ErrorDescarga("SIN_FUENTE",
                            "El servidor envió un fichero con el md5 cambiado (" + ruta + ")");
                    }
                    // Once a file is verified, the count from Cuenta.MirarGasto is compared with
                    // its size, and any difference goes to Cuenta.PonerExtra.
                    Cuenta.RegistrarDescarga(s.D.Codigo, ruta, f.Bytes);
                    long pagados = Cuenta.MirarGasto(s.D.Codigo, s.D.Formato, ruta);
                    if (pagados != f.Bytes)
                    {
                        Registro.Log($"Descarga ENTERA de {ruta}: {Cuenta.Fmt(pagados)} en disco contra {Cuenta.Fmt(f.Bytes)} del parche");
                        Cuenta.PonerExtra(s.D.Codigo, f.Bytes - pagados);
                    }
                    try { File.Delete(prueba); } catch { }
                    // Renamed into place only after the md5 passes. The session then records the
                    // size and md5 used, so Pendientes can spot a later link change.
                    File.Move(parte, Path.Combine(s.Dir, ruta), overwrite: true);
                    s.Hecho(ruta, f);
                    return;
                }
                catch (ErrorServidor e) when ((e.Estado is >= 502 and <= 504 or 429) && intento <= MaxReintentos)
                {
                    // Server errors reaching this point, for example from renewing links, wait the
                    // hint capped at 60 s or the Espera backoff.
                    var pausa = e.Espera is { } ws ? Limita(ws, 60) : Espera(intento - 1);
                    Registro.Log($"Descarga: {ruta} dio {e.Estado}, reintento {intento} en {pausa.TotalSeconds:0.#} s");
                    await Task.Delay(pausa, ct);
                }
                catch (Reintentable e) when (intento <= MaxReintentos)
                {
                    // Stalls, short bodies and refused ranges keep the parte and chunk files, so
                    // the next attempt resumes them.
                    var pausa = Espera(intento - 1);
                    Registro.Log($"Descarga: {ruta} falló transitorio ({e.Message}), reintento {intento} en {pausa.TotalSeconds:0.#} s");
                    await Task.Delay(pausa, ct);
                }
                catch (EnlaceCaducado e)
                {
                    // Si otro hilo ya renovó, se prueba con sus enlaces; si no, se renuevan ahora.
                    if (s.Generacion != e.Generacion && intento <= MaxReintentos * 3)
                    {
                        Registro.Log($"Descarga: {ruta} dio 403 aun renovando en {s.Generacion}, vuelvo a mirar y espero {intento} s");
                        // Waits intento seconds, longer each time, then retries with the newer
                        // links; up to nine such tries.
                        await Task.Delay(TimeSpan.FromSeconds(intento), ct);
                        continue;
                    }
                    // Same generation, so this task renews. RenovarAsync re-checks under its lock
                    // and caps renewals at MaxRenovaciones, which also bounds this branch.
                    await s.RenovarAsync(e.Generacion, ct);
                }
                catch (FicheroNoEncontrado e) when (intento <= MaxReintentos * 3)
                {
                    // Antes de renovar se mira si otro hilo ya lo hizo en otra generación.
                    Registro.Log($"Descarga: {ruta} dio 404 en gen {e.Generacion}, miro si otro hilo ya renovó e intento {intento}/{MaxReintentos * 3}");
                    // Waits 1.5 s × intento (4.5 s on the third try) so a concurrent renewal can
                    // finish first.
                    await Task.Delay(TimeSpan.FromMilliseconds(1500 * intento), ct);
                    if (s.Generacion != e.Generacion) continue;
                    // Still the same generation: the first 404 renews the links, and a second 404
                    // in that generation fails the download.
                    await s.Renovar404Async(e.Generacion, ruta, ct);
                }
        }
    }

    /// <summary>
    /// Ejecuta una descarga entera: toma el turno del modelo, pide los enlaces, baja los
    /// ficheros en paralelo y, al terminar, escribe el marcador de listo o el de error.
    /// </summary>
    public static async Task EjecutarAsync(Descarga d, Resuelto r, string dir)
    {
            CancellationToken ct = d.Cancelacion.Token;
            // Per-model turn from Descargas.Turno; turnoTomado makes the finally release it only
            // if WaitAsync succeeded.
            var turno = Descargas.Turno(d.Codigo);
            bool turnoTomado = false;
            // The marker name is chosen before anything can fail, so both catches can write it.
            string marcador = Descargas.MarcadorError(d.Formato);
            try
            {
                await turno.WaitAsync(ct);
                turnoTomado = true;
                var (ficheros, formatoServidor, principal) = await PedirEnlacesAsync(r, dir, d.Formato, d.Origen, ct, d.Programa);
                // El servidor debe devolver exactamente lo que se cobra.
                if (d.Formato == "max")
                {
                    // For "max" the expected archive must be among the files, matched ignoring
                    // case.
                    if (!ficheros.Any(f => string.Equals(f.Ruta, r.Archivo, StringComparison.OrdinalIgnoreCase)))
                        throw new ErrorDescarga("SIN_FUENTE", "El servidor no ofrece el .max esperado (" + r.Archivo + ")");
                }
                else
                {
                    // Other formats need the server to report the same format and name a principal
                    // file; otherwise the model is unavailable in that format.
                    if (!string.Equals(formatoServidor, d.Formato, StringComparison.OrdinalIgnoreCase) ||
                        string.IsNullOrEmpty(principal))
                        throw new ErrorDescarga("SIN_FORMATO", TextoSinFormato(d));
                    // The principal must also be a safe path and one of the listed files, matched
                    // exactly.
                    if (!RutaSegura(principal, Path.GetFullPath(dir)) ||
                        !ficheros.Any(f => string.Equals(f.Ruta, principal, StringComparison.Ordinal)))
                        throw new ErrorDescarga("SIN_FUENTE",
                            "El servidor no ofrece el fichero principal esperado (" + principal + ")");
                    d.FijaPrincipal(principal);
                }
                // One semaphore per download, reached by every chunk request through the session.
                using var conex = new SemaphoreSlim(Conexiones);
                // Total is the sum of all sizes; Sumar divides by it for the percentage.
                var s = new Sesion { D = d, R = r, Dir = dir, Conexiones = conex,
                    Total = ficheros.Sum(f => f.Bytes) };
                // Installs the links and moves the generation from 0 to 1.
                s.Poner(ficheros.ToDictionary(f => f.Ruta));
                d.Porcentaje = 0;
                Descargas.Avisa(d);
                // Barrera compartida: el primer fichero que falla cancela al resto.
                var fallo = CancellationTokenSource.CreateLinkedTokenSource(ct);
                try
                {
                    // The first round downloads every file.
                    await Baja(ficheros);
                    // Si los enlaces cambiaron durante la descarga, se bajan los que falten.
                    for (int vuelta = 0; vuelta <= 6; vuelta++)
                    {
                        // Also returns finished files whose size or md5 changed after a renewal,
                        // so they are fetched again.
                        var pendientes = s.Pendientes();
                        if (pendientes.Count == 0) break;
                        // Up to six extra rounds follow the first; files still pending after them
                        // fail with RED.
                        if (vuelta > 5) throw new ErrorDescarga("RED", "The download links keep changing");
                        await Baja(pendientes);
                    }
                    if (d.Formato == "max")
                    {
                        // Confirms the expected file is on disk before the ready marker is
                        // written.
                        if (!File.Exists(Resolver.RutaMax(r)))
                            throw new ErrorDescarga("SIN_FUENTE", "tras la descarga falta el .max " + r.Archivo);
                        // The max marker holds the local time in sortable form. Other formats
                        // write their own marker name with the principal path as content.
                        Config.EscribirAtomico(Path.Combine(dir, "_LISTO"), DateTime.Now.ToString("s"));
                    }
                    else
                    {
                        if (!File.Exists(Descargas.RutaPrincipal(dir, d.Principal)))
                            throw new ErrorDescarga("SIN_FUENTE", "tras la descarga falta " + d.Principal);
                        Config.EscribirAtomico(Path.Combine(dir, Descargas.MarcadorListo(d.Formato)), d.Principal);
                    }
                    // The percentage reaches 100 only here, because Sumar caps it at 99.
                    d.Porcentaje = 100;
                    d.Estado = "listo";
                    Registro.Log($"Descarga terminada: {d.Codigo} [{d.Formato}] ({s.Total} bytes)");
                    Biblioteca.Registrar(d.Codigo, d.Ric);
                    Descargas.Avisa(d);
                }
                finally { fallo.Dispose(); }

                async Task Baja(IEnumerable<Fichero> fs)
                {
                    // Largest first, so the longest transfers start earliest; every file runs on
                    // the thread pool with the shared fallo token.
                    var tareas = fs.OrderByDescending(f => f.Bytes)
                        .Select(f => Task.Run(async () =>
                        {
                            // A failing file cancels fallo, which stops every other file in this
                            // and later rounds, then rethrows.
                            try { await UnoAsync(s, f.Ruta, fallo.Token); }
                            catch { try { fallo.Cancel(); } catch { } throw; }
                        })).ToList();
                    // Exceptions are inspected per task below, as in PorTrozosAsync, so the real
                    // error is rethrown rather than a cancellation it caused.
                    try { await Task.WhenAll(tareas); } catch { }
                    var fallido = tareas.Where(t => t.IsFaulted).Select(t => t.Exception!.GetBaseException())
                                        .FirstOrDefault(x => x is not OperationCanceledException);
                    if (fallido is not null)
                        ExceptionDispatchInfo.Capture(fallido).Throw();
                    // A caller cancellation surfaces here and is handled by the cancellation
                    // branch.
                    ct.ThrowIfCancellationRequested();
                    if (tareas.Any(t => !t.IsCompletedSuccessfully))
                        throw new ErrorDescarga("RED", "The download was interrupted");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // This branch runs only when the caller's token was cancelled; a cancellation
                // caused by fallo goes to the general catch.
                try { Config.EscribirAtomico(Path.Combine(dir, marcador), "Download cancelled"); }
                catch { }
                d.FijaPrincipal(null);
                d.Error = "cancelada";
                d.Estado = "cancelada";
                d.Porcentaje = 0;
                Registro.Estado("Descarga cancelada: " + d.Nombre, true);
                Descargas.Avisa(d);
            }
            catch (Exception e)
            {
                // ErrorDescarga keeps its own code and message. ErrorServidor goes through
                // CodigoDe and TextoDe, so a 404 with body code SIN_FORMATO becomes SIN_FORMATO
                // with the format text. Anything else becomes RED with its message.
                var (codigo, texto) = e switch
                {
                    ErrorDescarga x => (x.Codigo, x.Message),
                    ErrorServidor x => (CodigoDe(x), TextoDe(x, d)),
                    _ => ("RED", e.Message),
                };
                // El marcador de error va en una sola línea.
                texto = texto.ReplaceLineEndings(" ");
                // A failed marker write is ignored so the state update below still happens.
                try { Config.EscribirAtomico(Path.Combine(dir, marcador), texto); }
                catch { }
                d.FijaPrincipal(null);
                d.Error = texto;
                d.CodigoError = codigo;
                d.Estado = "error";
                Registro.Estado("Error al descargar " + d.Nombre + ": " + texto, true);
                Descargas.Avisa(d);
            }
            finally
            {
                d.FijaPrincipal(null);
                // Released only if it was taken.
                if (turnoTomado) turno.Release();
            }
    }

    /// <summary>
    /// One server file: safe relative path, expected size, lowercase md5 and download URL.
    /// </summary>
    private sealed record Fichero(string Ruta, long Bytes, string Md5, string Url);

    /// <summary>Estado de una descarga en curso: los enlaces vigentes con su generación,
    /// los ficheros ya hechos y el progreso.</summary>
    private sealed class Sesion
    {
        public required Descarga D;
        public required Resuelto R;
        public required string Dir;
        public required SemaphoreSlim Conexiones;
        /// <summary>
        /// Mutable because Renovar404Async recomputes it from the new link list.
        /// </summary>
        public long Total;
        /// <summary>
        /// Bytes counted so far, changed only through Interlocked in Sumar; it can go down when
        /// progress is reverted.
        /// </summary>
        private long _hecho;
        /// <summary>
        /// Starts at -1 so the first percentage always differs and is emitted.
        /// </summary>
        private int _ultimoPct = -1;
        private int _ultimoLogDecena = -1;
        private readonly System.Diagnostics.Stopwatch _reloj = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Starts at -1000 ms so the first emission is not held back by the 100 ms throttle.
        /// </summary>
        private long _ultimaEmisionMs = -1000;
        private readonly object _cerrojoEnlaces = new();
        /// <summary>
        /// Serializes RenovarAsync and Renovar404Async so only one link request runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _renovando = new(1, 1);
        /// <summary>
        /// Incremented by every Poner; the 403 and 404 exceptions carry the value they saw, so
        /// stale failures can be told apart.
        /// </summary>
        private int _generacion;
        private int _renovaciones;
        private Dictionary<string, Fichero> _enlaces = new();
        /// <summary>
        /// Size and md5 each finished path was verified with, compared by Pendientes against the
        /// current links.
        /// </summary>
        private readonly Dictionary<string, (long bytes, string md5)> _hechos = new();

        public bool TryActual(string ruta, out Fichero f, out int gen)
        {
            // Reads link and generation under one lock, so the pair always belongs together.
            lock (_cerrojoEnlaces) { gen = _generacion; return _enlaces.TryGetValue(ruta, out f!); }
        }

        /// <summary>Marca un fichero como terminado: el siguiente ciclo lo salta.</summary>
        public void Hecho(string ruta, Fichero f)
        {
            lock (_cerrojoEnlaces) _hechos[ruta] = (f.Bytes, f.Md5);
        }

        /// <summary>Los ficheros de los enlaces vigentes que aún no están hechos.</summary>
        public List<Fichero> Pendientes()
        {
            lock (_cerrojoEnlaces)
            {
                List<Fichero> resultado = [];
                foreach (var f in _enlaces.Values)
                {
                    if (_hechos.TryGetValue(f.Ruta, out var h))
                    {
                        if (h == (f.Bytes, f.Md5)) continue;
                        // Misma ruta, otro contenido: deja de contar como hecho.
                        _hechos.Remove(f.Ruta);
                        // The path no longer counts as done, and its bytes come off the progress
                        // since it will be downloaded again.
                        Sumar(-h.bytes);
                    }
                    resultado.Add(f);
                }
                return resultado;
            }
        }

        public int Generacion
        {
            get { lock (_cerrojoEnlaces) return _generacion; }
        }

        public (Fichero f, int gen) Actual(string ruta)
        {
            lock (_cerrojoEnlaces)
            {
                // A path missing from renewed links means the server stopped offering it.
                if (!_enlaces.TryGetValue(ruta, out var f))
                    throw new ErrorDescarga("SIN_FUENTE", "El servidor ya no ofrece el fichero " + ruta);
                return (f, _generacion);
            }
        }

        public void Poner(Dictionary<string, Fichero> nuevos)
        {
            // Replaces the whole dictionary and bumps the generation together under the lock.
            lock (_cerrojoEnlaces) { _enlaces = nuevos; _generacion++; }
        }

        public async Task RenovarAsync(int generacion, CancellationToken ct)
        {
            // Un solo hilo renueva a la vez; los demás adoptan los enlaces nuevos.
            await _renovando.WaitAsync(ct);
            try
            {
                // Another task renewed while this one waited, so its links are used without asking
                // again.
                if (Generacion != generacion) return;
                // Counts only renewals that actually request links.
                if (++_renovaciones > MaxRenovaciones)
                    throw new ErrorDescarga("RED", "The download links keep expiring");
                Registro.Log($"Descarga {D.Codigo}: enlaces caducados, se piden nuevos ({_renovaciones})");
                var (nuevos, _, _) = await PedirEnlacesAsync(R, Dir, D.Formato, D.Origen, ct, D.Programa);
                Poner(nuevos.ToDictionary(f => f.Ruta));
            }
            finally { _renovando.Release(); }
        }

        /// <summary>Un fichero dio 404: se piden enlaces nuevos una sola vez; el segundo 404
        /// de la misma generación se da por fichero inexistente.</summary>
        public async Task Renovar404Async(int generacion, string ruta, CancellationToken ct)
        {
            await _renovando.WaitAsync(ct);
            try
            {
                // Same double check as RenovarAsync: a newer generation means the links were
                // already renewed.
                if (Generacion != generacion) return;
                if (_renovado404)
                    throw new ErrorDescarga("SIN_FUENTE", "The file " + ruta + " is missing on the server");
                _renovado404 = true;
                // Waits a second before asking for new links.
                await Task.Delay(1000, ct);
                Registro.Log($"Descarga {D.Codigo}: un enlace dio 404, se piden enlaces nuevos (una sola vez)");
                var (nuevos, _, _) = await PedirEnlacesAsync(R, Dir, D.Formato, D.Origen, ct, D.Programa);
                Poner(nuevos.ToDictionary(f => f.Ruta));
                // Total is recomputed here from the new list; RenovarAsync keeps the old one.
                Total = nuevos.Sum(f => f.Bytes);
            }
            finally { _renovando.Release(); }
        }

        /// <summary>
        /// Set by the first 404 renewal and never cleared, so it holds for the whole session.
        /// </summary>
        private bool _renovado404;

        /// <summary>Suma bytes al progreso y avisa como mucho cada 100 ms y solo al cambiar
        /// el porcentaje.</summary>
        public void Sumar(long delta)
        {
            // Atomic because many tasks report at once; delta can be negative.
            long hecho = Interlocked.Add(ref _hecho, delta);
            if (Total <= 0) return;
            // Integer percentage capped at 99: 150 of 200 bytes gives 75, and even all bytes give
            // 99.
            int pct = (int)Math.Clamp(hecho * 100 / Total, 0, 99);
            // Cheap check without the lock; repeated inside it because another thread may have
            // just emitted.
            if (pct == _ultimoPct) return;
            bool pintar;
            lock (_reloj)
            {
                long ahora = _reloj.ElapsedMilliseconds;
                // Emits at most once per 100 ms, and only for a new percentage.
                if (pct == _ultimoPct || ahora - _ultimaEmisionMs < 100) return;
                _ultimoPct = pct;
                _ultimaEmisionMs = ahora;
            }
            D.Porcentaje = pct;
            Descargas.Avisa(D);
            // The log flag turns true when the tens digit changes, for example from 19 % to 20 %.
            pintar = pct / 10 != _ultimoLogDecena;
            if (pintar) _ultimoLogDecena = pct / 10;
            Registro.Estado($"Descargando {D.Nombre}… {pct} %", pintar);
        }
    }

    /// <summary>Un enlace dio 403: caducado en la generación <see cref="Generacion"/>.</summary>
    private sealed class EnlaceCaducado : Exception
    {
        public int Generacion { get; }
        /// <summary>
        /// The generation of the links that returned 403, compared with the session's in UnoAsync
        /// to decide between retrying and renewing.
        /// </summary>
        public EnlaceCaducado(int g) => Generacion = g;
    }

    /// <summary>Un enlace dio 404 en la generación <see cref="Generacion"/>.</summary>
    private sealed class FicheroNoEncontrado : Exception
    {
        public int Generacion { get; }
        public string Ruta { get; }
        /// <summary>
        /// Generation and path of the link that returned 404, used to decide whether to renew.
        /// </summary>
        public FicheroNoEncontrado(int g, string ruta) => (Generacion, Ruta) = (g, ruta);
    }

    /// <summary>Error que conviene reintentar: respuesta truncada, conexión sin datos o
    /// rango no admitido.</summary>
    private sealed class Reintentable : Exception
    {
        /// <summary>
        /// Caught in UnoAsync and retried up to MaxReintentos times with Espera backoff, keeping
        /// partial data for resuming.
        /// </summary>
        public Reintentable(string m, Exception? i = null) : base(m, i) { }
    }
}
