using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RalleNo;

/// <summary>
/// Aligera las mallas de un glTF descargado con meshoptimizer («meshopt.dll»; fuera de Windows el dllmap del
/// .config la lleva a libmeshoptimizer). Escribe «lite.gltf» y «lite.bin» en la subcarpeta del perfil, junto a la
/// carpeta del glTF: los mismos vértices, materiales y texturas (con rutas «../»), con índices nuevos por primitiva.
/// El marcador <c>_HECHO</c> de esa subcarpeta guarda los parámetros con los que se hizo y lo que salió.
/// </summary>
public static class AligeraMalla
{
    /// <param name="Proporcion">Fracción de los triángulos que se conserva (1 = todos, salvo lo que pida el tope).</param>
    /// <param name="SoloSobreTope">Si es true, una malla que no pasa del tope se deja como está.</param>
    public sealed record Perfil(string Nombre, int Tope, double Proporcion, bool SoloSobreTope)
    {
        public string Subcarpeta => "ligera_" + Nombre;
        // Los parámetros tal como quedan en el marcador.
        internal string Parametros => FormattableString.Invariant(
            $"perfil={Nombre} tope={Tope} proporcion={Proporcion} solo_sobre_tope={(SoloSobreTope ? 1 : 0)}");
    }

    public sealed record Resultado(bool Aligerado, string Motivo, long Originales, long Finales, double PrecisionUsada, bool TopeAplicado, long Ms);

    /// <summary>El perfil por defecto: la geometría ligera de SketchUp.</summary>
    public static readonly Perfil SketchUp = new("sketchup", 300_000, 0.5, false);
    public const string NombreMarcador = "_HECHO";
    public const string NombreLigero = "lite.gltf";

    // Error que se admite (fracción del tamaño del modelo): el primero por la proporción; si manda el tope, se
    // sube hasta llegar a él.
    private static readonly float[] Errores = { 0.01f, 0.02f, 0.05f, 0.1f, 0.25f, 1f };

    [DllImport("meshopt.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UIntPtr meshopt_simplify(uint[] destination, uint[] indices, UIntPtr indexCount,
        float[] vertexPositions, UIntPtr vertexCount, UIntPtr vertexPositionsStride, UIntPtr targetIndexCount,
        float targetError, uint options, out float resultError);

    private static UIntPtr N(long n) => (UIntPtr)(ulong)n;

    private static readonly Lazy<bool> Carga = new(() =>
    {
        try
        {
            meshopt_simplify(new uint[3], new uint[] { 0, 1, 2 }, N(3), new float[9], N(3), N(12), N(3), 0.01f, 0, out _);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            Registro.Log("meshopt.dll no disponible: " + ex.Message);
            return false;
        }
    });

    public static bool Disponible => Carga.Value;
    public static bool Activo => Config.Actual.Ajustes.SketchupLigero && Disponible;

    /// <summary>Al arrancar y al cambiar el ajuste «sketchup_ligero»: carga la biblioteca y deja dicho en el
    /// registro si la geometría ligera de SketchUp se hace.</summary>
    public static void SincronizaAjuste() =>
        Registro.Log("Geometría ligera para SketchUp: " + (!Config.Actual.Ajustes.SketchupLigero ? "desactivada"
            : Disponible ? "activa" : "pedida, pero meshopt.dll no está disponible"));

    /// <summary>Si la geometría ligera de SketchUp de esa carpeta se hizo con los parámetros actuales.</summary>
    public static bool MarcadorVigente(string dirModelo) =>
        LeeMarcador(Path.Combine(dirModelo, SketchUp.Subcarpeta, NombreMarcador)) is { } h && h.Parametros == SketchUp.Parametros;

    private sealed record Hecho(string Parametros, bool Aligerado, long Originales, long Finales, double Precision, bool TopeAplicado);

    private static Hecho? LeeMarcador(string ruta)
    {
        try
        {
            if (!File.Exists(ruta)) return null;
            var lineas = File.ReadAllLines(ruta);
            var m = Regex.Match(lineas.Length > 1 ? lineas[1] : "",
                @"aligerado=(\d) originales=(\d+) finales=(\d+) precision=([\d.]+) tope_aplicado=(\d)");
            if (!m.Success) return null;
            var g = m.Groups;
            return new Hecho(lineas[0], g[1].Value == "1", long.Parse(g[2].Value), long.Parse(g[3].Value),
                double.Parse(g[4].Value, System.Globalization.CultureInfo.InvariantCulture), g[5].Value == "1");
        }
        catch { return null; }
    }

    /// <param name="gltf">El .gltf del modelo; la carpeta del modelo es la padre de la suya.</param>
    /// <param name="perfil">Por defecto <see cref="SketchUp"/>.</param>
    /// <param name="progreso">Avance de 0 a 100, una vez por primitiva; 100 también si no hay nada que hacer.</param>
    public static Resultado Aligerar(string gltf, Action<string>? log = null, CancellationToken ct = default,
        Perfil? perfil = null, Action<int>? progreso = null)
    {
        perfil ??= SketchUp;
        log ??= _ => { };
        var sw = Stopwatch.StartNew();
        ct.ThrowIfCancellationRequested();
        var dirGltf = Path.GetDirectoryName(Path.GetFullPath(gltf))!;
        var dirModelo = Path.GetDirectoryName(dirGltf) ?? dirGltf;
        var dirSalida = Path.Combine(dirModelo, perfil.Subcarpeta);
        var marcador = Path.Combine(dirSalida, NombreMarcador);
        var lite = Path.Combine(dirSalida, NombreLigero);

        // Hecho después del glTF y con los mismos parámetros: se da por bueno.
        if (LeeMarcador(marcador) is { } previo && previo.Parametros == perfil.Parametros
            && File.GetLastWriteTimeUtc(marcador) >= File.GetLastWriteTimeUtc(gltf) && (!previo.Aligerado || File.Exists(lite)))
        {
            progreso?.Invoke(100);
            return new Resultado(previo.Aligerado, "ya estaba hecho", previo.Originales, previo.Finales, previo.Precision,
                previo.TopeAplicado, sw.ElapsedMilliseconds);
        }

        var raiz = JsonNode.Parse(File.ReadAllBytes(gltf)) as JsonObject ?? throw new InvalidDataException("el .gltf no es un objeto JSON");
        var buffers = raiz["buffers"] as JsonArray ?? new JsonArray();
        var vistas = raiz["bufferViews"] as JsonArray ?? new JsonArray();
        var accesores = raiz["accessors"] as JsonArray ?? new JsonArray();
        var datos = new byte[]?[buffers.Count];

        // Un accesor sin dispersos: sus bytes, dónde empieza, el paso entre elementos, cuántos y el tipo de componente.
        (byte[] B, int Inicio, int Paso, int Cuenta, int Tipo)? Accesor(int i, int componentes)
        {
            if (accesores[i] is not JsonObject a || a["bufferView"] is null || a["sparse"] is not null) return null;
            var v = (JsonObject)vistas[(int)a["bufferView"]!]!;
            int tipo = (int)a["componentType"]!, b = (int)v["buffer"]!;
            datos[b] ??= LeeBuffer(dirGltf, (string?)buffers[b]?["uri"]);
            return (datos[b]!, ((int?)v["byteOffset"] ?? 0) + ((int?)a["byteOffset"] ?? 0),
                (int?)v["byteStride"] ?? componentes * (tipo is 5121 ? 1 : tipo is 5123 ? 2 : 4), (int)a["count"]!, tipo);
        }

        // Las primitivas de triángulos con posiciones en float; las demás se dejan como están.
        var prims = new List<(JsonObject P, uint[] Indices, float[] Pos)>();
        long originales = 0;
        foreach (var p in (raiz["meshes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                     .SelectMany(m => (m["primitives"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()))
        {
            if ((int?)p["mode"] is { } modo && modo != 4) continue;
            if ((int?)(p["attributes"] as JsonObject)?["POSITION"] is not { } iPos || Accesor(iPos, 3) is not { } ap) continue;
            uint[]? indices;
            if ((int?)p["indices"] is { } iInd)
            {
                var ai = Accesor(iInd, 1);
                indices = ai is not { } x ? null : Enumerable.Range(0, x.Cuenta).Select(k => x.Inicio + k * x.Paso)
                    .Select(o => x.Tipo == 5121 ? x.B[o] : x.Tipo == 5123 ? BitConverter.ToUInt16(x.B, o) : BitConverter.ToUInt32(x.B, o)).ToArray();
                originales += ((int?)accesores[iInd]?["count"] ?? 0) / 3;
            }
            else
            {
                indices = Enumerable.Range(0, ap.Cuenta).Select(k => (uint)k).ToArray();
                originales += ap.Cuenta / 3;
            }
            if (indices is null || ap.Tipo != 5126 || p["targets"] is not null) continue;
            var pos = new float[ap.Cuenta * 3];
            for (var k = 0; k < ap.Cuenta; k++)
                for (var c = 0; c < 3; c++) pos[k * 3 + c] = BitConverter.ToSingle(ap.B, ap.Inicio + k * ap.Paso + c * 4);
            prims.Add((p, indices, pos));
        }

        // Nada que hacer: se deja como está, y el marcador lo recuerda.
        var motivo = perfil.SoloSobreTope && originales <= perfil.Tope ? "no pasa del tope" : prims.Count == 0 ? "sin mallas que aligerar" : null;
        if (motivo is not null)
        {
            EscribeMarcador(marcador, perfil, new Hecho("", false, originales, originales, 0, false), log);
            progreso?.Invoke(100);
            return new Resultado(false, motivo, originales, originales, 0, false, sw.ElapsedMilliseconds);
        }

        var porProporcion = (long)Math.Ceiling(originales * perfil.Proporcion);
        var topeAplicado = porProporcion > perfil.Tope;
        var objetivo = Math.Min(porProporcion, perfil.Tope);
        long finales = originales - prims.Sum(x => (long)x.Indices.Length / 3);
        float precision = 0;
        var bin = new MemoryStream();
        for (var i = 0; i < prims.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (p, ind, pos) = prims[i];
            var meta = Math.Max(1, ind.Length / 3 * objetivo / Math.Max(1, originales)) * 3;
            var dest = new uint[ind.Length];
            long n = ind.Length;
            foreach (var error in Errores)
            {
                n = (long)meshopt_simplify(dest, ind, N(ind.Length), pos, N(pos.Length / 3), N(12), N(meta), error, 0, out _);
                precision = Math.Max(precision, error);
                if (!topeAplicado || n <= meta) break;
            }
            if (n == 0) { dest = ind; n = ind.Length; }
            finales += n / 3;
            // Los índices nuevos van al final de lite.bin, con su vista y su accesor.
            vistas.Add(new JsonObject { ["buffer"] = buffers.Count, ["byteOffset"] = bin.Length, ["byteLength"] = n * 4, ["target"] = 34963 });
            accesores.Add(new JsonObject { ["bufferView"] = vistas.Count - 1, ["componentType"] = 5125, ["count"] = n, ["type"] = "SCALAR" });
            p["indices"] = accesores.Count - 1;
            for (var k = 0; k < n; k++) bin.Write(BitConverter.GetBytes(dest[k]), 0, 4);
            progreso?.Invoke((i + 1) * 100 / prims.Count);
        }
        ct.ThrowIfCancellationRequested();

        // Los ficheros del original se leen desde la subcarpeta: «../<carpeta del glTF>/…».
        var subir = "../" + Uri.EscapeDataString(Path.GetFileName(dirGltf)) + "/";
        foreach (var o in buffers.Concat(raiz["images"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            if ((string?)o["uri"] is { Length: > 0 } uri && !uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                && !Uri.TryCreate(uri, UriKind.Absolute, out _) && !uri.StartsWith("/"))
                o["uri"] = subir + uri;
        buffers.Add(new JsonObject { ["uri"] = "lite.bin", ["byteLength"] = bin.Length });
        if (vistas.Parent is null) raiz["bufferViews"] = vistas;
        if (accesores.Parent is null) raiz["accessors"] = accesores;

        Directory.CreateDirectory(dirSalida);
        EscribeAtomico(Path.Combine(dirSalida, "lite.bin"), bin.ToArray());
        EscribeAtomico(lite, System.Text.Encoding.UTF8.GetBytes(raiz.ToJsonString()));
        EscribeMarcador(marcador, perfil, new Hecho("", true, originales, finales, precision, topeAplicado), log);
        return new Resultado(true, "", originales, finales, precision, topeAplicado, sw.ElapsedMilliseconds);
    }

    private static byte[] LeeBuffer(string dir, string? uri) =>
        uri is null ? throw new InvalidDataException("buffer sin uri")
        : uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? Convert.FromBase64String(uri[(uri.IndexOf(',') + 1)..])
        : File.ReadAllBytes(SeparaPbr.Resuelve(dir, uri));

    private static void EscribeAtomico(string ruta, byte[] contenido)
    {
        File.WriteAllBytes(ruta + ".tmp", contenido);
        File.Move(ruta + ".tmp", ruta, true);
    }

    private static void EscribeMarcador(string ruta, Perfil perfil, Hecho h, Action<string> log)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            EscribeAtomico(ruta, System.Text.Encoding.UTF8.GetBytes(perfil.Parametros + "\n" + FormattableString.Invariant(
                $"aligerado={(h.Aligerado ? 1 : 0)} originales={h.Originales} finales={h.Finales} precision={h.Precision} tope_aplicado={(h.TopeAplicado ? 1 : 0)} {DateTime.Now:s}\n")));
        }
        catch (Exception ex) { log("ligera: no se pudo escribir el marcador (" + ex.Message + ")"); }
    }
}
