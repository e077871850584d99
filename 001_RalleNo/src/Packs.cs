/*
 * Downloads the store's pack list from the configured web base, keeps both the parsed records and
 * the raw JSON, and ranks packs against a model path by matching folder and file-name words to
 * each pack's category map. ObtenerTodos hands out one shared download task under a lock, valid
 * for an hour or for one minute after an empty or failed download, and the three public methods
 * all go through it. ParaRuta scores and orders packs, and Salida shapes the chosen ones into
 * anonymous objects with a price text and a page URL. ListaAsync instead re-reads the raw JSON and
 * adds a url field to each object.
 */
using System.Net.Http;
using System.Text.Json;

namespace RalleNo;

/// <summary>Packs premium de la tienda, para la pestaña “Find Packs”.
/// <para>
/// Los carga el programa (no la web en el navegador) para poder filtrar según los
/// modelos que tienes seleccionados: si abres una carpeta de plantas, te salen
/// los packs de plantas — que es de donde saldrán los modelos del pack.
/// </para>
/// </summary>
public static class Packs
{
    /// <summary>
    /// DeCategoria pairs each category key with a second string that ParaRuta compares to folder
    /// names and to the Sinonimos categories such as "Plants". Comp holds a per-category weight
    /// that is summed for the categories a path matches.
    /// </summary>
    private sealed record Pack(
        string Id, string Name, int Models, double Price,
        List<string> Portada, Dictionary<string, string> DeCategoria,
        Dictionary<string, int> Comp);

    // ------------------------------------------------------------------
    // Descarga y caché.
    // ------------------------------------------------------------------

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Guards _tarea and _hasta, both in ObtenerTodos and in the continuation that shortens the
    /// expiry.
    /// </summary>
    private static readonly object Cerrojo = new();
    /// <summary>
    /// Callers that arrive while a download is running get this same task, so only one request is
    /// in flight.
    /// </summary>
    private static Task<List<Pack>>? _tarea;      // se comparte entre llamadas
    /// <summary>
    /// Written only when a response parses as a JSON array, so it stays "[]" until then and keeps
    /// its last array after later failures.
    /// </summary>
    private static string _crudo = "[]";          // JSON tal cual, para /api/packs/list
    /// <summary>
    /// MinValue makes the first call always start a download.
    /// </summary>
    private static DateTime _hasta = DateTime.MinValue;

    /// <summary>Devuelve todos los packs. Si la descarga falla, lista vacía.</summary>
    private static Task<List<Pack>> ObtenerTodos()
    {
        lock (Cerrojo)
        {
            // A running task counts as a cache hit too, since its expiry was already set when it
            // started.
            if (_tarea != null && DateTime.UtcNow < _hasta)
                return _tarea;           // caché vigente (y en curso o ya listo)

            var t = Descargar();
            _tarea = t;
            _hasta = DateTime.UtcNow.AddHours(1);

            // Si ha ido mal, no nos quedamos una hora sin packs: reintentamos al poco.
            t.ContinueWith(x =>
            {
                // Descargar catches its own exceptions and returns an empty list, so an empty
                // result is the usual failure signal here. The _tarea == t check keeps a newer
                // download's expiry from being shortened by an older one.
                if (x.IsFaulted || x.Result.Count == 0)
                    lock (Cerrojo)
                        if (_tarea == t)
                            _hasta = DateTime.UtcNow.AddMinutes(1);
            });
            return t;
        }
    }

    /// <summary>
    /// Returns an empty list on a non-success status, a non-array root or any exception. Missing or
    /// mistyped fields fall back to empty or 0, and elements without a string id are skipped.
    /// </summary>
    private static async Task<List<Pack>> Descargar()
    {
        var packs = new List<Pack>();
        try
        {
            // Trailing slashes are trimmed so the path joins with exactly one slash.
            var url = Config.Actual.WebBase.TrimEnd('/') + "/api/packs";
            using var r = await Http.GetAsync(url);
            if (!r.IsSuccessStatusCode)
            {
                Registro.Log("Packs: la web respondió " + (int)r.StatusCode);
                return packs;
            }
            var json = await r.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return packs;

            // Stored before the elements are read, so if reading then throws, _crudo holds the new
            // JSON while the returned list is empty.
            _crudo = json;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var portada = new List<string>();
                if (el.TryGetProperty("portada", out var p) && p.ValueKind == JsonValueKind.Array)
                    foreach (var u in p.EnumerateArray())
                        if (u.ValueKind == JsonValueKind.String) portada.Add(u.GetString()!);

                var deCat = new Dictionary<string, string>();
                if (el.TryGetProperty("deCategoria", out var dc) && dc.ValueKind == JsonValueKind.Object)
                    foreach (var kv in dc.EnumerateObject())
                        if (kv.Value.ValueKind == JsonValueKind.String)
                            deCat[kv.Name] = kv.Value.GetString()!;

                var comp = new Dictionary<string, int>();
                if (el.TryGetProperty("comp", out var c) && c.ValueKind == JsonValueKind.Object)
                    foreach (var kv in c.EnumerateObject())
                        if (kv.Value.ValueKind == JsonValueKind.Number)
                            comp[kv.Name] = kv.Value.GetInt32();

                int models = el.TryGetProperty("models", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetInt32() : 0;
                double price = el.TryGetProperty("price", out var pr) && pr.ValueKind == JsonValueKind.Number ? pr.GetDouble() : 0;

                string Texto(JsonElement e, string k)
                    => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                        ? v.GetString() ?? "" : "";
                string id = Texto(el, "id");
                if (id.Length > 0)
                    packs.Add(new Pack(id, Texto(el, "name"), models, price, portada, deCat, comp));
            }
        }
        catch (Exception e)
        {
            Registro.Log("Packs: " + e.Message);
            // Cleared so a list that was only partly read is never returned.
            packs.Clear();
        }
        return packs;
    }

    // ------------------------------------------------------------------
    // Relevancia.
    // ------------------------------------------------------------------

    //                      plurales: “plants”↔“plant”, “entrances”↔“entrance” ...
    private static readonly System.Text.RegularExpressions.Regex Plural1
        = new(@"(sh|ch|x|ss)es$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Raiz applies these in order: Plural1 keeps the stem before "es" ("bushes" → "bush"), Plural2
    /// turns "ies" into "y" ("entries" → "entry"), and Plural3 drops one final s unless another s
    /// precedes it ("tiles" → "tile", "grass" unchanged).
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Plural2
        = new(@"ies$", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex Plural3
        = new(@"(?<!s)s$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Drops a leading number with dots or spaces from a cleaned folder name, e.g. "5_Aluminium" →
    /// "5 aluminium" → "aluminium".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NumeroDelante
        = new(@"^\d+[.\s]+", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex Separadores
        = new(@"[_&/\-]+", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex Espacios
        = new(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Removes only the last extension: "oak.blend" → "oak".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Extension
        = new(@"\.[a-z0-9]+$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Folders whose name begins with the whole words "new models" or "old models" are dropped from
    /// matching.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SinInformacion
        = new(@"^(new|old) models\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    //                      de aquí salen las categorías como "Plants"
    private static readonly Dictionary<string, string> Sinonimos = new()
    {
        ["tree"] = "Plants", ["trees"] = "Plants", ["shrub"] = "Plants", ["shrubs"] = "Plants",
        ["bush"] = "Plants", ["bushes"] = "Plants", ["flower"] = "Plants", ["flowers"] = "Plants",
        ["grass"] = "Plants", ["groundcover"] = "Plants", ["hedge"] = "Plants", ["hedges"] = "Plants",
        ["ornamental"] = "Plants", ["vegetation"] = "Plants", ["succulent"] = "Plants",
        ["succulents"] = "Plants", ["cactus"] = "Plants", ["aquatic"] = "Plants", ["aquatics"] = "Plants",
        ["tropical"] = "Plants", ["bamboo"] = "Plants", ["conifer"] = "Plants", ["conifers"] = "Plants",
        ["pine"] = "Plants", ["pines"] = "Plants", ["plant"] = "Plants", ["plants"] = "Plants",
        ["palm"] = "Plants", ["ivy"] = "Plants", ["bouquet"] = "Plants",

        ["material"] = "Materials", ["materials"] = "Materials", ["texture"] = "Materials",
        ["textures"] = "Materials", ["surface"] = "Materials", ["wood"] = "Materials",
        ["stone"] = "Materials", ["tile"] = "Materials", ["tiles"] = "Materials", ["metal"] = "Materials",
        ["glass"] = "Materials", ["leather"] = "Materials", ["plastic"] = "Materials",
        ["fabric"] = "Materials", ["concrete"] = "Materials", ["brick"] = "Materials",
        ["marble"] = "Materials", ["rock"] = "Materials", ["rocks"] = "Materials",

        ["furniture"] = "Furniture",
        ["lighting"] = "Lighting", ["light"] = "Lighting", ["lamp"] = "Lighting",
        ["kitchen"] = "Kitchen",
        ["bathroom"] = "Bathroom",
        ["decoration"] = "Decoration", ["decor"] = "Decoration",
        ["accesories"] = "Decoration", ["accessories"] = "Decoration", ["accesory"] = "Decoration", ["accessory"] = "Decoration",
        ["architecture"] = "Architecture", ["facade"] = "Architecture", ["building"] = "Architecture",
    };

    /// <summary>
    /// Lowercases, turns runs of _ &amp; / - into spaces, collapses whitespace and trims:
    /// "Old_Models-2" → "old models 2".
    /// </summary>
    private static string Limpia(string s)
        => Espacios.Replace(Separadores.Replace(s.ToLowerInvariant(), " "), " ").Trim();

    /// <summary>
    /// The order matters: Plural1 runs first so "boxes" becomes "box" and not "boxe", and Plural2
    /// runs before Plural3 so "entries" ends as "entry".
    /// </summary>
    private static string Raiz(string w)
        => Plural3.Replace(Plural2.Replace(Plural1.Replace(w, "$1"), "y"), "");

    /// <summary>
    /// Words of two letters or fewer are dropped before stemming: "3D Tree set" → "tree", "set".
    /// Sinonimos lookups use these stemmed words.
    /// </summary>
    private static List<string> Palabras(string s)
        => Limpia(s).Split(' ')
                    .Where(w => w.Length > 2)
                    .Select(Raiz)
                    .ToList();

    /// <summary>Packs que encajan con la carpeta y el nombre de un archivo.</summary>
    private static List<Pack> ParaRuta(List<Pack> packs, string ruta, int cuantos = 3)
    {
        // A null or empty path gives no packs.
        if (packs.Count == 0 || string.IsNullOrEmpty(ruta))
            return new();

        var trozos = ruta.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // With a leading "models" segment (any case) the first two segments are skipped, otherwise
        // only one. For "models/Nature/Plants/Trees/oak.blend" the folders are Plants and Trees
        // and the name is "oak".
        int desde = trozos.Length > 0 && trozos[0].ToUpperInvariant() == "MODELS" ? 2 : 1;
        string nombre = Extension.Replace(trozos.LastOrDefault() ?? "", "");
        // The last segment is never treated as a folder, and Math.Max keeps the count from going
        // negative on short paths.
        var carpetas = trozos.Skip(desde).Take(Math.Max(0, trozos.Length - 1 - desde))
                                        .Where(c => !SinInformacion.IsMatch(c))
                                        .ToList();

        // Whole cleaned folder names serve the exact comparisons, while the stemmed word sets
        // serve synonym and word lookups.
        var carpetasLimpias = carpetas.Select(c => NumeroDelante.Replace(Limpia(c), "")).ToList();
        var palabrasCarpetas = carpetas.SelectMany(Palabras).ToHashSet();
        var palabrasNombre = Palabras(nombre).ToHashSet();

        // For example a folder "Trees" gives the word "tree" and so the category "Plants".
        var categoriasCarpeta = new HashSet<string>();
        foreach (var w in palabrasCarpetas)
            if (Sinonimos.TryGetValue(w, out var cat))
                categoriasCarpeta.Add(cat);

        // carpeta exacta (lo más fiel): "5_Aluminium", "5.Rectangles", "8.Entrances"...
        var ultima = carpetasLimpias.Count > 0 ? carpetasLimpias[^1] : "";

        var cand = new List<(Pack p, int rel, int comp)>();
        foreach (var pack in packs)
        {
            // mejor keeps the best tier reached by any category of the pack, and comp adds the
            // weight of every category that reached a tier.
            int mejor = 0, comp = 0;
            bool palabraNombre = false;

            foreach (var (cat, sub) in pack.DeCategoria)
            {
                string cl = Limpia(cat), sl = Limpia(sub);
                var palabrasCat = Palabras(cat);
                //                      “Roofing & Decks” ≅ “Roofing Decks”
                int peso = pack.Comp.TryGetValue(cat, out var p) ? p : 0;

                // Once set, palabraNombre stays true, so every later category of the same pack
                // that fails the other tests also counts at tier 2 and adds its weight.
                if (palabrasCat.Any(w => palabrasNombre.Contains(w)))
                    palabraNombre = true;

                // Tiers: 6 when the category equals the last folder, 4 when the category or its
                // second string equals any folder, 5 or 3 when the second string equals a folder's
                // synonym category, and 2 for a file-name word match.
                if (cl == ultima)
                { mejor = Math.Max(mejor, 6); comp += peso; }       // "Aluminium"
                else if (carpetasLimpias.Contains(sl) || carpetasLimpias.Contains(cl))
                { mejor = Math.Max(mejor, 4); comp += peso; }       // "Wood" en .../05.Texture/Wood
                else if (categoriasCarpeta.Contains(sub))
                { bool detalle = palabrasCat.Any(w => palabrasCarpetas.Contains(w));
                  // With folders "Vegetation/Big Trees", a category "Trees" whose second string is
                  // "Plants" misses the folder tests but hits "Plants", and its word "tree" is in
                  // the folders, so it gets 5.
                  mejor = Math.Max(mejor, detalle ? 5 : 3); comp += peso; }  // "Plants > Trees"
                else if (palabraNombre)
                { mejor = Math.Max(mejor, 2); comp += peso; }
            }

            // When any tier was reached, a file-name match adds 1, so rel runs from 3 to 7. Packs
            // with no tier are left out.
            int rel = mejor > 0 ? mejor + (palabraNombre ? 1 : 0) : 0;
            if (rel > 0) cand.Add((pack, rel, comp));
        }

        // Ties on relevance go to the larger summed weight, then to the pack with more models.
        return cand.OrderByDescending(x => x.rel)
                   .ThenByDescending(x => x.comp)
                   .ThenByDescending(x => x.p.Models)
                   .Take(cuantos)
                   .Select(x => x.p)
                   .ToList();
    }

    // ------------------------------------------------------------------

    private static object Salida(Pack p)
    {
        string baseUrl = Config.Actual.WebBase.TrimEnd('/');
        // A price of 0 or below shows as "Free". Otherwise it gets two decimals with a dot in any
        // culture: 12.5 → "€12.50".
        string precio = p.Price <= 0 ? "Free" : "€" + p.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        return new
        {
            id = p.Id,
            name = p.Name,
            models = p.Models,
            price = precio,
            url = baseUrl + "/packs/" + Uri.EscapeDataString(p.Id),
            portada = p.Portada.Take(4).ToList()
        };
    }

    /// <summary>Todos los packs, tal cual los da /api/packs, más la URL de su página.</summary>
    public static async Task<object> ListaAsync()
    {
        // Awaited only so that a download has finished. The output is built from _crudo, so fields
        // and elements the parsed records skip are still passed through.
        await ObtenerTodos();
        string baseUrl = Config.Actual.WebBase.TrimEnd('/');
        var listos = new List<Dictionary<string, object?>>();
        // Before any successful download this parses "[]" and returns count 0.
        using var doc = JsonDocument.Parse(_crudo);
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            var d = new Dictionary<string, object?>();
            // Clone copies each value so it stays usable after doc is disposed when the method
            // returns.
            foreach (var kv in el.EnumerateObject()) d[kv.Name] = kv.Value.Clone();
            // A url is added only when id is a string. Other objects are returned without one.
            if (d.TryGetValue("id", out var idv) && idv is JsonElement je
                && je.ValueKind == JsonValueKind.String)
                d["url"] = baseUrl + "/packs/" + Uri.EscapeDataString(je.GetString()!);
            listos.Add(d);
        }
        return new { ok = true, count = listos.Count, packs = listos };
    }

    /// <summary>Sin esperar red: lo que hay en caché ahora mismo y aún es válido.
    /// <c>null</c> si aún no ha acabado la primera descarga de toda la lista.</summary>
    public static List<object>? EnCache(string? rutaModelo)
    {
        // This call may itself start a new download when the cache has expired. The method then
        // returns null until that download completes.
        var t = ObtenerTodos();
        // A faulted task gives an empty list. A null path reaches ParaRuta, whose empty-path check
        // returns no packs.
        return !t.IsCompleted ? null : t.IsCompletedSuccessfully
            ? ParaRuta(t.Result, rutaModelo!, 3).Select(Salida).ToList()
            : new List<object>();
    }

    /// <summary>Packs para una ruta tipo "data/models/…/modelo.blend" o una carpeta.</summary>
    public static async Task<List<object>> ParaModeloAsync(string? rutaModelo)
    {
        // May wait for a running download, which the client's timeout limits to 15 seconds.
        var todos = await ObtenerTodos();
        return ParaRuta(todos, rutaModelo!, 3).Select(Salida).ToList();
    }
}
