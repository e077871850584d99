namespace RalleNo.Tests;

// Este proceso de pruebas es la primera copia para su carpeta de datos (una vez por proceso).
internal static class Primera
{
    private static readonly Lazy<bool> _adquirida = new(() => InstanciaUnica.Adquirir(null, false));
    public static bool Adquirida => _adquirida.Value;
}

public class InstanciaUnicaTests
{
    [Fact]
    public async Task LaSegundaCopiaPasaElModeloALaPrimeraYSale()
    {
        Assert.True(Primera.Adquirida);
        long id = 700_000 + new Random().Next(1000);
        using var fin = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var pagina = Sucesos.Suscribir(fin.Token);

        var (codigo, _) = Exe.Ejecutar("obradex://model/" + id);
        Assert.Equal(0, codigo);

        string esperado = $"{{\"tipo\":\"abrir_modelo\",\"id\":{id}}}";
        while (await pagina.WaitToReadAsync(fin.Token))
            if (pagina.TryRead(out var texto) && texto == esperado) break;
        Assert.False(fin.IsCancellationRequested);
        Assert.False(EnlaceApp.HayEntregaPendiente());
        Assert.Contains("Ya hay otra callalio abierta", File.ReadAllText(Config.Ruta("log", "app.log")));
        fin.Cancel();   // la escucha deja de contar en Sucesos.Conexiones
    }
}
