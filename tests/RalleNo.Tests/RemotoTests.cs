using System.Security.Cryptography;
using System.Text.Json;

namespace RalleNo.Tests;

/// <summary>Cuenta, descargas y servidor remoto contra el servidor sustituto (issue 4).</summary>
public class RemotoTests
{
    private static readonly Lazy<Task> Preparado = new(async () =>
    {
        ServidorPrueba.Asegurar();
        await Catalogo.CargaCompletaAsync();
        Acciones.Iniciar();
    });

    /// <summary>Servidor en marcha, catálogo bajado, sucesos de descarga enganchados y sesión iniciada.</summary>
    private static async Task Listo()
    {
        await Preparado.Value;
        ServidorPrueba.Orden("limpiar");
        await ServidorPrueba.Entrar();
    }

    private static Task<(int Estado, JsonElement Cuerpo)> Api(string metodo, string ruta, string cuerpo = null) =>
        ServidorPrueba.Api(metodo, ruta, cuerpo);

    /// <summary>La carpeta del modelo, vacía.</summary>
    private static string Limpia(string codigo, string titulo)
    {
        string dir = Resolver.DirModelo(codigo, titulo);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        return dir;
    }

    /// <summary>POST /api/descargar y espera a que acabe.</summary>
    private static async Task<Descarga> Bajar(long id, string codigo)
    {
        var (estado, cuerpo) = await Api("POST", "/api/descargar", "{\"id\":" + id + "}");
        Assert.True(estado == 200, cuerpo.ToString());
        var d = Descargas.Lista().First(x => x.Codigo == codigo && x.Formato == "max");
        Assert.Same(d.Tarea, await Task.WhenAny(d.Tarea, Task.Delay(TimeSpan.FromSeconds(90))));
        return d;
    }

    private static string Md5(string ruta)
    {
        using var md5 = MD5.Create();
        using var f = File.OpenRead(ruta);
        return string.Concat(md5.ComputeHash(f).Select(b => b.ToString("x2")));
    }

    private static string DelServidor(string codigo, string ruta) =>
        Path.Combine(Entorno.Datos, "servidor", "modelos", codigo, ruta);

    [Fact]
    public async Task EntrarEstadoYSalir()
    {
        await Listo();
        var (e, estado) = await Api("GET", "/api/estado");
        Assert.Equal(200, e);
        Assert.True(estado.GetProperty("cuenta").GetProperty("conectado").GetBoolean());
        Assert.Equal("free", estado.GetProperty("cuenta").GetProperty("plan").GetString());
        string llave = Cuenta.Token;
        Assert.Contains(llave, File.ReadAllText(Config.Ruta("cuenta.json")));

        Assert.Equal(200, (await Api("POST", "/api/cuenta/salir", "{}")).Estado);
        Assert.False(Cuenta.Conectada);
        Assert.Equal(false, Cuenta.Objeto()["conectado"]);
        using var http = new HttpClient();
        using var req = new HttpRequestMessage(HttpMethod.Get, ServidorPrueba.Url + "/v1/cuenta");
        req.Headers.Authorization = new("Bearer", llave);
        Assert.Equal(401, (int)(await http.SendAsync(req)).StatusCode);

        // Al arrancar, la llave guardada se da por buena si el servidor la acepta.
        string nueva = await ServidorPrueba.Entrar();
        Cuenta.CerrarSesionLocal();
        File.WriteAllText(Config.Ruta("cuenta.json"), "{\"key\":\"" + nueva + "\"}");
        await Cuenta.IniciarAsync();
        Assert.Equal((nueva, "free"), (Cuenta.Token, Cuenta.Plan));
    }

    [Fact]
    public async Task DescargarModeloPorTrozosYEncontrarloEnDisco()
    {
        await Listo();
        string dir = Limpia("GRANDE5", "Big sofa");
        using var fin = new CancellationTokenSource();
        var sucesos = Sucesos.Suscribir(fin.Token);
        int trozosAntes = ServidorPrueba.Vistos("GET /ficheros/GRANDE5/max/Big_sofa_corona.max");

        var d = await Bajar(1005, "GRANDE5");
        Assert.True(d.Estado == "listo", d.Error);
        Assert.Equal("Big_sofa_GRANDE5", Path.GetFileName(dir));
        Assert.True(File.Exists(Path.Combine(dir, "_LISTO")));
        foreach (var ruta in new[] { "max/Big_sofa_corona.max", "max/Big_sofa_textures.txt" })
            Assert.Equal(Md5(DelServidor("GRANDE5", ruta)), Md5(Path.Combine(dir, ruta)));
        Assert.True(ServidorPrueba.Vistos("GET /ficheros/GRANDE5/max/Big_sofa_corona.max") - trozosAntes >= 2);
        Assert.Empty(Directory.GetFiles(dir, "*.parte*", SearchOption.AllDirectories));
        var vistos = new List<string>();
        while (sucesos.TryRead(out var s)) vistos.Add(s);
        Assert.Contains(vistos, s => s.Contains("\"evento\":\"descarga\"") && s.Contains("\"id\":1005") && s.Contains("\"estado\":\"bajando\""));
        Assert.Contains(vistos, s => s.Contains("\"evento\":\"descarga\"") && s.Contains("\"id\":1005") && s.Contains("\"estado\":\"local\""));

        int enlaces = ServidorPrueba.Vistos("/v1/modelo/1005/enlaces");
        Assert.Equal("listo", (await Bajar(1005, "GRANDE5")).Estado);
        Assert.Equal(enlaces, ServidorPrueba.Vistos("/v1/modelo/1005/enlaces"));
    }

    [Fact]
    public async Task CancelarDescarga()
    {
        await Listo();
        string dir = Limpia("SILLA01", "Nordic chair");
        ServidorPrueba.Orden("pausa /v1/modelo/1001/enlaces 3000 1");
        Assert.Equal(200, (await Api("POST", "/api/descargar", "{\"id\":1001}")).Estado);
        var (e, cuerpo) = await Api("POST", "/api/cancelar", "{\"id\":1001}");
        Assert.Equal(200, e);
        Assert.True(cuerpo.GetProperty("parado").GetBoolean());
        var d = Descargas.Lista().First(x => x.Codigo == "SILLA01" && x.Formato == "max");
        Assert.Same(d.Tarea, await Task.WhenAny(d.Tarea, Task.Delay(TimeSpan.FromSeconds(30))));
        Assert.Equal("cancelada", d.Estado);
        Assert.False(File.Exists(Path.Combine(dir, "_LISTO")));
    }

    [Fact]
    public async Task UnaDescargaCortadaSeReanudaDondeSeQuedo()
    {
        await Listo();
        string dir = Limpia("VIEJO04", "Old armchair");
        const string fichero = "/ficheros/VIEJO04/max/Old_armchair_vray.max";
        long bytes = new FileInfo(DelServidor("VIEJO04", "max/Old_armchair_vray.max")).Length;
        ServidorPrueba.Orden($"fallo {fichero} 0 1");
        Assert.Equal("error", (await Bajar(1004, "VIEJO04")).Estado);
        Assert.True(File.Exists(Path.Combine(dir, "max", "Old_armchair_vray.max.kit.parte")));

        var d = await Bajar(1004, "VIEJO04");
        Assert.True(d.Estado == "listo", d.Error);
        Assert.Equal(1, ServidorPrueba.Vistos($"GET {fichero} bytes={bytes / 2}-"));
        Assert.Equal(Md5(DelServidor("VIEJO04", "max/Old_armchair_vray.max")), Md5(Path.Combine(dir, "max", "Old_armchair_vray.max")));
    }

    [Fact]
    public async Task ModeloFueraDelPlanLibreDa403()
    {
        await Listo();
        int enlaces = ServidorPrueba.Vistos("/v1/modelo/1003/enlaces");
        var (e, cuerpo) = await Api("POST", "/api/descargar", "{\"id\":1003}");
        Assert.Equal(403, e);
        Assert.Equal("PLAN", cuerpo.GetProperty("codigo").GetString());
        Assert.Equal(enlaces, ServidorPrueba.Vistos("/v1/modelo/1003/enlaces"));
    }

    [Fact]
    public async Task LimiteDelDiaTerminaLaDescargaConSuAviso()
    {
        await Listo();
        string dir = Limpia("MESA002", "Oak table");
        int enlaces = ServidorPrueba.Vistos("/v1/modelo/1002/enlaces");
        ServidorPrueba.Orden("fallo /v1/modelo/1002/enlaces 429 1 LIMITE_DIA No more downloads today (test)");
        var d = await Bajar(1002, "MESA002");
        Assert.Equal("error", d.Estado);
        Assert.Equal("LIMITE_DIA", d.CodigoError);
        Assert.Equal("No more downloads today (test)", d.Error);
        Assert.Equal("No more downloads today (test)", File.ReadAllText(Path.Combine(dir, "_ERROR")));
        Assert.Equal(enlaces + 1, ServidorPrueba.Vistos("/v1/modelo/1002/enlaces"));
    }

    [Fact]
    public async Task PrepararLlegaAlServidor()
    {
        await Listo();
        Limpia("GRANDE5", "Big sofa");
        int antes = ServidorPrueba.Vistos("POST /v1/modelo/1005/prepara");
        Assert.Equal(200, (await Api("POST", "/api/preparar", "{\"id\":1005}")).Estado);
        for (int i = 0; i < 50 && ServidorPrueba.Vistos("POST /v1/modelo/1005/prepara") == antes; i++) await Task.Delay(100);
        Assert.Equal(antes + 1, ServidorPrueba.Vistos("POST /v1/modelo/1005/prepara"));
    }

    [Fact]
    public async Task PacksDeLaWeb()
    {
        await Listo();
        var (e, cuerpo) = await Api("GET", "/api/packs");
        Assert.Equal(200, e);
        var packs = cuerpo.GetProperty("packs").EnumerateArray().ToList();
        Assert.Equal(new[] { "nordic-living", "lighting-pro" }, packs.Select(p => p.GetProperty("id").GetString()));
        Assert.Equal(ServidorPrueba.Url + "/packs/nordic-living", packs[0].GetProperty("url").GetString());
        // Una carpeta con número delante («1_Tables») es la categoría exacta del pack.
        var paraRuta = JsonSerializer.SerializeToElement(await Packs.ParaModeloAsync("furniture/1_Tables/lamp.max"));
        Assert.Equal(new[] { "nordic-living", "lighting-pro" }, paraRuta.EnumerateArray().Select(p => p.GetProperty("id").GetString()));
    }

    [Fact]
    public async Task ChatDesdeElEstadoDelServidor()
    {
        await Listo();
        Chat.Iniciar();
        for (int i = 0; i < 100 && Chat.Objeto() == null; i++) await Task.Delay(100);
        var chat = (await Api("GET", "/api/estado")).Cuerpo.GetProperty("chat");
        Assert.Equal("https://chat.sustituto.invalid/", chat.GetProperty("url").GetString());
        Assert.Equal("token-de-chat-del-sustituto", chat.GetProperty("token").GetString());
    }

    [Fact]
    public async Task SinInstalacionNoHayActualizacion()
    {
        await Listo();
        var (e, cuerpo) = await Api("POST", "/api/actualizacion/comprobar", "{}");
        Assert.Equal(200, e);
        Assert.Equal(JsonValueKind.Null, cuerpo.GetProperty("actualizacion").ValueKind);
        var (e2, cuerpo2) = await Api("POST", "/api/actualizar", "{}");
        Assert.Equal(409, e2);
        Assert.Equal("SIN_ACTUALIZACION", cuerpo2.GetProperty("codigo").GetString());
    }

    [Fact]
    public async Task ErroresDelServidor()
    {
        await Listo();
        // 429 con código, aviso y Retry-After.
        ServidorPrueba.Orden("fallo /v1/estado 429 1 CUOTA despacio");
        var e = await Assert.ThrowsAsync<ErrorServidor>(() => ServidorRemoto.GetAsync("/v1/estado"));
        Assert.Equal((429, "CUOTA", "despacio", TimeSpan.Zero), (e.Estado, e.Codigo, e.Aviso, e.Espera));
        // Sin red: Estado 0, código RED.
        string url = Environment.GetEnvironmentVariable("VELBEREX_BETA_SERVIDOR");
        Environment.SetEnvironmentVariable("VELBEREX_BETA_SERVIDOR", "http://127.0.0.1:1");
        try
        {
            e = await Assert.ThrowsAsync<ErrorServidor>(() => ServidorRemoto.GetAsync("/v1/estado"));
            Assert.Equal((0, "RED"), (e.Estado, e.Codigo));
        }
        finally { Environment.SetEnvironmentVariable("VELBEREX_BETA_SERVIDOR", url); }
    }

    [Theory]
    [InlineData("md5mal MESA002 1")]                            // md5 que no cuadra: enlaces nuevos y se baja otra vez
    [InlineData("fallo /ficheros/MESA002/max/ 404 1")]           // 404 de un fichero: se renuevan los enlaces una vez
    [InlineData("fallo /ficheros/MESA002/max/ 403 1")]           // 403 de un fichero (enlace caducado): se renuevan los enlaces
    [InlineData("fallo /v1/modelo/1002/enlaces 429 1 CUOTA")]    // servidor ocupado: se reintenta
    [InlineData("fallo /v1/modelo/1002/enlaces 0 1")]            // conexión cortada (Estado 0): se reintenta
    public async Task LaDescargaSeRecuperaDe(string fallo)
    {
        await Listo();
        string dir = Limpia("MESA002", "Oak table");
        int enlaces = ServidorPrueba.Vistos("/v1/modelo/1002/enlaces");
        ServidorPrueba.Orden(fallo);
        var d = await Bajar(1002, "MESA002");
        Assert.True(d.Estado == "listo", d.Error);
        Assert.Equal(Md5(DelServidor("MESA002", "max/Oak_table_corona.max")), Md5(Path.Combine(dir, "max", "Oak_table_corona.max")));
        Assert.Equal(enlaces + 2, ServidorPrueba.Vistos("/v1/modelo/1002/enlaces"));
    }
}
