using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ServidorSustituto;

/// <summary>Un modelo de la semilla, con sus ficheros (ruta relativa con '/', bytes, md5).</summary>
internal sealed class Modelo
{
    public long Id;
    public string Codigo = "", Slug = "", Title = "", Ric = "", Categoria = "", Subcategoria = "", Marca = "",
        Ruta = "", Fecha = "", Palabras = "", Origen = "";
    public bool TierFree;
    public int Anio, Previews;
    public List<(string Ruta, long Bytes, string Md5)> Ficheros = new();

    /// <summary>Los ficheros de un formato: «max» = todo lo que no está bajo gltf/ ni fbx/.</summary>
    public List<(string Ruta, long Bytes, string Md5)> De(string formato) => formato == "max"
        ? Ficheros.Where(f => !f.Ruta.StartsWith("gltf/") && !f.Ruta.StartsWith("fbx/")).ToList()
        : Ficheros.Where(f => f.Ruta.StartsWith(formato + "/")).ToList();
}

/// <summary>
/// Los datos del servidor: la semilla (semilla.json) leída a modelos, sus ficheros copiados (y los grandes
/// generados) en la carpeta de trabajo, y el catálogo SQLite construido de la semilla con su versión.
/// </summary>
internal sealed class Datos
{
    public readonly string Carpeta, Trabajo;
    public Dictionary<long, Modelo> Modelos = new();
    public long Version;
    public string RutaCatalogo = "";
    public string Sha256 = "";

    public Datos(string carpeta, string trabajo) { Carpeta = carpeta; Trabajo = trabajo; }

    public string DirModelos => Path.Combine(Trabajo, "modelos");

    /// <summary>Lee la semilla, pone los ficheros en la carpeta de trabajo y construye el catálogo.
    /// Cada carga sube la versión (como poco a la de la semilla).</summary>
    public void Cargar(string semilla, string baseUrl)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(semilla));
        var raiz = doc.RootElement;
        long version = raiz.TryGetProperty("version", out var v) ? v.GetInt64() : 1;
        var modelos = new Dictionary<long, Modelo>();
        foreach (var e in raiz.GetProperty("modelos").EnumerateArray())
        {
            string T(string k) => e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";
            int N(string k) => e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;
            var m = new Modelo
            {
                Id = e.GetProperty("id").GetInt64(), Codigo = T("codigo"), Slug = T("slug"), Title = T("title"), Ric = T("ric"),
                TierFree = N("tier_free") != 0, Categoria = T("categoria"), Subcategoria = T("subcategoria"), Marca = T("marca"),
                Ruta = T("ruta"), Fecha = T("fecha"), Palabras = T("palabras"), Origen = T("origen"), Anio = N("anio"),
                Previews = N("previews"),
            };
            string origen = Path.Combine(Carpeta, "modelos", m.Codigo), destino = Path.Combine(DirModelos, m.Codigo);
            if (Directory.Exists(origen))
                foreach (var f in Directory.GetFiles(origen, "*", SearchOption.AllDirectories))
                {
                    string d = Path.Combine(destino, f.Substring(origen.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(d)!);
                    File.Copy(f, d, true);
                }
            if (e.TryGetProperty("generar", out var gen))
                foreach (var g in gen.EnumerateObject())
                    Generar(Path.Combine(destino, g.Name.Replace('/', Path.DirectorySeparatorChar)), g.Value.GetInt64());
            if (Directory.Exists(destino))
                foreach (var f in Directory.GetFiles(destino, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                    m.Ficheros.Add((f.Substring(destino.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), new FileInfo(f).Length, Md5(f)));
            modelos[m.Id] = m;
        }
        Version = Math.Max(version, Version + 1);
        Modelos = modelos;
        Construir(baseUrl);
    }

    /// <summary>Un fichero grande de bytes pseudoaleatorios fijos (para las descargas por trozos).</summary>
    private static void Generar(string ruta, long bytes)
    {
        if (File.Exists(ruta) && new FileInfo(ruta).Length == bytes) return;
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        var azar = new Random(1234);
        var buf = new byte[65536];
        using var s = File.Create(ruta);
        for (long hecho = 0; hecho < bytes; hecho += buf.Length)
        {
            azar.NextBytes(buf);
            s.Write(buf, 0, (int)Math.Min(buf.Length, bytes - hecho));
        }
    }

    public static string Md5(string ruta)
    {
        using var md5 = MD5.Create();
        using var s = File.OpenRead(ruta);
        return Hex(md5.ComputeHash(s));
    }

    public static string Hex(byte[] b) => string.Concat(b.Select(x => x.ToString("x2")));

    /// <summary>El catálogo (assets, fuente, meta) en un .db nuevo por versión.</summary>
    private void Construir(string baseUrl)
    {
        string ruta = Path.Combine(Trabajo, "catalogo-" + Version + ".db");
        if (File.Exists(ruta)) File.Delete(ruta);
        using (var cx = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = ruta, Pooling = false }.ToString()))
        {
            cx.Open();
            using var tx = cx.BeginTransaction();
            void Sql(string texto, params (string, object)[] valores)
            {
                using var c = cx.CreateCommand();
                c.Transaction = tx;
                c.CommandText = texto;
                foreach (var (k, val) in valores) c.Parameters.AddWithValue(k, val);
                c.ExecuteNonQuery();
            }
            Sql("CREATE TABLE assets(id INTEGER PRIMARY KEY, slug TEXT, title TEXT, ric TEXT, tier_free INTEGER, categoria TEXT, " +
                "subcategoria TEXT, marca TEXT, ruta TEXT, mini TEXT, fecha TEXT, palabras TEXT)");
            Sql("CREATE TABLE fuente(ric TEXT NOT NULL UNIQUE, codigo TEXT NOT NULL, max_json TEXT NOT NULL, bytes INTEGER, formatos TEXT, origen TEXT)");
            Sql("CREATE TABLE meta(clave TEXT PRIMARY KEY, valor TEXT)");
            Sql("INSERT INTO meta VALUES('version', $v)", ("$v", Version.ToString()));
            foreach (var m in Modelos.Values)
            {
                Sql("INSERT INTO assets VALUES($id,$slug,$title,$ric,$tf,$cat,$sub,$marca,$ruta,$mini,$fecha,$pal)",
                    ("$id", m.Id), ("$slug", m.Slug), ("$title", m.Title), ("$ric", m.Ric), ("$tf", m.TierFree ? 1 : 0),
                    ("$cat", m.Categoria), ("$sub", m.Subcategoria), ("$marca", m.Marca), ("$ruta", m.Ruta),
                    ("$mini", $"{baseUrl}/mini/{m.Id / 1000}/{m.Id}.jpg"), ("$fecha", m.Fecha), ("$pal", m.Palabras));
                var max = m.De("max").Where(f => f.Ruta.EndsWith(".max", StringComparison.OrdinalIgnoreCase)).ToList();
                string maxJson = JsonSerializer.Serialize(max.Select(f => new
                {
                    file = f.Ruta, engine = f.Ruta.IndexOf("vray", StringComparison.OrdinalIgnoreCase) >= 0 ? "vray" : "corona",
                    anio = m.Anio, bytes = f.Bytes,
                }));
                string formatos = string.Join(",", new[] { "gltf", "fbx" }.Where(x => m.De(x).Count > 0));
                Sql("INSERT INTO fuente VALUES($ric,$cod,$mj,$b,$fmt,$or)", ("$ric", m.Ric), ("$cod", m.Codigo), ("$mj", maxJson),
                    ("$b", max.Count > 0 ? max.Max(f => f.Bytes) : 0L), ("$fmt", formatos), ("$or", m.Origen));
            }
            tx.Commit();
        }
        using (var sha = SHA256.Create()) Sha256 = Hex(sha.ComputeHash(File.ReadAllBytes(ruta)));
        RutaCatalogo = ruta;
    }

    /// <summary>El trozo del índice de previews: los RIC cuyo SHA1 empieza por <paramref name="xx"/>.</summary>
    public object Indice(string xx)
    {
        var modelos = new Dictionary<string, object>();
        using var sha1 = SHA1.Create();
        foreach (var m in Modelos.Values.Where(m => m.Previews > 0 && m.Ric.Length > 0))
            if (Hex(sha1.ComputeHash(Encoding.UTF8.GetBytes(m.Ric))).Substring(0, 2) == xx)
                modelos[m.Ric] = new object[] { m.Codigo, m.Previews, Md5(Path.Combine(Carpeta, "previews", m.Codigo, "1.jpg")).Substring(0, 8) };
        return new { modelos };
    }
}
