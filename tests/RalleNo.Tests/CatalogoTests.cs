using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalleNo.Tests;

// El catálogo bajado del servidor sustituto y lo que la API local hace con él.
public class CatalogoTests
{
    // ---- ayudas ----

    private static async Task<(int Estado, JsonElement Cuerpo)> Api(string metodo, string ruta, string cuerpo = null, params (string, string)[] qs)
    {
        var (estado, r) = await ApiLocal.ManejarAsync(metodo, ruta, qs.ToDictionary(x => x.Item1, x => x.Item2), cuerpo);
        return (estado, JsonSerializer.SerializeToElement(r, r.GetType()));
    }

    private static async Task<JsonElement> Get(string ruta, params (string, string)[] qs)
    {
        var (estado, r) = await Api("GET", ruta, null, qs);
        Assert.True(estado == 200, ruta + ": " + r);
        return r;
    }

    private static List<long> Ids(JsonElement lista) =>
        lista.GetProperty("modelos").EnumerateArray().Select(m => m.GetProperty("id").GetInt64()).ToList();

    private static async Task Esperar(Func<Task<bool>> hecho, string que, int segundos = 60)
    {
        for (var hasta = DateTime.UtcNow.AddSeconds(segundos); DateTime.UtcNow < hasta; await Task.Delay(100))
            if (await hecho()) return;
        Assert.Fail("no llegó: " + que + " " + JsonSerializer.Serialize(Catalogo.ObjetoEstado()));
    }

    /// <summary>El catálogo local al día con el del servidor sustituto.</summary>
    private static async Task Listo()
    {
        ServidorPrueba.Asegurar();
        await Catalogo.ComprobarAsync(false);
        Assert.True(Consultas.Basico(1001) != null, JsonSerializer.Serialize(Catalogo.ObjetoEstado()));
    }

    private static JsonNode Semilla()
    {
        string raiz = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(raiz, "stubs", "ServidorSustituto"))) raiz = Path.GetDirectoryName(raiz.TrimEnd(Path.DirectorySeparatorChar));
        return JsonNode.Parse(File.ReadAllText(Path.Combine(raiz, "stubs", "ServidorSustituto", "datos", "semilla.json")));
    }

    private static string Log() =>
        new StreamReader(new FileStream(Config.Ruta("log", "app.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd();

    // ---- los trabajos ----

    [Fact]
    public async Task ComprobarYReconstruirTraenElCatalogoDelServidor()
    {
        string url = ServidorPrueba.Asegurar();
        long remota;
        using (var http = new HttpClient())
            remota = JsonDocument.Parse(await http.GetStringAsync(url + "/v1/catalogo/version")).RootElement.GetProperty("version").GetInt64();
        int modelos = Semilla()["modelos"].AsArray().Count;

        foreach (var ruta in new[] { "/api/catalogo/comprobar", "/api/catalogo/reconstruir" })
        {
            long antes = Catalogo.Version;
            var (e, r) = await Api("POST", ruta);
            Assert.Equal(200, e);
            Assert.True(r.GetProperty("ok").GetBoolean());
            await Esperar(() => Task.FromResult(Catalogo.Version > antes), ruta);
            var cat = (await Get("/api/estado")).GetProperty("catalogo");
            Assert.Equal(remota, cat.GetProperty("version").GetInt64());
            Assert.Equal(modelos, cat.GetProperty("modelos").GetInt32());
            Assert.Equal("listo", cat.GetProperty("estado").GetString());
        }
        Assert.True(File.Exists(Config.Ruta("catalogo.db")));
    }

    [Fact]
    public async Task NavegarPorElCatalogo()
    {
        await Listo();
        var arbol = await Get("/api/arbol");
        Assert.Equal(Semilla()["modelos"].AsArray().Count, arbol.GetProperty("total").GetInt32());
        var muebles = arbol.GetProperty("categorias").EnumerateArray().Single(c => c.GetProperty("nombre").GetString() == "furniture");
        Assert.Contains(muebles.GetProperty("subcategorias").EnumerateArray(), s => s.GetProperty("nombre").GetString() == "chairs");

        Assert.Equal(new long[] { 1001, 1004 }, Ids(await Get("/api/lista", ("q", "chair"))).OrderBy(x => x));
        Assert.Equal(new long[] { 1003 }, Ids(await Get("/api/lista", ("categoria", "lighting"))));
        Assert.Equal(1002, Ids(await Get("/api/sugerencias", ("q", "oak")))[0]);

        var m = await Get("/api/modelo/1001");
        Assert.True(m.GetProperty("ok").GetBoolean());
        Assert.Equal("Nordic chair", m.GetProperty("titulo").GetString());
        Assert.Equal("SILLA01", m.GetProperty("codigo").GetString());
        Assert.True(m.GetProperty("gratis").GetBoolean());
        Assert.Contains("gltf", m.GetProperty("formatos").EnumerateArray().Select(f => f.GetString()));
        Assert.Contains(m.GetProperty("estado").GetString(), new[] { "local", "bajando", "ninguno" });
        Assert.True((bool)Consultas.Modelo(1004)["soloMax"]);   // sin /api/modelo: no lo calienta

        var similares = Ids(await Get("/api/modelo/1001/similares"));
        Assert.DoesNotContain(1001, similares);
        Assert.Contains(1002, similares);
        Assert.DoesNotContain(1003, similares);
        Assert.True((await Get("/api/modelo/1001/packs")).GetProperty("packs").ValueKind == JsonValueKind.Array);
        var imagenes = await Get("/api/modelo/1001/imagenes");
        Assert.Equal(2, imagenes.GetProperty("total").GetInt32());
        Assert.StartsWith($"http://127.0.0.1:{Config.Actual.Puerto}/mini/1001?", imagenes.GetProperty("imagenes")[1].GetProperty("url").GetString());

        foreach (var ruta in new[] { "", "/similares", "/packs", "/imagenes" })
        {
            var (e, r) = await Api("GET", "/api/modelo/999999" + ruta);
            Assert.Equal(404, e);
            Assert.Equal("NO_ENCONTRADO", r.GetProperty("codigo").GetString());
        }
    }

    [Fact]
    public async Task FavoritosFueraDelCatalogoYSuFiltro()
    {
        await Listo();
        var (e, r) = await Api("POST", "/api/favorito", "{\"id\":1002,\"valor\":true}");
        Assert.Equal(200, e);
        int n = r.GetProperty("favoritos").GetInt32();
        Assert.Equal(Usuario.ContarFavoritos(), n);
        Assert.Contains(1002L, JsonSerializer.Deserialize<long[]>(File.ReadAllText(Config.Ruta("favoritos.json"))));
        var favs = await Get("/api/lista", ("favoritos", "1"));
        Assert.Contains(1002, Ids(favs));
        Assert.All(favs.GetProperty("modelos").EnumerateArray(), x => Assert.True(x.GetProperty("favorito").GetBoolean()));
        Assert.Equal(n, favs.GetProperty("total").GetInt32());

        Assert.Equal(404, (await Api("POST", "/api/favorito", "{\"id\":999999,\"valor\":true}")).Estado);
        Assert.Equal(400, (await Api("POST", "/api/favorito", "{\"id\":1002}")).Estado);

        (e, r) = await Api("POST", "/api/favorito", "{\"id\":1002,\"valor\":false}");
        Assert.Equal(n - 1, r.GetProperty("favoritos").GetInt32());
        Assert.DoesNotContain(1002, Ids(await Get("/api/lista", ("favoritos", "1"))));
        Assert.Equal(n - 1, (await Get("/api/estado")).GetProperty("contadores").GetProperty("favoritos").GetInt32());
    }

    [Fact]
    public async Task UnaDescargaCuentaEnLaBibliotecaYSeAbre()
    {
        await Listo();
        await ServidorPrueba.Entrar();
        // Una carpeta de modelos vacía, para no depender de lo que otras pruebas bajaron.
        string antes = Config.DirModelos, nueva = Path.Combine(Entorno.Datos, "bib-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(200, (await Api("POST", "/api/ajustes", JsonSerializer.Serialize(new { carpeta = nueva }))).Estado);
        try
        {
            const string cuerpo = "{\"que\":\"modelo\",\"id\":1002}";
            var (e, r) = await Api("POST", "/api/abrir", cuerpo);
            Assert.Equal((404, "NO_DESCARGADO"), (e, r.GetProperty("codigo").GetString()));
            Assert.Equal("ninguno", (await Get("/api/modelo/1002")).GetProperty("estado").GetString());

            Assert.Equal(200, (await Api("POST", "/api/descargar", "{\"id\":1002}")).Estado);
            await Esperar(async () => Descargas.PorRic("ric-oak-table") == null
                && (await Get("/api/modelo/1002")).GetProperty("estado").GetString() == "local", "descarga");

            var estado = await Get("/api/estado");
            Assert.Equal(1, estado.GetProperty("contadores").GetProperty("descargados").GetInt32());
            Assert.Equal(1, estado.GetProperty("biblioteca").GetProperty("modelos").GetInt32());
            var bajados = await Get("/api/lista", ("descargados", "1"));
            Assert.Equal(new long[] { 1002 }, Ids(bajados));
            Assert.Equal("local", bajados.GetProperty("modelos")[0].GetProperty("estado").GetString());

            Assert.Equal(200, (await Api("POST", "/api/abrir", cuerpo)).Estado);
            Assert.Contains("[simulado] abrir carpeta: " + Path.Combine(nueva, "Oak_table_MESA002"), Log());
        }
        finally
        {
            await Api("POST", "/api/ajustes", JsonSerializer.Serialize(new { carpeta = antes }));
        }
    }

    [Fact]
    public async Task LasImagenesSalenDelServidorLocal()
    {
        string local = Servidor.Base;
        await Listo();
        var imagen = (await Get("/api/modelo/1002/imagenes")).GetProperty("imagenes")[1].GetProperty("url").GetString();
        Assert.StartsWith(local + "/mini/1002?", imagen);
        using var http = new HttpClient();
        using var rsp = await http.GetAsync(imagen);
        Assert.Equal(200, (int)rsp.StatusCode);
        Assert.Equal("image/jpeg", rsp.Content.Headers.ContentType.MediaType);
        Assert.Equal(await http.GetByteArrayAsync(ServidorPrueba.Url + "/previews/MESA002/00000000/2.jpg"), await rsp.Content.ReadAsByteArrayAsync());

        // La miniatura heredada, de assets.mini.
        string mini = await Miniaturas.ObtenerAsync(1002);
        Assert.Equal(await http.GetByteArrayAsync(Consultas.UrlMini(1002)), File.ReadAllBytes(mini));
    }

    [Fact]
    public async Task LosLogosDeMarcaSalenDelServidorLocal()
    {
        string local = Servidor.Base;
        await Listo();
        JsonElement remota = await Get("/api/modelo/1001"), propia = await Get("/api/modelo/1002");
        Assert.Equal((local + "/marca/3dsky", 23), (remota.GetProperty("logo").GetString(), remota.GetProperty("logoAlto").GetInt32()));
        Assert.Equal((local + "/marca/Humano", 16), (propia.GetProperty("logo").GetString(), propia.GetProperty("logoAlto").GetInt32()));
        Assert.Equal(JsonValueKind.Null, (await Get("/api/modelo/1003")).GetProperty("logo").ValueKind);

        // El remoto se pide una vez al servidor y después sale de Datos/marcas; el local, de marcas/ junto al exe.
        using var http = new HttpClient();
        int vistos = ServidorPrueba.Vistos("/sidebar_svg/3dsky.svg");
        byte[] svg = await http.GetByteArrayAsync(remota.GetProperty("logo").GetString());
        Assert.Equal(svg, await http.GetByteArrayAsync(remota.GetProperty("logo").GetString()));
        Assert.Equal(vistos + 1, ServidorPrueba.Vistos("/sidebar_svg/3dsky.svg"));
        Assert.Equal(await http.GetByteArrayAsync(ServidorPrueba.Url + "/sidebar_svg/3dsky.svg"), svg);
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "marcas", "humano.svg")),
            await http.GetByteArrayAsync(propia.GetProperty("logo").GetString()));
        using var otra = await http.GetAsync(local + "/marca/Lumenia");
        Assert.Equal(404, (int)otra.StatusCode);
    }

    [Fact]
    public async Task AjustesValidaTodoAntesDeAplicarYUsaLaCarpetaNueva()
    {
        var ajustes = Config.Actual.Ajustes;
        string tema = ajustes.Tema, antes = Config.DirModelos;
        var (e, r) = await Api("POST", "/api/ajustes", "{\"tema\":\"" + (tema == "oscuro" ? "claro" : "oscuro") + "\",\"motor\":\"arnold\"}");
        Assert.Equal((400, "AJUSTE_NO_VALIDO"), (e, r.GetProperty("codigo").GetString()));
        (e, r) = await Api("POST", "/api/ajustes", "{\"tema\":\"claro\",\"color\":\"rojo\"}");
        Assert.Equal((400, "AJUSTE_DESCONOCIDO"), (e, r.GetProperty("codigo").GetString()));
        Assert.Equal(tema, Config.Actual.Ajustes.Tema);

        string nueva = Path.Combine(Entorno.Datos, "otra-" + Guid.NewGuid().ToString("N"));
        try
        {
            (e, r) = await Api("POST", "/api/ajustes", JsonSerializer.Serialize(new { carpeta = nueva, orden = "az" }));
            Assert.Equal(200, e);
            Assert.Equal("az", r.GetProperty("ajustes").GetProperty("orden").GetString());
            Assert.True(Directory.Exists(nueva));
            var guardado = JsonDocument.Parse(File.ReadAllText(Config.Ruta("config.json"))).RootElement;
            Assert.Equal(nueva, guardado.GetProperty("carpeta_modelos").GetString());
            Assert.Equal(nueva, (await Get("/api/estado")).GetProperty("biblioteca").GetProperty("carpeta").GetString());
            Assert.Equal(0, (int)Biblioteca.Objeto()["modelos"]);
        }
        finally
        {
            await Api("POST", "/api/ajustes", JsonSerializer.Serialize(new { carpeta = antes, orden = ajustes.Orden == "az" ? "nuevos" : ajustes.Orden }));
        }
    }

    [Fact]
    public async Task AbrirCarpetaPaginasYPacks()
    {
        string web = Config.Actual.WebBase.TrimEnd('/');
        foreach (var (que, linea) in new[] { ("carpeta", "abrir carpeta: " + Config.DirModelos), ("planes", "abrir navegador: " + web + "/pricing"), ("perfil", "abrir navegador: " + web + "/account") })
        {
            Assert.Equal(200, (await Api("POST", "/api/abrir", "{\"que\":\"" + que + "\"}")).Estado);
            Assert.Contains("[simulado] " + linea, Log());
        }
        Assert.Equal(200, (await Api("POST", "/api/abrir", "{\"que\":\"pack\",\"url\":\"https://callalio.com/packs/p1\"}")).Estado);
        var (e, r) = await Api("POST", "/api/abrir", "{\"que\":\"pack\",\"url\":\"https://otra.example/packs/p1\"}");
        Assert.Equal((400, "URL_NO_PERMITIDA"), (e, r.GetProperty("codigo").GetString()));
    }

    // ---- las reglas ----

    [Fact]
    public async Task LaActualizacionSustituyeElCatalogoYBasicoLeePlanYRic()
    {
        await Listo();
        var semilla = Semilla();
        semilla["modelos"].AsArray().Add(new JsonObject
        {
            ["id"] = 1006, ["codigo"] = "NUEVO06", ["slug"] = "new-stool", ["title"] = "New stool", ["ric"] = "", ["tier_free"] = 0,
            ["categoria"] = "furniture", ["subcategoria"] = "stools", ["fecha"] = "2025-01-01",
        });
        string ruta = Path.Combine(Entorno.Datos, "semilla-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(ruta, semilla.ToJsonString());
        long antes = Catalogo.Version;
        try
        {
            ServidorPrueba.Orden("catalogo " + ruta);
            await Catalogo.ComprobarAsync(false);
            Assert.True(Catalogo.Version > antes);
            Assert.Equal(semilla["modelos"].AsArray().Count, (int)((Dictionary<string, object>)Catalogo.ObjetoEstado())["modelos"]);
            var nuevo = Consultas.Basico(1006);
            Assert.NotNull(nuevo);
            Assert.Null(nuevo.Value.Ric);
            Assert.False(nuevo.Value.TierFree);
            Assert.True(Consultas.Basico(1001).Value.TierFree);
            Assert.False(Consultas.Basico(1003).Value.TierFree);
            Assert.Equal("ric-desk-lamp", Consultas.Basico(1003).Value.Ric);
        }
        finally
        {
            ServidorPrueba.Orden("catalogo");
            await Catalogo.ComprobarAsync(false);
        }
        Assert.Null(Consultas.Basico(1006));
        Assert.NotNull(Consultas.Basico(1001));
    }

    [Fact]
    public async Task LaListaSigueCadaOrdenYElDelAjuste()
    {
        await Listo();
        var esperado = new Dictionary<string, long[]>
        {
            ["nuevos"] = new long[] { 1005, 1003, 1002, 1001, 1004 },
            ["recientes"] = new long[] { 1005, 1004, 1003, 1002, 1001 },
            ["az"] = new long[] { 1005, 1003, 1001, 1002, 1004 },
        };
        esperado["antiguos"] = Enumerable.Reverse(esperado["nuevos"]).ToArray();
        esperado["za"] = Enumerable.Reverse(esperado["az"]).ToArray();
        foreach (var kv in esperado)
            Assert.Equal(kv.Value, Ids(await Get("/api/lista", ("orden", kv.Key))));

        string orden = Config.Actual.Ajustes.Orden;
        try
        {
            Config.Actual.Ajustes.Orden = "za";
            Assert.Equal(esperado["za"], Ids(await Get("/api/lista")));
            Assert.Equal(new long[] { 1002, 1001 }, Ids(await Get("/api/lista", ("desde", "1"), ("n", "2"))));
        }
        finally { Config.Actual.Ajustes.Orden = orden; }
    }
}
