using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace RalleNo;

/// <summary>
/// Separa los mapas metal-rugosidad y oclusión de las texturas de un modelo glTF a la carpeta
/// <c>pbr/</c> como JPG en escala de grises: <c>iN_r.jpg</c> (canal verde de la textura = rugosidad),
/// <c>iN_m.jpg</c> (canal azul = metalización) e <c>iN_o.jpg</c> (canal rojo = oclusión). Cuando todo
/// se separa sin fallos se escribe el marcador <c>_HECHO2</c> para no rehacer el trabajo.
/// </summary>
public static class SeparaPbr
{
    /// <summary>Lado máximo de los mapas separados; lo que llega más grande se escala.</summary>
    public const int LadoMaxMapaPbr = 1024;

    /// <summary>Marcador bajo <c>pbr/</c>: los mapas del modelo ya están separados.</summary>
    public const string NombreMarcador = "_HECHO2";

    private const int Calidad = 90;

    /// <summary>Texturas que se separan en paralelo por modelo.</summary>
    private const int Paralelo = 4;

    public static string Marcador(string dirModelo) => Path.Combine(dirModelo, "pbr", NombreMarcador);

    /// <summary>Lee <paramref name="gltf"/>, localiza los mapas metal-rugosidad y oclusión de sus
    /// materiales y los escribe en <c>pbr/</c>. <paramref name="salida"/> sobrescribe esa ruta y
    /// <paramref name="reducidas"/> la del sk (por defecto <c>sk</c> junto a la carpeta del
    /// modelo); si allí hay una copia de la textura al menos tan nueva, se separa de ella.</summary>
    public static Resultado Separar(string gltf, Action<string>? log = null, CancellationToken ct = default,
        string? salida = null, Action<int, int>? progreso = null, string? reducidas = null)
    {
        log ??= _ => { };
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var dir = Path.GetDirectoryName(Path.GetFullPath(gltf))!;
        // pbr/ y sk/ cuelgan de la carpeta padre de la del .gltf
        var dirModelo = Path.GetDirectoryName(dir) ?? dir;
        var dirSalida = salida ?? Path.Combine(dirModelo, "pbr");
        var dirSk = reducidas ?? Path.Combine(dirModelo, "sk");

        JsonObject? json;
        try
        {
            json = JsonNode.Parse(File.ReadAllBytes(gltf)) as JsonObject
                   ?? throw new InvalidDataException("no es un objeto JSON");
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException or IOException)
        {
            log($"pbr: no se pudo leer el .gltf ({ex.Message})");
            return new Resultado(0, 0, 0, 0, sw.ElapsedMilliseconds, 0);
        }

        // imagen -> qué canales de la textura usa algún material (metal-rugosidad y oclusión),
        // ordenado por índice de `source`
        var usos = new SortedDictionary<int, (bool R, bool O)>();
        if (json["materials"] is JsonArray materiales)
            foreach (var m in materiales)
                if (m is JsonObject mat)
                {
                    AnotaUso((mat["pbrMetallicRoughness"] as JsonObject)?["metallicRoughnessTexture"], true);
                    AnotaUso(mat["occlusionTexture"], false);
                }

        void AnotaUso(JsonNode? texInfo, bool mr)
        {
            if (texInfo is not JsonObject info || info["index"] is not JsonValue iv || !iv.TryGetValue(out int t) || t < 0) return;
            if (json!["textures"] is not JsonArray texs || t >= texs.Count) return;
            if (texs[t] is not JsonObject tex || tex["source"] is not JsonValue sv || !sv.TryGetValue(out int src) || src < 0) return;
            usos.TryGetValue(src, out var u);
            usos[src] = mr ? (true, u.O) : (u.R, true);
        }

        var images = json["images"] as JsonArray;
        int saltadas = 0;
        var cand = new List<(int Src, string Ruta, bool R, bool O)>();
        foreach (var (src, (r, o)) in usos)
        {
            var uri = images is not null && src < images.Count
                ? (images[src] as JsonObject)?["uri"]?.GetValue<string>() : null;
            if (string.IsNullOrEmpty(uri) || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                saltadas++;
                log($"pbr: imagen {src} sin fichero (uri vacía o data:); se salta");
                continue;
            }
            string ruta;
            try { ruta = Resuelve(dir, uri); }
            catch (Exception ex) { saltadas++; log($"pbr: imagen {src}: uri no válida ({ex.Message}); se salta"); continue; }
            if (!EstaDentro(ruta, dirModelo))
            {
                saltadas++;
                log($"pbr: imagen {src}: «{uri}» queda fuera de la carpeta del modelo; se salta");
                continue;
            }
            if (!File.Exists(ruta))
            {
                saltadas++;
                log($"pbr: imagen {src}: falta {uri}; se salta");
                continue;
            }
            // si sk/ tiene una copia de la textura al menos tan nueva como la original, se separa de ella
            var redu = Path.Combine(dirSk, Path.GetFileName(ruta));
            if (File.Exists(redu) && File.GetLastWriteTimeUtc(redu) >= File.GetLastWriteTimeUtc(ruta)) ruta = redu;
            cand.Add((src, ruta, r, o));
        }

        // los JPG bajo pbr/ se escriben con .tmp + Move para que nunca se lean a medio escribir
        int hechos = 0, existentes = 0, fallidos = 0, terminadas = 0, cuantas = cand.Count;
        long bytes = 0;
        if (cand.Count > 0)
        {
            Directory.CreateDirectory(dirSalida);
            Parallel.ForEach(cand, new ParallelOptions { MaxDegreeOfParallelism = Paralelo, CancellationToken = ct }, t =>
            {
                ct.ThrowIfCancellationRequested();
                var canales = new List<(string ruta, int canal)>();
                if (t.R) { canales.Add((Path.Combine(dirSalida, $"i{t.Src}_r.jpg"), 1)); canales.Add((Path.Combine(dirSalida, $"i{t.Src}_m.jpg"), 2)); }
                if (t.O) canales.Add((Path.Combine(dirSalida, $"i{t.Src}_o.jpg"), 0));
                try
                {
                    var lt = File.GetLastWriteTimeUtc(t.Ruta);
                    var falta = new List<(string ruta, int canal)>();
                    foreach (var (ruta2, canal) in canales)
                    {
                        if (File.Exists(ruta2) && File.GetLastWriteTimeUtc(ruta2) > lt
                            && DimensionesOCero(ruta2) is { W: > 0, H: var h } d && Math.Max(d.W, h) <= LadoMaxMapaPbr)
                        { Interlocked.Increment(ref existentes); continue; }
                        falta.Add((ruta2, canal));
                    }
                    if (falta.Count > 0)
                    {
                        var n = Procesa(t.Ruta, falta, ct);
                        Interlocked.Add(ref hechos, n);
                        Interlocked.Add(ref bytes, falta.Sum(p => { try { return new FileInfo(p.ruta).Length; } catch { return 0L; } }));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                { Interlocked.Add(ref fallidos, canales.Count); log($"pbr: imagen {t.Src} ({Path.GetFileName(t.Ruta)}) no se pudo separar: {ex.Message.ReplaceLineEndings(" ")}"); }
                progreso?.Invoke(Interlocked.Increment(ref terminadas), cuantas);
            });
        }

        // con algún canal sin escribir no se pone el marcador, para reintentarlo en la próxima carga
        if (fallidos == 0) try
        {
            // un `pbr/` sin mapas (modelo sin texturas PBR) también cuenta como hecho
            Directory.CreateDirectory(dirSalida);
            var marcador = Path.Combine(dirSalida, NombreMarcador);
            File.WriteAllText(marcador + ".tmp", DateTime.Now.ToString("s"));
            File.Move(marcador + ".tmp", marcador, true);
        }
        catch (Exception ex) { log("pbr: no se pudo escribir el marcador (" + ex.Message + ")"); }

        return new Resultado(hechos, existentes, fallidos, saltadas, sw.ElapsedMilliseconds, bytes);
    }

    /// <summary>Abre la textura, la escala si pasa de <see cref="LadoMaxMapaPbr"/> y escribe los
    /// canales pendientes.</summary>
    private static int Procesa(string ruta, List<(string ruta, int canal)> pendientes, CancellationToken ct)
    {
        using var ms = new MemoryStream(File.ReadAllBytes(ruta));
        using var bmp = new Bitmap(ms);
        Bitmap? escalada = null;
        // solo se escala lo que pasa del lado máximo
        var src = bmp;
        if (Math.Max(bmp.Width, bmp.Height) > LadoMaxMapaPbr)
        {
            var f = LadoMaxMapaPbr / (double)Math.Max(bmp.Width, bmp.Height);
            escalada = ReduceTexturas.Escala(bmp,
                Math.Max(1, (int)Math.Round(bmp.Width * f)),
                Math.Max(1, (int)Math.Round(bmp.Height * f)),
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            src = escalada;
        }
        try { return Canales(src, pendientes, ct); }
        finally { escalada?.Dispose(); }
    }

    /// <summary>Escribe cada canal pendiente del bitmap como JPG en escala de grises y devuelve
    /// cuántos escribió.</summary>
    private static int Canales(Bitmap bmp, List<(string ruta, int canal)> pendientes, CancellationToken ct)
    {
        var ancho = bmp.Width;
        var alto = bmp.Height;
        var rect = new Rectangle(0, 0, ancho, alto);
        var datos = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        byte[] px;
        int stride;
        try
        {
            stride = datos.Stride;
            px = new byte[Math.Abs(stride) * alto];
            System.Runtime.InteropServices.Marshal.Copy(datos.Scan0, px, 0, px.Length);
        }
        finally { bmp.UnlockBits(datos); }
        var jpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var parametros = new EncoderParameters(1);
        parametros.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Calidad);
        int hechos = 0;
        foreach (var (ruta, canal) in pendientes)
        {
            ct.ThrowIfCancellationRequested();
            // BGRA: la oclusión sale de R, la rugosidad de G y el metal de B
            var byteCanal = canal == 0 ? 2 : (canal == 1 ? 1 : 0);
            var gris = new Bitmap(ancho, alto, PixelFormat.Format24bppRgb);
            try
            {
                var salida = gris.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    var fila = new byte[Math.Abs(salida.Stride)];
                    for (int y = 0; y < alto; y++)
                    {
                        var offEntrada = y * Math.Abs(stride);
                        for (int x = 0; x < ancho; x++)
                        {
                            // sin invertir; el mismo valor en los tres canales (gris)
                            var v = px[offEntrada + x * 4 + byteCanal];
                            var fo = x * 3;
                            fila[fo] = v;
                            fila[fo + 1] = v;
                            fila[fo + 2] = v;
                        }
                        System.Runtime.InteropServices.Marshal.Copy(fila, 0, salida.Scan0 + y * salida.Stride, fila.Length);
                    }
                }
                finally { gris.UnlockBits(salida); }
                var tmp = ruta + ".tmp";
                try { gris.Save(tmp, jpegCodec, parametros); File.Move(tmp, ruta, true); }
                catch { try { File.Delete(tmp); } catch { } throw; }
                hechos++;
            }
            finally
            {
                gris?.Dispose();
            }
        }

        return hechos;
    }

    /// <summary>Ancho y alto del JPG, leídos sin validar los datos de imagen. El fichero se abre
    /// compartido y se cierra al momento.</summary>
    internal static (int W, int H) Dimensiones(string ruta)
    {
        using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var img = Image.FromStream(fs, false, false);
        return (img.Width, img.Height);
    }

    /// <summary>Como <see cref="Dimensiones"/>, pero devuelve (0, 0) si no se pudo leer.</summary>
    internal static (int W, int H) DimensionesOCero(string ruta)
    {
        try { return Dimensiones(ruta); }
        catch { return (0, 0); }
    }

    internal static string Resuelve(string dir, string uri)
    {
        var q = uri.IndexOfAny(new[] { '?', '#' });
        if (q >= 0) uri = uri[..q];
        var rel = Uri.UnescapeDataString(uri).Replace('/', Path.DirectorySeparatorChar);
        return Path.IsPathRooted(rel) ? Path.GetFullPath(rel) : Path.GetFullPath(Path.Combine(dir, rel));
    }

    internal static bool EstaDentro(string ruta, string raiz) =>
        ruta.StartsWith(raiz.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    public sealed record Resultado(int Hechos, int Existentes, int Fallidos, int Saltadas, long Ms, long Bytes);
}
