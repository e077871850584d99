namespace RalleNo;

using System.Data;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

public sealed record Resuelto(
    string Codigo,
    string Ric,
    string Titulo,
    string IdModelo,
    string Archivo,
    string Motor)
{
    public long IdAsset { get; init; }
    public int? AnioMax { get; init; }
}

public sealed class ErrorResolver : Exception
{
    public int Estado { get; }
    public ErrorResolver(int estado, string mensaje) : base(mensaje) { Estado = estado; }
}

/// <summary>
/// Resuelve el .max a servir contra indice.db (ver FORMATO.md).
/// Resolución local pura, sin red.
/// </summary>
public static class Resolver
{
    // Descarga a medias: <ruta>.kit.parte; su prueba (md5 y tamaño esperados): <ruta>.md5.parte.
    // Acaban en .parte, que ninguna ruta del servidor puede llevar (RutaSegura).
    public const string SufPrueba = ".md5.parte";
    public const string SufKit = ".kit";
    public const string SufParte = ".parte";

    public static string MarcaPrueba(string md5, long bytes) => md5 + ":" + bytes.ToString(CultureInfo.InvariantCulture);

    private const int MaxTitulo = 28;
    private const int PresupuestoRuta = 120;

    private static readonly Regex CodigoValido = new(@"^[A-Za-z0-9_-]+$");

    // Codigo → nombre real de la carpeta. Cacheado: el directorio se recorre
    // como mucho una vez por codigo — la página llama a esto por cada imagen,
    // y un plugin ligero no rastrea el árbol a millones de archivos en cada una.
    // La memoria se descarta al cambiar la carpeta de modelos.
    private static readonly Dictionary<string, string> _carpetas =
        new(StringComparer.OrdinalIgnoreCase);
    private static string _raizCarpetas = "";

    public static string RutaIndice()
    {
        var env = Environment.GetEnvironmentVariable("VELBEREX_BETA_INDICE");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        return Config.Ruta("indice.db");
    }

    // ---- Nombre de carpeta por modelo --------------------------------------
    // Modelos/<NOMBRE>_<CODIGO>/. El final "_<CODIGO>" es su
    // identidad — la resolución es una búsqueda por código al final del nombre,
    // nunca por el nombre entero (de otro modo, cambiar el título al indexar
    // daría un modelo distinto y el de antes se quedaría colgado).
    private static readonly Regex CodigoFinal = new(@"(?:^|_)([A-Z0-9]{7})$", RegexOptions.Compiled);

    /// <summary>
    /// Si la carpeta sigue el patrón "&lt;NOMBRE&gt;_&lt;CODIGO&gt;", su código.
    /// </summary>
    public static string CodigoDeCarpeta(string nombre)
    {
        if (string.IsNullOrEmpty(nombre)) return null;
        var m = CodigoFinal.Match(nombre);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Título del modelo limpio para usar como parte de un nombre de archivo o
    /// de carpeta: sólo [A-Za-z0-9-], espacios y puntuación colapsados a "_".
    /// Corta en el último "_" antes del tope para no dejar palabras a medias.
    /// </summary>
    private static string TituloParaCarpeta(string titulo, int max)
    {
        if (string.IsNullOrWhiteSpace(titulo) || max < 6) return "";
        var sb = new System.Text.StringBuilder();
        foreach (char ch in titulo.Trim())
        {
            if (ch < 128 && (char.IsLetterOrDigit(ch) || ch == '-'))
            {
                sb.Append(ch);
            }
            else if (sb.Length > 0 && sb[^1] != '_')
            {
                sb.Append('_');
            }
        }
        var t = sb.ToString().Trim('_', '-');
        if (t.Length > max)
        {
            t = t[..max];
            int corte = t.LastIndexOf('_');
            if (corte >= max / 2) t = t[..corte];
            t = t.Trim('_', '-');
        }
        return t.Length >= 3 ? t : "";
    }

    /// <summary>
    /// "&lt;TITULO&gt;_&lt;CODIGO&gt;" con el título recortado para que la ruta completa
    /// (Modelos + carpeta + archivo de imagen) quepa en 260 caracteres: con el
    /// título íntegro, la ruta de la imagen se cuela del límite y CreateFile
    /// devuelve error 206 a 3ds Max (FORMATO.md §4).
    /// </summary>
    private static string NombreCarpeta(string codigo, string titulo, string raizModelos)
    {
        int presupuesto = PresupuestoRuta - raizModelos.Length - 1 - codigo.Length - 1;
        int max = Math.Min(MaxTitulo, presupuesto);
        string t = TituloParaCarpeta(titulo, max);
        if (t.Length == 0 || t.Equals(codigo, StringComparison.OrdinalIgnoreCase))
            return codigo;   // el título no aporta nada → se queda el código a secas
        return t + "_" + codigo;
    }

    /// <summary>
    /// Registra la carpeta real de un modelo (la escribe el indexador al crear la
    /// carpeta). Sin esto, el nombre se deriva del título y un modelo renombrado
    /// después de indexar no se encontraría.
    /// </summary>
    public static void RegistrarCarpeta(string codigo, string nombre)
    {
        lock (_carpetas)
        {
            if (!string.Equals(_raizCarpetas, Config.DirModelos, StringComparison.OrdinalIgnoreCase))
            {
                _carpetas.Clear();
                _raizCarpetas = Config.DirModelos;
            }
            _carpetas[codigo] = nombre;
        }
    }

    public static string DirModelo(string codigo, string titulo = null)
    {
        string raiz = Config.DirModelos;
        lock (_carpetas)
        {
            if (!string.Equals(_raizCarpetas, raiz, StringComparison.OrdinalIgnoreCase))
            {
                _carpetas.Clear();
                _raizCarpetas = raiz;
            }

            if (_carpetas.TryGetValue(codigo, out var cached))
                return Path.Combine(raiz, cached);

            string nombre = null;
            bool leida = false;
            try
            {
                // Carpeta actual, y si no, cualquiera acabada en "_<CODIGO>"
                // (otra generación del título).
                if (Directory.Exists(Path.Combine(raiz, codigo)))
                    nombre = codigo;
                else if (Directory.Exists(raiz))
                    nombre = Directory.EnumerateDirectories(raiz, "*_" + codigo)
                        .Select(Path.GetFileName)
                        .FirstOrDefault(n => CodigoDeCarpeta(n) == codigo);
                leida = true;
            }
            catch { /* raíz inaccesible: sin caché, el llamador verá el fallo */ }

            // Sin carpeta y sin título: devolvemos la ruta derivada sin cachear.
            if (nombre == null)
            {
                if (titulo == null) return Path.Combine(raiz, codigo);
                nombre = NombreCarpeta(codigo, titulo, raiz);   // carpeta nueva: nombre legible
            }
            if (leida) _carpetas[codigo] = nombre;
            return Path.Combine(raiz, nombre);
        }
    }

    public static string RutaMax(Resuelto r)
        => Path.Combine(DirModelo(r.Codigo, r.Titulo), r.Archivo.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// "Car_wreck_2.max" / "Car_wreck_2---3ds_max_corona.max" → "car_wreck_2",
    /// "car_wreck_2#3ds_max_corona" (la convención de ambas fuentes: minúsculas
    /// y "---"→"#").
    /// </summary>
    private static string Clave(string segmento)
        => Path.GetFileNameWithoutExtension(segmento).Replace("---", "#").ToLowerInvariant().Trim();

    /// <summary>
    /// Último segmento de una ruta de carpetas, tolerando "/" final y ambos
    /// separadores ("Modelos/la_taverna_XXX" e IDs autonumerados tipo "2149",
    /// FORMATO.md §3.3).
    /// </summary>
    private static string UltimoSegmento(string path)
        => path.Replace('\\', '/').TrimEnd('/').Split('/').Last();

    public static Resuelto Buscar(string name, string path, string url, string renderer)
    {
        string indice = RutaIndice();
        if (!File.Exists(indice))
            throw new ErrorResolver(503, "Falta el índice de modelos (indice.db). Genéralo con tools/construye_indice.py.");

        // El path de carpetas es la fuente preferida. Si path no trae el
        // nombre, probamos la URL decodificada.
        string ruta = UltimoSegmento(path ?? "");              // "Modelos/La_taverna_2149" / "2149"
        if (ruta.Length == 0 && !string.IsNullOrWhiteSpace(url))
        {
            string rutaUrl = Uri.TryCreate(url, UriKind.Absolute, out var uObj)
                ? uObj.AbsolutePath : url.Split('?')[0];
            ruta = Uri.UnescapeDataString(UltimoSegmento(rutaUrl));
        }

        using var cx = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = indice, Mode = SqliteOpenMode.ReadOnly, Pooling = false
        }.ToString());
        try { cx.Open(); }
        catch (Exception e) { throw new ErrorResolver(503, "No se pudo abrir indice.db: " + e.Message); }

        try
        {
            string ric = null, motorFuente = null;

            // Candidatos: primero el path, luego el nombre con cada motor.
            var candidatos = new List<string>();
            if (ruta.Length > 0) candidatos.Add(Clave(ruta));
            string qlow = (name ?? "").Replace("---", "#").ToLowerInvariant().Trim();
            if (qlow.Length > 0)
            {
                candidatos.Add(qlow + " corona");
                candidatos.Add(qlow + " vray");
            }

            foreach (var cand in candidatos)
            {
                using var cmd = cx.CreateCommand();
                cmd.CommandText = "SELECT ric, motor FROM nombres WHERE clave = $c";
                cmd.Parameters.AddWithValue("$c", cand);
                using var rd = cmd.ExecuteReader();
                if (rd.Read()) { ric = rd.GetString(0); motorFuente = rd.IsDBNull(1) ? "" : rd.GetString(1); break; }
            }

            if (ric == null)
                throw new ErrorResolver(404, "No se reconoce el modelo.");

            // Motor: preferencia del add-on; si no hay, el del render frame o el de la fuente.
            string deseado = Config.Actual.MotorPreferido.ToLowerInvariant();
            if (deseado != "corona" && deseado != "vray")
            {
                var rl = (renderer ?? "").ToLowerInvariant();
                deseado = rl.Contains("corona") ? "corona"
                        : (rl.Contains("v_ray") || rl.Contains("vray") || rl.Contains("v-ray")) ? "vray"
                        : Normaliza(motorFuente ?? "");
            }

            return Construir(cx, ric, deseado);
        }
        catch (SqliteException e)
        {
            throw new ErrorResolver(503, "Error leyendo indice.db: " + e.Message);
        }
    }

    /// <summary>
    /// Resuelve por código de subida a partir del RIC del modelo activo, sin el
    /// path autonumerado que falta en el recargador ?reload=.
    /// En el cliente sale del catálogo; en el servidor, de indice.db.
    /// </summary>
    public static Resuelto PorRic(string ric, string motor, string titulo = null)
    {
        if (Modo.Cliente)
        {
            try
            {
                // Solo el origen del RIC pedido, sea cual sea el tamaño del catálogo.
                var fila = Catalogo.Con(cx =>
                {
                    using var cmd = cx.CreateCommand();
                    cmd.CommandText = "SELECT codigo, max_json FROM fuente WHERE ric=$r LIMIT 1";
                    cmd.Parameters.AddWithValue("$r", ric);
                    using var rd = cmd.ExecuteReader();
                    return rd.Read() ? (rd.GetString(0), rd.GetString(1)) : ((string, string)?)null;
                });
                if (fila is not ({ } codigo, { } maxJson))
                    throw new ErrorResolver(404, "El modelo no tiene origen en el catálogo.");
                return Elegir(codigo, string.IsNullOrWhiteSpace(titulo) ? codigo : titulo, "",
                              maxJson, ric, Normaliza(motor));
            }
            catch (SqliteException e)
            {
                throw new ErrorResolver(503, "Error leyendo el catálogo: " + e.Message);
            }
            catch (JsonException)
            {
                throw new ErrorResolver(404, "El modelo no tiene ningún .max.");
            }
        }

        string ruta = RutaIndice();
        if (!File.Exists(ruta))
            throw new ErrorResolver(503, "Falta el índice de modelos (indice.db). Genéralo con tools/construye_indice.py.");

        using var cx = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = ruta, Mode = SqliteOpenMode.ReadOnly, Pooling = false
        }.ToString());
        try
        {
            cx.Open();
            return Construir(cx, ric, Normaliza(motor));
        }
        catch (SqliteException e)
        {
            throw new ErrorResolver(503, "Error leyendo indice.db: " + e.Message);
        }
    }

    private static Resuelto Construir(SqliteConnection cx, string ric, string deseado)
    {
        string codigo, titulo, id, maxJson;
        using (var cmd = cx.CreateCommand())
        {
            cmd.CommandText = "SELECT codigo, titulo, id_modelo, max_json FROM modelos WHERE ric = $r LIMIT 1";
            cmd.Parameters.AddWithValue("$r", ric);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) throw new ErrorResolver(404, "El modelo no está en el índice.");
            codigo = rd.GetString(0);
            titulo = rd.IsDBNull(1) ? codigo : rd.GetString(1);
            id = rd.GetString(2);
            maxJson = rd.GetString(3);
        }

        return Elegir(codigo, titulo, id, maxJson, ric, deseado);
    }

    /// <summary>
    /// Del JSON de .max disponibles de un modelo elige el del motor pedido
    /// (file → ruta, engine → motor); si no hay ninguno de ese motor, el primero.
    /// </summary>
    private static Resuelto Elegir(string codigo, string titulo, string id,
                                   string maxJson, string ric, string deseado)
    {
        // El código va al sistema de archivos: sólo [A-Za-z0-9_-]
        // (FORMATO.md §4) y lo más pronto posible (también en el modo cliente,
        // donde no hay resolución de carpeta) — un código envenenado no avanza.
        if (!CodigoValido.IsMatch(codigo))
            throw new ErrorResolver(404, "Código de modelo no válido.");

        // Se recorre con el DOM, no con JsonSerializer tipado: max_json puede
        // traer claves que no conozca esta versión y el DOM no ata el cliente a
        // un catálogo con forma fija.
        var lista = new List<(string file, string engine, int? anio)>();
        using (var doc = JsonDocument.Parse(maxJson))
        {
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                string file = el.TryGetProperty("file", out var pf) ? (pf.GetString() ?? "") : "";
                string eng  = el.TryGetProperty("engine", out var pe) ? (pe.GetString() ?? "") : "";
                int? anio = el.TryGetProperty("anio", out var pa) && pa.ValueKind == JsonValueKind.Number
                            && pa.TryGetInt32(out var a) && a > 0
                    ? a : null;   // ausente = desconocido; el schema antiguo no lo trae
                if (file.Length > 0 && !file.Contains("..") && !Path.IsPathRooted(file))
                    lista.Add((file, eng, anio));
            }
        }
        if (lista.Count == 0)
            throw new ErrorResolver(404, "El modelo no tiene ningún .max.");

        var elegido = lista.FirstOrDefault(m => Normaliza(m.engine) == deseado);
        if (elegido.file == null) elegido = lista[0];

        return new Resuelto(codigo, ric, titulo, id, elegido.file, Normaliza(elegido.engine))
               { AnioMax = elegido.anio };
    }

    /// <summary>Etiqueta de motor del formato v14 (engine) → corona | vray | otro.</summary>
    private static string Normaliza(string motor)
    {
        var m = motor.ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
        if (m.Contains("corona")) return "corona";
        if (m.Contains("vray")) return "vray";
        return m;
    }

    /// <summary>
    /// Tamaño en disco del .max de un RIC, leído solo del índice —
    /// nunca se abre el archivo. null = tamaño desconocido (RIC sin fila o
    /// indexado antes del campo).
    /// </summary>
    public static long? BytesPorRic(string ric, string motor)
    {
        if (string.IsNullOrEmpty(ric)) return null;
        if (Modo.Cliente)
        {
            try
            {
                var res = Catalogo.Con(cx =>
                {
                    using var cmd = cx.CreateCommand();
                    cmd.CommandText = "SELECT bytes FROM fuente WHERE ric=$r LIMIT 1";
                    cmd.Parameters.AddWithValue("$r", ric);
                    return cmd.ExecuteScalar();
                });
                return res is long b && b > 0 ? b : (long?)null;
            }
            catch { return null; }
        }

        string ruta = RutaIndice();
        if (!File.Exists(ruta)) return null;
        try
        {
            using var cx = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = ruta, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            cx.Open();
            using var cmd = cx.CreateCommand();
            cmd.CommandText = "SELECT max_json FROM modelos WHERE ric = $r LIMIT 1";
            cmd.Parameters.AddWithValue("$r", ric);
            if (cmd.ExecuteScalar() is not string maxJson) return null;

            long? porDefecto = null, delMotor = null;
            string deseado = Normaliza(motor);
            using var doc = JsonDocument.Parse(maxJson);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (!el.TryGetProperty("bytes", out var pb) || pb.ValueKind != JsonValueKind.Number) continue;
                long bytes = pb.GetInt64();
                if (bytes <= 0) continue;
                // Sin coincidencia de motor, el primero (el que sirve Elegir).
                porDefecto ??= bytes;
                string eng = el.TryGetProperty("engine", out var pe) && pe.ValueKind == JsonValueKind.String
                    ? Normaliza(pe.GetString() ?? "") : "";
                if (deseado.Length > 0 && eng == deseado) delMotor ??= bytes;
            }
            return delMotor ?? porDefecto;
        }
        catch { return null; }
    }

    public static string NombreLegible(Resuelto r)
        => r.Titulo.Replace('_', ' ').Trim();
}
