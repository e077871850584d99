using System.Text.Json;

namespace RalleNo.Tests;

public class ConfigTests
{
    [Fact]
    public void CargarMigraElPuertoAntiguoYGuarda()
    {
        string cfg = Config.Ruta("config.json");
        File.WriteAllText(cfg, "{\"puerto_web\": " + Config.PuertoAntiguo + ", \"servidor\": \"http://127.0.0.1:1/\"}");
        Config.Cargar();
        Assert.Equal(Config.PuertoPorDefecto, Config.Actual.PuertoWeb);
        Assert.Equal(Config.PuertoPorDefecto, JsonDocument.Parse(File.ReadAllText(cfg)).RootElement.GetProperty("puerto_web").GetInt32());
        Assert.Equal("http://127.0.0.1:1/", Config.Actual.Servidor);
        File.Delete(cfg);
        Config.Cargar();
        Assert.True(File.Exists(cfg));
        Assert.Equal(Config.PuertoPorDefecto, Config.Actual.PuertoWeb);
        Assert.Equal(Entorno.Datos, Config.Datos);
    }
}
