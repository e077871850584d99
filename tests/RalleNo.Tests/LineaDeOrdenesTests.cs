using System.Diagnostics;

namespace RalleNo.Tests;

// Corre el RalleNo.exe compilado (copiado junto a las pruebas) con mono, como un proceso aparte.
internal static class Exe
{
    public static (int Salida, string Texto) Ejecutar(params string[] args)
    {
        var psi = new ProcessStartInfo("mono")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.Arguments = "\"" + Path.Combine(AppContext.BaseDirectory, "RalleNo.exe") + "\" "
            + string.Join(" ", args.Select(a => "\"" + a + "\""));
        psi.EnvironmentVariables["VELBEREX_BETA_DATOS"] = Entorno.Datos;
        psi.EnvironmentVariables["VELBEREX_BETA_NO_ABRIR"] = "1";
        using var p = Process.Start(psi)!;
        var error = p.StandardError.ReadToEndAsync();
        string texto = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60_000), "RalleNo.exe no terminó");
        return (p.ExitCode, texto + error.Result);
    }
}

public class LineaDeOrdenesTests
{
    // --probar-enlace va antes de la comprobación de copia única: responde aunque esta
    // prueba tenga ya la carpeta de datos.
    [Theory]
    [InlineData("obradex://model/123", 2, "Modelo 123 [obradex://model/123]")]
    [InlineData("obradex://open", 1, "Abrir 0 [obradex://open]")]
    [InlineData("obradex://model/0", 0, "Invalido 0 [obradex://model/0]")]
    public void ProbarEnlaceDiceElTipoYSaleConEl(string enlace, int salida, string linea)
    {
        Assert.True(Primera.Adquirida);
        var (codigo, texto) = Exe.Ejecutar("--probar-enlace", enlace);
        Assert.Equal(salida, codigo);
        Assert.Equal(linea, texto.Trim());
    }
}
