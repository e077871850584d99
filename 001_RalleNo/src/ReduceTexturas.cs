using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RalleNo;

public static class ReduceTexturas
{
    // Límite por defecto de sketchup. Se puede cambiar en los ajustes, con una saltos
    // 1024/2048/4096 (Ajustes.SketchupTexturas); ese es el valor vigente.
    public const int LadoMaxSketchUp = 2048;
    public static readonly int[] LadosValidos = { 1024, 2048, 4096 };

    public static int LadoActual => Array.IndexOf(LadosValidos, Config.Actual.Ajustes.SketchupTexturas) >= 0
        ? Config.Actual.Ajustes.SketchupTexturas
        : LadoMaxSketchUp;
    private const int Calidad = 90;
    private const int Paralelo = 4;
    private const long PixelesGrandes = 12_000_000;
    public const string NombreMarcador = "_HECHO";
    private static readonly SemaphoreSlim Grandes = new(1, 1);

    /// <summary>La carpeta de las reducidas, «sk» dentro de la del modelo.</summary>
    public static string DirReducidas(string dirModelo) => Path.Combine(dirModelo, "sk");
    public static string Marcador(string dirModelo) => Path.Combine(DirReducidas(dirModelo), NombreMarcador);

    /// <summary>El lado con el que están hechas las reducidas de la carpeta
    /// (0 si no hay marcador o no se puede leer).</summary>
    public static int LadoDelMarcador(string dirModelo)
    {
        try
        {
            var m = Marcador(dirModelo);
            if (!File.Exists(m)) return 0;
            var coincide = Regex.Match(File.ReadAllText(m), @"lado=(\d+)");
            return coincide.Success && int.TryParse(coincide.Groups[1].Value, out var lado) ? lado : LadoMaxSketchUp;
        }
        catch { return 0; }
    }

    /// <summary>Si las reducidas de esa carpeta se hicieron con el lado actual.</summary>
    public static bool MarcadorVigente(string dirModelo) => LadoDelMarcador(dirModelo) == LadoActual;

    public sealed record Resultado(int Reducidas, int Existentes, int Fallidas, int Pequenas, int Saltadas,
        long Ms, double MpAntes, double MpDespues);

    /// <summary>Lado del resultado: el lado dentro de un rectángulo cuyo lado mayor
    /// mida «lado». Ajustar el lado mayor da el mismo factor para el ancho y el alto,
    /// así que no hay que partir el caso apaisado/alto.</summary>
    private static (int W, int H) Reducida(int w, int h, int lado)
    {
        var f = (double)lado / Math.Max(w, h);
        return ((int)Math.Max(1, Math.Round(w * f)), (int)Math.Max(1, Math.Round(h * f)));
    }

    /// <param name="gltf">El .gltf cuyas imágenes se reducen; la carpeta del modelo es
    /// la padre de la suya.</param>
    /// <param name="salida">Si se da, las copias y el marcador se escriben ahí en vez
    /// de en «sk» dentro de la carpeta del modelo.</param>
    /// <param name="lado">Lado con el que reducir: por defecto el de «LadoActual».</param>
    public static Resultado Reducir(string gltf, Action<string>? log = null, CancellationToken ct = default,
        string? salida = null, int? lado = null)
    {
        var ladoMax = lado ?? LadoActual;
        log ??= _ => { };
        var sw = Stopwatch.StartNew();
        var dirTex = Path.GetDirectoryName(Path.GetFullPath(gltf))!;
        var dirModelo = Path.GetDirectoryName(dirTex) ?? dirTex;
        var dirSalida = salida ?? Path.Combine(dirModelo, "sk");

        JsonObject raiz;
        try
        {
            raiz = JsonNode.Parse(File.ReadAllBytes(gltf)) as JsonObject ?? throw new InvalidDataException("no es un objeto JSON");
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException or IOException)
        {
            log($"sk: no se pudo leer el .gltf ({ex.Message})");
            return new Resultado(0, 0, 0, 0, 0, sw.ElapsedMilliseconds, 0, 0);
        }

        // Las rutas de las imágenes son relativas al .gltf; las que no se entienden, quedan
        // fuera de la carpeta del modelo o no existen se saltan.
        var saltadas = 0;
        var unicas = new List<string>();
        var nombrados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (raiz["images"] is JsonArray imagenes)
            for (var i = 0; i < imagenes.Count; i++)
            {
                var uri = (imagenes[i] as JsonObject)?["uri"]?.GetValue<string>();
                if (string.IsNullOrEmpty(uri) || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) continue;
                string ruta;
                try { ruta = SeparaPbr.Resuelve(dirTex, uri); }
                catch (Exception ex) { saltadas++; log($"sk: imagen {i}: uri no válida ({ex.Message}); se salta"); continue; }
                if (!SeparaPbr.EstaDentro(ruta, dirModelo)) { saltadas++; log($"sk: imagen {i}: «{uri}» queda fuera de la carpeta del modelo; se salta"); continue; }
                if (!File.Exists(ruta)) { saltadas++; log($"sk: imagen {i}: falta {uri}; se salta"); continue; }
                // Dos uris distintas que caen en el mismo nombre de salida se pisarían en
                // paralelo sin aviso: se queda una y se avisa.
                var nombre = Path.GetFileName(ruta);
                if (nombrados.TryGetValue(nombre, out var previa))
                {
                    if (!string.Equals(previa, ruta, StringComparison.OrdinalIgnoreCase)) { saltadas++; log($"sk: imagen {i}: «{nombre}» ya viene de otra carpeta; se salta"); }
                    continue;
                }
                nombrados[nombre] = ruta;
                unicas.Add(ruta);
            }

        var reducidas = 0; var existentes = 0; var fallidas = 0; var pequenas = 0;
        long pxAntes = 0, pxDespues = 0;
        if (unicas.Count > 0)
            Parallel.ForEach(unicas, new ParallelOptions { MaxDegreeOfParallelism = Paralelo, CancellationToken = ct }, ruta =>
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var (w, h) = SeparaPbr.Dimensiones(ruta);
                    var destino = Path.Combine(dirSalida, Path.GetFileName(ruta));
                    if (Math.Max(w, h) <= ladoMax)
                    {
                        // No hace falta reducirla; si queda una copia de antes, hecha con
                        // otro lado, se borra para que no ocupe sitio.
                        if (File.Exists(destino))
                        {
                            File.Delete(destino);
                            log($"sk: {Path.GetFileName(ruta)} ya no necesita copia (lado {ladoMax}); se borra la anterior");
                        }
                        Interlocked.Increment(ref pequenas);
                        return;
                    }
                    var (nw, nh) = Reducida(w, h, ladoMax);
                    // Si ya hay una reducida posterior a la original se da por buena,
                    // salvo que su tamaño no sea el que da el lado actual: entonces se rehace.
                    if (File.Exists(destino) && File.GetLastWriteTimeUtc(destino) > File.GetLastWriteTimeUtc(ruta)
                        && SeparaPbr.DimensionesOCero(destino) is var (ew, eh) && ew == nw && eh == nh)
                    { Interlocked.Increment(ref existentes); return; }
                    Directory.CreateDirectory(dirSalida);
                    var (hechaW, hechaH) = Procesa(ruta, destino, w, h, ladoMax, ct);
                    Interlocked.Increment(ref reducidas);
                    Interlocked.Add(ref pxAntes, (long)w * h);
                    Interlocked.Add(ref pxDespues, (long)hechaW * hechaH);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Si una no sale se cuenta y no se escribe el marcador, para que se
                    // rehaga en la siguiente pasada.
                    Interlocked.Increment(ref fallidas);
                    log($"sk: {Path.GetFileName(ruta)} no se pudo reducir: {ex.Message.ReplaceLineEndings(" ")}");
                }
            });

        if (fallidas == 0)
            try
            {
                Directory.CreateDirectory(dirSalida);
                var marcador = Path.Combine(dirSalida, NombreMarcador);
                File.WriteAllText(marcador + ".tmp", $"lado={ladoMax} {DateTime.Now:s}");
                File.Move(marcador + ".tmp", marcador, true);
            }
            catch (Exception ex) { log($"sk: no se pudo escribir el marcador ({ex.Message})"); }

        return new Resultado(reducidas, existentes, fallidas, pequenas, saltadas, sw.ElapsedMilliseconds,
            pxAntes / 1e6, pxDespues / 1e6);
    }

    /// <summary>Escribe la copia reducida de un original en el destino (con un «.tmp» y
    /// un «Move» que reemplaza); devuelve el tamaño final. Las de muchos píxeles se hacen
    /// de una en una, porque «Bitmap» descomprime entera la imagen.</summary>
    private static (int W, int H) Procesa(string ruta, string destino, int w, int h, int ladoMax, CancellationToken ct)
    {
        var grande = (long)w * h >= PixelesGrandes;
        if (grande) Grandes.Wait(ct);
        try
        {
            using var entrada = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var cab = new byte[4];
            var leidos = entrada.Read(cab, 0, 4);
            entrada.Position = 0;
            var png = leidos == 4 && cab[0] == 0x89 && cab[1] == 0x50 && cab[2] == 0x4E && cab[3] == 0x47;
            var jpeg = leidos >= 3 && cab[0] == 0xFF && cab[1] == 0xD8 && cab[2] == 0xFF;
            if (!png && !jpeg) throw new InvalidDataException("no es PNG ni JPEG");
            var (nw, nh) = Reducida(w, h, ladoMax);
            using (var origenCompleto = new Bitmap(entrada))
            {
                using var bitmap = Escala(origenCompleto, nw, nh,
                    png ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
                ct.ThrowIfCancellationRequested();
                var tmp = destino + ".tmp";
                try
                {
                    if (png) bitmap.Save(tmp, ImageFormat.Png);
                    else
                    {
                        var jpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                        using var parametros = new EncoderParameters(1);
                        parametros.Param[0] = new EncoderParameter(Encoder.Quality, (long)Calidad);
                        bitmap.Save(tmp, jpegCodec, parametros);
                    }
                    File.Move(tmp, destino, true);
                }
                catch
                {
                    try { File.Delete(tmp); } catch { }
                    throw;
                }
                return (nw, nh);
            }
        }
        finally { if (grande) Grandes.Release(); }
    }

    /// <summary>Dibuja el origen en un bitmap nuevo del tamaño y formato dados, con
    /// interpolación bicúbica de alta calidad.</summary>
    internal static Bitmap Escala(Bitmap origen, int nw, int nh, PixelFormat formato)
    {
        var bitmap = new Bitmap(nw, nh, formato);
        try
        {
            using var g = Graphics.FromImage(bitmap);
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            using var attr = new ImageAttributes();
            attr.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
            g.DrawImage(origen, new Rectangle(0, 0, nw, nh), 0, 0, origen.Width, origen.Height, GraphicsUnit.Pixel, attr);
            return bitmap;
        }
        catch { bitmap.Dispose(); throw; }
    }
}
