using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RalleNo;

/// <summary>
/// Las consultas del catálogo detrás de la API local: fichas, árbol de categorías,
/// listas con orden y filtros, sugerencias, similares, packs e imágenes.
/// <para>El estado de cada modelo usa las palabras de los sucesos «descarga»:
/// local, bajando (con porcentaje) o ninguno.</para>
/// </summary>
public static class Consultas
{
    private const string Campos = "id, slug, title, ric, tier_free, categoria, subcategoria, marca, fecha";
    private const int PorPagina = 60;

    private static readonly object Cerrojo = new(), CerrojoLocales = new();
    private static Dictionary<long, string?> _rics = new();
    private static long _ricsVersion = -1;
    private static HashSet<string> _locales = new();
    private static long _localesVersion = -1;

    /// <summary>Lo justo para descargar: null si el id no está en el catálogo. Un RIC vacío sale null.</summary>
    public static (long Id, string? Slug, string? Title, string? Ric, bool TierFree)? Basico(long id) =>
        Catalogo.Con(cx =>
        {
            using var cmd = cx.CreateCommand();
            cmd.CommandText = "SELECT id, slug, title, NULLIF(ric, ''), tier_free FROM assets WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            return r.Read()
                ? (r.GetInt64(0), Texto(r, 1), Texto(r, 2), Texto(r, 3), !r.IsDBNull(4) && r.GetInt64(4) != 0)
                : ((long, string?, string?, string?, bool)?)null;
        });

    /// <summary>La ficha completa de un modelo; 404 si no está.</summary>
    public static Dictionary<string, object?> Modelo(long id)
    {
        var ctx = Contexto();
        var (f, ruta, palabras, codigo) = Catalogo.Con(cx =>
        {
            using var cmd = cx.CreateCommand();
            cmd.CommandText = "SELECT " + Campos + ", ruta, palabras, (SELECT codigo FROM fuente WHERE fuente.ric=assets.ric) FROM assets WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? (Ficha(r, ctx), Texto(r, 9), Texto(r, 10), Texto(r, 11)) : default;
        });
        if (f == null) throw NoEncontrado();
        string? ric = f["ric"] as string, marca = f["marca"] as string;
        f["codigo"] = codigo;
        f["ruta"] = ruta;
        f["palabras"] = palabras;
        f["disponible"] = Fuentes.Disponible(ric);
        f["formatos"] = Fuentes.Formatos(ric);
        f["soloMax"] = Fuentes.EsSoloMax(ric);
        f["bytes"] = ric == null ? null : Resolver.BytesPorRic(ric, Config.Actual.Ajustes.Motor);
        f["logo"] = marca != null && Marcas.Tiene(marca) ? BaseLocal + "/marca/" + Uri.EscapeDataString(marca) : null;
        f["logoAlto"] = marca != null ? Marcas.Alto(marca) : 0;
        f["packs"] = Packs.EnCache(ruta);
        return f;
    }

    public static async Task<object> PacksAsync(long id)
    {
        var fila = Catalogo.Con(cx => Fila(cx, id, "ruta")) ?? throw NoEncontrado();
        return new { ok = true, packs = await Packs.ParaModeloAsync(fila.Item1 as string) };
    }

    /// <summary>Los de la misma subcategoría (y después de la misma categoría), del catálogo local.</summary>
    public static Task<object> SimilaresAsync(long id)
    {
        var cat = Catalogo.Con(cx => Fila(cx, id, "categoria, subcategoria")) ?? throw NoEncontrado();
        var ctx = Contexto();
        var modelos = Catalogo.Con(cx =>
        {
            using var cmd = cx.CreateCommand();
            cmd.CommandText = "SELECT " + Campos + " FROM assets WHERE id<>$id AND (subcategoria=$s OR categoria=$c) " +
                              "ORDER BY (subcategoria IS $s) DESC, fecha DESC, id DESC LIMIT 12";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$c", cat.Item1 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$s", cat.Item2 ?? DBNull.Value);
            return Fichas(cmd, ctx);
        });
        return Task.FromResult<object>(new { ok = true, modelos });
    }

    /// <summary>Las imágenes del modelo en el servidor local: las de su preview nueva o, sin ella, la miniatura.</summary>
    public static async Task<object> ImagenesAsync(long id)
    {
        if (Basico(id) is not { } b) throw NoEncontrado();
        int n = 1;
        if (PreviewsNuevas.Activo && b.Ric != null
            && await PreviewsNuevas.ResolverConTopeAsync(b.Ric, TimeSpan.FromSeconds(3)) is { } p)
            n = p.N;
        var imagenes = Enumerable.Range(1, n).Select(i => new
        {
            n = i,
            url = UrlImagen(id, 720, i),
            grande = UrlImagen(id, 1200, i),
        }).ToList();
        return new { ok = true, total = n, imagenes };
    }

    /// <summary>Categorías con sus subcategorías y marcas, con cuántos modelos tiene cada una.</summary>
    public static object Arbol() => Catalogo.Con(cx =>
    {
        var categorias = new List<Dictionary<string, object?>>();
        var marcas = new List<object>();
        int total = 0;
        using var cmd = cx.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(categoria, ''), COALESCE(subcategoria, ''), COUNT(*) FROM assets GROUP BY 1, 2 ORDER BY 1, 2";
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                string c = r.GetString(0), s = r.GetString(1);
                int n = r.GetInt32(2);
                total += n;
                if (categorias.Count == 0 || (string?)categorias[^1]["nombre"] != c)
                    categorias.Add(new() { ["nombre"] = c, ["total"] = 0, ["subcategorias"] = new List<object>() });
                categorias[^1]["total"] = (int)categorias[^1]["total"]! + n;
                if (s.Length > 0) ((List<object>)categorias[^1]["subcategorias"]!).Add(new { nombre = s, total = n });
            }
        cmd.CommandText = "SELECT marca, COUNT(*) FROM assets WHERE COALESCE(marca, '')<>'' GROUP BY 1 ORDER BY 1";
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                string m = r.GetString(0);
                marcas.Add(new { nombre = m, total = r.GetInt32(1), logo = Marcas.Tiene(m) ? BaseLocal + "/marca/" + Uri.EscapeDataString(m) : null, alto = Marcas.Alto(m) });
            }
        return (object)new { ok = true, total, categorias, marcas };
    });

    /// <summary>
    /// Una página de modelos. qs: q (palabras), categoria, subcategoria, marca,
    /// descargados=1, favoritos=1, orden (nuevos|antiguos|recientes|az|za; por
    /// defecto el de los ajustes), desde, n.
    /// </summary>
    public static object Lista(IReadOnlyDictionary<string, string> qs)
    {
        string orden = qs.TryGetValue("orden", out var o) && o.Length > 0 ? o : Config.Actual.Ajustes.Orden;
        string ordenSql = orden switch
        {
            "antiguos" => "fecha ASC, id ASC",
            "recientes" => "id DESC",   // los últimos que entraron en el catálogo
            "az" => "COALESCE(title, slug) COLLATE NOCASE ASC, id ASC",
            "za" => "COALESCE(title, slug) COLLATE NOCASE DESC, id DESC",
            _ => "fecha DESC, id DESC",
        };
        int desde = Entero(qs, "desde", 0), n = Math.Min(Entero(qs, "n", PorPagina), 200);
        var ctx = Contexto();
        return Catalogo.Con(cx =>
        {
            using var cmd = cx.CreateCommand();
            string donde = Filtros(cmd, qs, ctx);
            cmd.CommandText = "SELECT COUNT(*) FROM assets" + donde;
            int total = Convert.ToInt32(cmd.ExecuteScalar());
            cmd.CommandText = "SELECT " + Campos + " FROM assets" + donde + " ORDER BY " + ordenSql + " LIMIT $n OFFSET $desde";
            cmd.Parameters.AddWithValue("$n", n);
            cmd.Parameters.AddWithValue("$desde", desde);
            return (object)new { ok = true, total, desde, orden, modelos = Fichas(cmd, ctx) };
        });
    }

    /// <summary>Para la caja de búsqueda: modelos cuyo título empieza (o contiene) q y categorías que la contienen.</summary>
    public static object Sugerencias(IReadOnlyDictionary<string, string> qs)
    {
        string q = qs.TryGetValue("q", out var v) ? v.Trim() : "";
        if (q.Length == 0) return new { ok = true, q, modelos = new List<object>(), categorias = new List<string>() };
        var ctx = Contexto();
        return Catalogo.Con(cx =>
        {
            using var cmd = cx.CreateCommand();
            cmd.Parameters.AddWithValue("$p", q + "%");
            cmd.Parameters.AddWithValue("$q", "%" + q + "%");
            cmd.CommandText = "SELECT " + Campos + " FROM assets WHERE COALESCE(title, slug) LIKE $q " +
                              "ORDER BY (COALESCE(title, slug) LIKE $p) DESC, COALESCE(title, slug) COLLATE NOCASE LIMIT 8";
            var modelos = Fichas(cmd, ctx);
            cmd.CommandText = "SELECT DISTINCT subcategoria FROM assets WHERE subcategoria LIKE $q UNION " +
                              "SELECT DISTINCT categoria FROM assets WHERE categoria LIKE $q LIMIT 5";
            var categorias = new List<string>();
            using (var r = cmd.ExecuteReader()) while (r.Read()) categorias.Add(r.GetString(0));
            return (object)new { ok = true, q, modelos, categorias };
        });
    }

    /// <summary>El RIC de un id (null si no tiene), de un mapa que se rehace con cada catálogo.</summary>
    public static string? RicDe(long id)
    {
        long v = Catalogo.Version;
        lock (Cerrojo)
        {
            if (_ricsVersion != v)
            {
                _rics = Catalogo.Con(cx =>
                {
                    var m = new Dictionary<long, string?>();
                    using var cmd = cx.CreateCommand();
                    cmd.CommandText = "SELECT id, NULLIF(ric, '') FROM assets";
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) m[r.GetInt64(0)] = Texto(r, 1);
                    return m;
                });
                _ricsVersion = v;
            }
            return _rics.TryGetValue(id, out var ric) ? ric : null;
        }
    }

    /// <summary>La URL de la miniatura heredada (assets.mini), solo si es http(s) absoluta.</summary>
    public static string? UrlMini(long id)
    {
        var mini = Catalogo.Con(cx => Fila(cx, id, "mini"))?.Item1 as string;
        return Uri.TryCreate(mini, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
            ? mini : null;
    }

    // ------------------------------------------------------------------

    private static string BaseLocal => "http://127.0.0.1:" + Config.Actual.Puerto;

    private static string UrlImagen(long id, int ancho, int n) => $"{BaseLocal}/mini/{id}?w={ancho}&n={n}";

    private static ErrorLocal NoEncontrado() => new(404, "NO_ENCONTRADO", "el modelo no existe en el catálogo");

    private static string? Texto(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);

    private static int Entero(IReadOnlyDictionary<string, string> qs, string clave, int defecto) =>
        qs.TryGetValue(clave, out var v) && int.TryParse(v, out int n) && n >= 0 ? n : defecto;

    private static bool Si(IReadOnlyDictionary<string, string> qs, string clave) =>
        qs.TryGetValue(clave, out var v) && v is "1" or "true";

    /// <summary>Una o dos columnas de un id; null si el id no está.</summary>
    private static (object? Item1, object? Item2)? Fila(SqliteConnection cx, long id, string columnas)
    {
        using var cmd = cx.CreateCommand();
        cmd.CommandText = "SELECT " + columnas + " FROM assets WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return (r.IsDBNull(0) ? null : r.GetValue(0), r.FieldCount > 1 && !r.IsDBNull(1) ? r.GetValue(1) : null);
    }

    /// <summary>El WHERE de Lista, con sus valores como parámetros.</summary>
    private static string Filtros(SqliteCommand cmd, IReadOnlyDictionary<string, string> qs, (HashSet<string> Locales, HashSet<long> Favoritos) ctx)
    {
        var w = new List<string>();
        if (qs.TryGetValue("q", out var q))
        {
            int i = 0;
            foreach (var p in q.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                w.Add($"(title LIKE $q{i} OR slug LIKE $q{i} OR palabras LIKE $q{i})");
                cmd.Parameters.AddWithValue("$q" + i++, "%" + p + "%");
            }
        }
        foreach (var c in new[] { "categoria", "subcategoria", "marca" })
            if (qs.TryGetValue(c, out var v) && v.Length > 0)
            {
                w.Add($"{c}=${c}");
                cmd.Parameters.AddWithValue("$" + c, v);
            }
        if (Si(qs, "descargados"))
        {
            w.Add("ric IN (SELECT value FROM json_each($rics))");
            cmd.Parameters.AddWithValue("$rics", JsonSerializer.Serialize(ctx.Locales));
        }
        if (Si(qs, "favoritos"))
        {
            w.Add("id IN (SELECT value FROM json_each($favs))");
            cmd.Parameters.AddWithValue("$favs", JsonSerializer.Serialize(ctx.Favoritos));
        }
        return w.Count == 0 ? "" : " WHERE " + string.Join(" AND ", w);
    }

    /// <summary>Lo del usuario que marca cada ficha: los RIC de la biblioteca (copiados solo
    /// cuando cambia) y los favoritos. Se toma antes de entrar en el catálogo.</summary>
    private static (HashSet<string> Locales, HashSet<long> Favoritos) Contexto()
    {
        lock (CerrojoLocales)
        {
            long v = Biblioteca.VersionLocales;
            if (_localesVersion != v) { _locales = Biblioteca.Rics(); _localesVersion = v; }
            return (_locales, Usuario.Favoritos());
        }
    }

    private static List<Dictionary<string, object?>> Fichas(SqliteCommand cmd, (HashSet<string> Locales, HashSet<long> Favoritos) ctx)
    {
        var l = new List<Dictionary<string, object?>>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) l.Add(Ficha(r, ctx));
        return l;
    }

    /// <summary>La ficha de una fila leída con <see cref="Campos"/>.</summary>
    private static Dictionary<string, object?> Ficha(SqliteDataReader r, (HashSet<string> Locales, HashSet<long> Favoritos) ctx)
    {
        long id = r.GetInt64(0);
        string? slug = Texto(r, 1), titulo = Texto(r, 2), ric = Texto(r, 3);
        if (ric == "") ric = null;
        var bajando = ric == null ? null : Descargas.PorRic(ric);
        bool local = ric != null && ctx.Locales.Contains(ric);
        return new Dictionary<string, object?>
        {
            ["id"] = id,
            ["slug"] = slug,
            ["titulo"] = titulo ?? slug,
            ["ric"] = ric,
            ["gratis"] = !r.IsDBNull(4) && r.GetInt64(4) != 0,
            ["categoria"] = Texto(r, 5),
            ["subcategoria"] = Texto(r, 6),
            ["marca"] = Texto(r, 7),
            ["fecha"] = Texto(r, 8),
            ["mini"] = UrlImagen(id, 360, 1),
            ["estado"] = bajando != null ? "bajando" : local ? "local" : "ninguno",
            ["porcentaje"] = bajando?.Porcentaje ?? (local ? 100 : 0),
            ["favorito"] = ctx.Favoritos.Contains(id),
        };
    }
}
