using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalleNo;

/// <summary>
/// Empaqueta un modelo glTF (un «.gltf» con sus buffers y sus imágenes sueltos al
/// lado) en un único GLB binario. Toda imagen que falte o no sea PNG ni JPEG se
/// sustituye por un PNG blanco de 1×1.
/// </summary>
public static class EmpaquetaGlb
{
    private const uint MagiaGlb = 0x46546C67; // "glTF"  (0x67 0x6C 0x54 0x46 en little-endian)
    private const uint TrozoJson = 0x4E4F534A; // "JSON"
    private const uint TrozoBin = 0x004E4942;  // "BIN\0"
    private const long MaxBytes = int.MaxValue;

    private static readonly uint[] TablaCrc = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>Un PNG blanco de 1×1, precalculado: sustituye a toda imagen que falte o no se pueda leer.</summary>
    private static readonly byte[] PngBlanco = CreaPngBlanco();

    private static long Alinea(long n) => n + 3 & ~3L;

    /// <summary>Funde el .gltf, sus buffers y sus imágenes en el .glb indicado; se escribe primero a un .tmp que se mueve al final.</summary>
    public static Resultado Empaquetar(string gltf, string glb, Action<string>? log = null, CancellationToken ct = default)
    {
        log ??= _ => { };
        if (!File.Exists(gltf)) throw new FileNotFoundException("No existe el .gltf", gltf);

        var dir = Path.GetDirectoryName(Path.GetFullPath(gltf))!;

        // El .gltf entero como arbol mutable: se reescriben buffers e imagenes y todo
        // lo demas (escenas, nodos, materiales, animaciones, extensiones) se lleva intacto.
        JsonObject raiz;
        try { raiz = JsonNode.Parse(File.ReadAllBytes(gltf)) as JsonObject ?? throw new InvalidDataException("El .gltf no es un objeto JSON"); }
        catch (JsonException e) { throw new InvalidDataException("El .gltf no es JSON válido: " + e.Message, e); }

        // El BIN del GLB es la CONCATENACION de los buffers. Cada buffer queda en un
        // pedazo: el del .gltf se copiara alineado a 4 y el de cada imagen tambien. La
        // alineacion obliga a ESCRIBIR el resultado siguiendo la lista de pedazos (no
        // antes), porque los bufferView que apuntan a ellos se rehacen contra los
        // desplazamientos finales.
        var pedazos = new List<Fuente>();
        var inicios = new List<long>();
        long cursor = 0;
        long Anade(Fuente f) { var en = cursor; pedazos.Add(f); inicios.Add(en); cursor = Alinea(en + f.Longitud); return en; }

        // === Buffers ==========================================================
        // Un buffer ausente es error; solo despues se mueven los bufferView.
        var desplBuffer = new List<long>(); // por cada buffer del gltf: a que desplazamiento del BIN ha ido a parar
        if (raiz["buffers"] is JsonArray buffers)
        {
            for (var i = 0; i < buffers.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (buffers[i] is not JsonObject bo) throw new InvalidDataException($"buffers[{i}] no es un objeto");
                var uri = bo["uri"]?.GetValue<string>();
                var bytes = bo["byteLength"] is { } bl ? bl.GetValue<long>() : -1L;
                if (string.IsNullOrEmpty(uri))
                    throw new InvalidDataException($"buffers[{i}] no tiene uri (un .gltf no puede tener el buffer en un trozo BIN)");
                Fuente f;
                if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    var datos = DecodificaData(uri);
                    f = new Fuente(null, datos, bytes >= 0 && bytes <= datos.Length ? bytes : datos.Length);
                }
                else
                {
                    var ruta = Resuelve(dir, uri);
                    if (!EstaDentro(ruta, dir)) throw new InvalidDataException($"buffers[{i}]: la ruta «{uri}» queda fuera de la carpeta del modelo");
                    if (!File.Exists(ruta)) throw new FileNotFoundException($"Falta el buffer {i} del .gltf: {uri}", ruta);
                    var len = new FileInfo(ruta).Length;
                    var aMeter = bytes >= 0 ? bytes : len;
                    if (len < aMeter)
                        throw new InvalidDataException($"El buffer {i} ({uri}) mide {len} bytes y el .gltf dice {aMeter}");
                    f = new Fuente(ruta, null, aMeter);
                }
                desplBuffer.Add(Anade(f));
            }
        }

        // bufferView: apunta a un buffer por indice y a un rango dentro de el; al
        // fundirlos en uno solo, el rango no cambia y el buffer pasa a ser el
        // unico (0), desplazado por donde haya quedado su buffer original.
        if (raiz["bufferViews"] is JsonArray bviews)
        {
            for (var i = 0; i < bviews.Count; i++)
            {
                if (bviews[i] is not JsonObject bv) continue;
                var bufer = (bv["buffer"] ?? throw new InvalidDataException($"bufferViews[{i}] no tiene buffer")).GetValue<int>();
                if (bufer < 0 || bufer >= desplBuffer.Count)
                    throw new InvalidDataException($"bufferViews[{i}] apunta al buffer {bufer}, que no existe");
                var extra = bv["byteOffset"]?.GetValue<long>() ?? 0L;
                bv["buffer"] = 0;
                bv["byteOffset"] = extra + desplBuffer[bufer];
            }
        }

        // EXT_meshopt_compression: sus referencias a buffer no se reescriben; solo se avisa.
        if (raiz["extensionsUsed"] is JsonArray extUsadas
            && extUsadas.Any(x => x?.GetValue<string>() == "EXT_meshopt_compression"))
        {
            log("Aviso: el modelo usa EXT_meshopt_compression; sus referencias a buffer no se reescriben");
        }

        // === Imágenes =========================================================
        var hechas = 0; var sust = 0;
        var nuevasVistas = new List<JsonObject>();
        var vistasPrevias = (raiz["bufferViews"] as JsonArray)?.Count ?? 0;
        // Las imágenes que ya apuntan a un bufferView se respetan tal cual.
        if (raiz["images"] is JsonArray imagenes)
        {
            for (var i = 0; i < imagenes.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (imagenes[i] is not JsonObject io) continue;
                var uri = io["uri"]?.GetValue<string>();
                if (string.IsNullOrEmpty(uri)) continue; // ya es un bufferView: se respeta tal cual
                Fuente? fuente = null; // null → se genera el PNG blanco
                var mime = "";
                try
                {
                    if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    {
                        var datos = DecodificaData(uri);
                        mime = Firma(datos);
                        if (mime.Length > 0) fuente = new Fuente(null, datos, datos.Length);
                        else log($"images[{i}]: el data: no es PNG ni JPEG; se pone un PNG blanco");
                    }
                    else
                    {
                        var ruta = Resuelve(dir, uri);
                        if (!EstaDentro(ruta, dir)) log($"images[{i}]: «{uri}» queda fuera de la carpeta del modelo; se pone un PNG blanco");
                        else if (!File.Exists(ruta)) log($"images[{i}]: falta {uri}; se pone un PNG blanco");
                        else
                        {
                            mime = FirmaFichero(ruta);
                            if (mime.Length == 0) log($"images[{i}]: {uri} no es PNG ni JPEG; se pone un PNG blanco");
                            else fuente = new Fuente(ruta, null, new FileInfo(ruta).Length);
                        }
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
                {
                    log($"images[{i}]: no se pudo leer ({e.Message}); se pone un PNG blanco");
                    fuente = null;
                }

                if (fuente is null || fuente.Longitud == 0) { fuente = new Fuente(null, PngBlanco, PngBlanco.Length); mime = "image/png"; sust++; }

                var de = Anade(fuente);
                nuevasVistas.Add(new JsonObject { ["buffer"] = 0, ["byteOffset"] = de, ["byteLength"] = fuente.Longitud });
                io.Remove("uri");
                io["bufferView"] = vistasPrevias + nuevasVistas.Count - 1;
                io["mimeType"] = mime;
                hechas++;
            }
        }

        if (nuevasVistas.Count > 0)
        {
            if (raiz["bufferViews"] is not JsonArray vistas)
            {
                vistas = new JsonArray();
                raiz["bufferViews"] = vistas;
            }
            foreach (var v in nuevasVistas) vistas.Add(v);
        }

        // === Cabecera y BIN ===================================================
        var binLen = pedazos.Count > 0 ? inicios[^1] + pedazos[^1].Longitud : 0;
        var binPadded = Alinea(binLen);

        if (binPadded > 0) raiz["buffers"] = new JsonArray(new JsonObject { ["byteLength"] = binLen });
        else raiz.Remove("buffers"); // un glb sin BIN no lleva ni trozo para el

        var json = Encoding.UTF8.GetBytes(raiz.ToJsonString());
        var jsonRelleno = Alinea(json.Length);
        var total = 12 + 8 + jsonRelleno + (binPadded > 0 ? 8 + binPadded : 0);
        if (total > MaxBytes) throw new InvalidDataException($"El .glb pasaría de 2 GB ({total} bytes)");

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(glb))!);
        var tmp = glb + ".tmp";
        try
        {
            using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
            {
                var cab = new byte[12 + 8];
                BinaryPrimitives.WriteUInt32LittleEndian(cab.AsSpan(0), MagiaGlb);
                BinaryPrimitives.WriteUInt32LittleEndian(cab.AsSpan(4), 2); // version 2, la de glTF 2.0
                BinaryPrimitives.WriteUInt32LittleEndian(cab.AsSpan(8), (uint)total);
                BinaryPrimitives.WriteUInt32LittleEndian(cab.AsSpan(12), (uint)jsonRelleno);
                BinaryPrimitives.WriteUInt32LittleEndian(cab.AsSpan(16), TrozoJson);
                o.Write(cab);
                o.Write(json);
                Relleno(o, jsonRelleno - json.Length, 0x20); // el JSON se rellena con espacios

                if (binPadded > 0)
                {
                    var capBin = new byte[8];
                    BinaryPrimitives.WriteUInt32LittleEndian(capBin.AsSpan(0), (uint)binPadded);
                    BinaryPrimitives.WriteUInt32LittleEndian(capBin.AsSpan(4), TrozoBin);
                    o.Write(capBin);

                    var buf = new byte[1024 * 1024];
                    long escrito = 0;
                    for (var i = 0; i < pedazos.Count; i++)
                    {
                        Relleno(o, inicios[i] - escrito, 0);
                        escrito = inicios[i];
                        Copia(pedazos[i], o, buf, ct);
                        escrito += pedazos[i].Longitud;
                    }
                    Relleno(o, binPadded - escrito, 0); // el ultimo pedazo se rellena hasta el cierre
                }
                if (o.Position != total) throw new IOException($"El .glb mide {o.Position} bytes y se esperaban {total}");
            }
            File.Move(tmp, glb, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }

        return new Resultado(glb, total, hechas, sust, desplBuffer.Count);
    }

    private static void Relleno(Stream o, long n, byte b)
    {
        if (n <= 0) return;
        Span<byte> z = stackalloc byte[4]; // n siempre es 0..3 gracias a la alineacion a 4
        z.Fill(b);
        o.Write(z[..(int)n]);
    }

    /// <summary>El .glb escrito, su tamaño en bytes y cuántas imágenes, sustituciones y buffers se han metido.</summary>
    public sealed record Resultado(string Glb, long Bytes, int Imagenes, int Sustituidas, int Buffers);

    /// <summary>Una porcion del BIN: un buffer del .gltf (de fichero, o ya en memoria si venia en un data:) o una imagen.</summary>
    private sealed record Fuente(string? Ruta, byte[]? Datos, long Longitud);

    // === Utilidades ==========================================================

    private static void Copia(Fuente f, Stream o, byte[] buf, CancellationToken ct)
    {
        if (f.Datos is not null) { o.Write(f.Datos, 0, (int)f.Longitud); return; }
        using var i = new FileStream(f.Ruta!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan);
        var quedan = f.Longitud;
        while (quedan > 0)
        {
            ct.ThrowIfCancellationRequested();
            var n = i.Read(buf, 0, (int)Math.Min(buf.Length, quedan));
            if (n <= 0) throw new IOException(Path.GetFileName(f.Ruta) + " se acortó mientras se leía");
            o.Write(buf, 0, n);
            quedan -= n;
        }
    }

    /// <summary>Resuelve una uri: ?query y #frag fuera, %XX decodificado, y la ruta absoluta o relativa a la carpeta dada.</summary>
    private static string Resuelve(string dir, string uri)
    {
        var i = uri.IndexOfAny(new[] { '?', '#' });
        if (i >= 0) uri = uri[..i];
        var r = Uri.UnescapeDataString(uri).Replace('/', Path.DirectorySeparatorChar);
        return Path.IsPathRooted(r) ? Path.GetFullPath(r) : Path.GetFullPath(Path.Combine(dir, r));
    }

    private static bool EstaDentro(string ruta, string raiz)
        => ruta.StartsWith(raiz.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>Los bytes de una uri data:, en base64 o con escapes %XX.</summary>
    private static byte[] DecodificaData(string uri)
    {
        var coma = uri.IndexOf(',');
        if (coma < 0) throw new FormatException("data: sin coma");
        var head = uri[..coma];
        var cuerpo = uri[(coma + 1)..];
        return head.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
            ? Convert.FromBase64String(cuerpo)
            : Encoding.Latin1.GetBytes(Uri.UnescapeDataString(cuerpo)); // glTF: los bytes del texto, tal cual
    }

    private static string Firma(ReadOnlySpan<byte> b)
    {
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
            && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A) return "image/png";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        return "";
    }

    /// <summary>La firma de una imagen leyendo solo sus primeros bytes.</summary>
    private static string FirmaFichero(string ruta)
    {
        using var i = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var b = new byte[8];
        return Firma(b.AsSpan(0, i.Read(b, 0, 8)));
    }

    /// <summary>Un PNG 1×1 opaco, escrito a mano: 13 bytes de IHDR + una línea con filtro 0 y un píxel blanco.</summary>
    private static byte[] CreaPngBlanco()
    {
        using var o = new MemoryStream();
        o.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var ihdr = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(0), 1); // ancho
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(4), 1); // alto
        ihdr[8] = 8; ihdr[9] = 2; // 8 bits por canal, tipo 2 = RGB
        Trozo(o, "IHDR", ihdr);
        using (var zl = new MemoryStream())
        {
            using (var z = new ZLibStream(zl, CompressionLevel.Optimal, leaveOpen: true))
                z.Write(new byte[] { 0, 0xFF, 0xFF, 0xFF }); // filtro 0 (ninguno) + un píxel blanco
            Trozo(o, "IDAT", zl.ToArray());
        }
        Trozo(o, "IEND", Array.Empty<byte>());
        return o.ToArray();
    }

    /// <summary>Escribe un trozo PNG: longitud, tipo, datos y CRC-32 de tipo y datos.</summary>
    private static void Trozo(Stream o, string tipo, byte[] datos)
    {
        var nom = Encoding.ASCII.GetBytes(tipo);
        Span<byte> cab = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(cab, (uint)datos.Length);
        o.Write(cab);
        o.Write(nom);
        o.Write(datos);
        var crc = 0xFFFFFFFFu;
        foreach (var b in nom) crc = TablaCrc[(int)(crc ^ b) & 0xFF] ^ crc >> 8;
        foreach (var b in datos) crc = TablaCrc[(int)(crc ^ b) & 0xFF] ^ crc >> 8;
        BinaryPrimitives.WriteUInt32BigEndian(cab, crc ^ 0xFFFFFFFFu);
        o.Write(cab);
    }
}
