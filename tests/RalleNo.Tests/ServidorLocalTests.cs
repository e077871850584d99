using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace RalleNo.Tests;

// Un ServidorLocal por proceso de pruebas, en un puerto libre.
internal static class Servidor
{
    private static readonly Lazy<string> _base = new(() =>
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Config.Actual.PuertoWeb = puerto;
        new ServidorLocal().Iniciar();
        return $"http://127.0.0.1:{puerto}";
    });
    public static string Base => _base.Value;
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public static async Task<(HttpStatusCode, JsonElement)> PideAsync(HttpRequestMessage m)
    {
        using var r = await Http.SendAsync(m);
        return (r.StatusCode, JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.Clone());
    }

    public static HttpRequestMessage Pedido(HttpMethod metodo, string ruta, string origen = null)
    {
        var m = new HttpRequestMessage(metodo, Base + ruta);
        if (origen != null) m.Headers.Add("Origin", origen);
        return m;
    }
}

public class ServidorLocalTests
{
    [Fact]
    public async Task EstadoResponde()
    {
        var (estado, json) = await Servidor.PideAsync(Servidor.Pedido(HttpMethod.Get, "/api/estado"));
        Assert.Equal(HttpStatusCode.OK, estado);
        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.Equal(Program.Version, json.GetProperty("version").GetString());
        Assert.Equal(new Uri(Servidor.Base).Port, Config.Actual.Puerto);
    }

    [Fact]
    public async Task RutaDesconocida404YMetodoEquivocado405()
    {
        var (e1, j1) = await Servidor.PideAsync(Servidor.Pedido(HttpMethod.Get, "/api/no-existe"));
        Assert.Equal(HttpStatusCode.NotFound, e1);
        Assert.Equal("NO_ENCONTRADO", j1.GetProperty("codigo").GetString());
        var (e2, j2) = await Servidor.PideAsync(Servidor.Pedido(HttpMethod.Post, "/api/enlace"));
        Assert.Equal(HttpStatusCode.MethodNotAllowed, e2);
        Assert.Equal("METODO_NO_PERMITIDO", j2.GetProperty("codigo").GetString());
        var (e3, _) = await Servidor.PideAsync(Servidor.Pedido(HttpMethod.Post, "/sucesos"));
        Assert.Equal(HttpStatusCode.MethodNotAllowed, e3);
    }

    [Fact]
    public async Task UnSucesoEmitidoLlegaAlFlujo()
    {
        using var r = await Servidor.Http.SendAsync(Servidor.Pedido(HttpMethod.Get, "/sucesos"), HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", r.Content.Headers.ContentType.MediaType);
        using var lector = new StreamReader(await r.Content.ReadAsStreamAsync());
        Assert.Equal(": abierto", await lector.ReadLineAsync());
        string marca = Guid.NewGuid().ToString("N");
        Sucesos.Emitir(new { tipo = "prueba", marca, texto = "ñ<>" });
        var leer = Task.Run(async () =>
        {
            string l;
            while ((l = await lector.ReadLineAsync()) != null && !l.Contains(marca)) { }
            return l;
        });
        Assert.Same(leer, await Task.WhenAny(leer, Task.Delay(10_000)));
        string linea = await leer;
        Assert.Equal($"data: {{\"tipo\":\"prueba\",\"marca\":\"{marca}\",\"texto\":\"ñ<>\"}}", linea);
    }

    [Fact]
    public async Task SoloLosOrigenesConocidos()
    {
        var (e1, j1) = await Servidor.PideAsync(Servidor.Pedido(HttpMethod.Get, "/api/enlace", "https://ajeno.example"));
        Assert.Equal(HttpStatusCode.Forbidden, e1);
        Assert.Equal("ORIGEN_NO_PERMITIDO", j1.GetProperty("codigo").GetString());

        using var r = await Servidor.Http.SendAsync(Servidor.Pedido(HttpMethod.Options, "/api/descargar", "http://localhost:5173"));
        Assert.Equal(HttpStatusCode.NoContent, r.StatusCode);
        Assert.Equal("http://localhost:5173", r.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains(ServidorLocal.CabeceraPase, r.Headers.GetValues("Access-Control-Allow-Headers").Single());

        var (e2, _) = await Servidor.PideAsync(Servidor.Pedido(HttpMethod.Get, "/api/enlace", Config.Actual.OrigenesPermitidos[0]));
        Assert.Equal(HttpStatusCode.OK, e2);
    }

    [Fact]
    public void PuertoOcupadoFalla()
    {
        _ = Servidor.Base;
        var ocupado = new TcpListener(IPAddress.Loopback, 0);
        ocupado.Start();
        int antes = Config.Actual.PuertoWeb;
        Config.Actual.PuertoWeb = ((IPEndPoint)ocupado.LocalEndpoint).Port;
        try { Assert.ThrowsAny<Exception>(() => new ServidorLocal().Iniciar()); }
        finally { Config.Actual.PuertoWeb = antes; ocupado.Stop(); }
    }

    [Fact]
    public async Task InterfazConIndiceDeRepuesto()
    {
        _ = Servidor.Base;
        string ui = Path.Combine(AppContext.BaseDirectory, "ui");
        Directory.CreateDirectory(ui);
        File.WriteAllText(Path.Combine(ui, "index.html"), "<p>indice</p>");
        File.WriteAllText(Path.Combine(ui, "app.js"), "var a;");
        try
        {
            Assert.True(ServidorLocal.UiDisponible);
            using (var r = await Servidor.Http.GetAsync(Servidor.Base + "/app.js"))
                Assert.Equal("text/javascript", r.Content.Headers.ContentType.MediaType);
            foreach (var ruta in new[] { "/", "/modelo/12" })
                Assert.Equal("<p>indice</p>", await Servidor.Http.GetStringAsync(Servidor.Base + ruta));
        }
        finally { Directory.Delete(ui, true); }
        Assert.False(ServidorLocal.UiDisponible);
    }
}
