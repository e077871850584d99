using System.Diagnostics;
using System.Text.Json;

namespace RalleNo.Tests;

public class InformesTests
{
    private static readonly Dictionary<string, string> SinQs = new();

    /// <summary>La app compilada con mono, con una carpeta de datos propia.</summary>
    private static (int Rc, string Salida, string Datos) Ejecuta(params string[] args)
    {
        string datos = Path.Combine(Path.GetTempPath(), "ralleno-informes-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(datos);
        ProcessStartInfo psi = new("mono", string.Join(" ", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalleNo.exe") }.Concat(args.Select(a => a.Replace("{datos}", datos))).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.EnvironmentVariables["VELBEREX_BETA_DATOS"] = datos;
        using Process p = Process.Start(psi);
        Task<string> error = p.StandardError.ReadToEndAsync();
        string salida = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000));
        return (p.ExitCode, salida + error.Result, datos);
    }

    private static async Task<(int Estado, JsonElement Json)> Api(string metodo, string ruta, object cuerpo = null)
    {
        var (estado, respuesta) = await ApiLocal.ManejarAsync(metodo, ruta, SinQs, cuerpo == null ? null : JsonSerializer.Serialize(cuerpo));
        return (estado, JsonSerializer.SerializeToElement(respuesta, respuesta.GetType()));
    }

    [Theory]
    [InlineData("limpieza", 0, "RESUMEN fallos=0")]
    [InlineData("paquete|{datos}/p", 0, "texto=")]
    [InlineData("paquete|{datos}/p|100", 1, "tope=100")]
    [InlineData("sindestino|{datos}/p", 0, "gz=")]
    [InlineData("ejemplo|{datos}/p", 0, "lineas=")]
    [InlineData("otro", 2, "modos: limpieza")]
    public void ProbarDiagnosticoDaSuResumenYSuSalida(string modo, int rc, string linea)
    {
        var r = Ejecuta(new[] { "--probar-diagnostico" }.Concat(modo.Split('|')).ToArray());
        Assert.Equal(rc, r.Rc);
        Assert.Contains(linea, r.Salida);
        if (modo.StartsWith("paquete") || modo.StartsWith("sindestino") || modo.StartsWith("ejemplo"))
            Assert.True(File.Exists(Path.Combine(r.Datos, "p", "diagnostico.txt.gz")));
    }

    [Fact]
    public void ProbarCacheDaSusLineasEnSuCarpeta()
    {
        var r = Ejecuta("--probar-cache");
        Assert.Contains("OK    mide 1200 KB antes", r.Salida);
        // En Linux un fichero abierto se puede borrar: ese caso (Windows) es el único que falla bajo mono.
        string[] fallos = r.Salida.Split('\n').Where(l => l.StartsWith("FALLO")).ToArray();
        Assert.All(fallos, l => Assert.Contains("fichero abierto por otro proceso", l));
        Assert.Contains($"RESUMEN fallos={fallos.Length}", r.Salida);
        Assert.Equal(fallos.Length == 0 ? 0 : 1, r.Rc);
    }

    /// <summary>Sesión en el servidor sustituto; la web (W) de nuevo en él: otra prueba recarga config.json sin web_base.</summary>
    private static async Task<string> Entrar()
    {
        string llave = await ServidorPrueba.Entrar();
        Config.Actual.WebBase = ServidorPrueba.Url;
        return llave;
    }

    [Fact]
    public async Task InformeConCuentaSeEnvia()
    {
        await Entrar();
        int antes = ServidorPrueba.Vistos("POST /api/plugin/report");
        var (estado, j) = await Api("POST", "/api/informe", new { texto = "no baja el modelo", contexto = new { codigo = "SIN_FUENTE", modelo = "MVC8RJN" } });
        Assert.Equal(200, estado);
        Assert.True(j.GetProperty("sent").GetBoolean());
        Assert.StartsWith("SUS-", j.GetProperty("reference").GetString());
        Assert.Equal(antes + 1, ServidorPrueba.Vistos("POST /api/plugin/report"));
    }

    [Fact]
    public async Task InformeSinCuentaSeGuardaYSeEnviaAlEntrar()
    {
        // Una llave que el servidor ya no acepta (401) y luego sin cuenta: los dos se guardan.
        string llave = await Entrar();
        using (HttpClient http = new())
        using (HttpRequestMessage req = new(HttpMethod.Delete, ServidorPrueba.Url + "/v1/sesion"))
        {
            req.Headers.Authorization = new("Bearer", llave);
            (await http.SendAsync(req)).EnsureSuccessStatusCode();
        }
        int pendientes = Informes.Pendientes();
        foreach (string texto in new[] { "llave caducada", "sin cuenta" })
        {
            var (estado, j) = await Api("POST", "/api/informe", new { texto, adjuntar_log = false });
            Assert.Equal(200, estado);
            Assert.True(j.GetProperty("savedLocally").GetBoolean());
            Assert.Equal("sin_cuenta", j.GetProperty("reason").GetString());
            Assert.False(Cuenta.Conectada);
        }
        Assert.Equal(pendientes + 2, Informes.Pendientes());

        int antes = ServidorPrueba.Vistos("POST /api/plugin/report");
        await Entrar();
        for (int i = 0; i < 100 && Informes.Pendientes() > 0; i++) await Task.Delay(100);
        Assert.Equal(0, Informes.Pendientes());
        Assert.True(ServidorPrueba.Vistos("POST /api/plugin/report") >= antes + 2);
    }

    [Fact]
    public async Task ImagenesDeMasODemasiadoGrandesSeRechazan()
    {
        string png = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0 });
        var (muchas, j1) = await Api("POST", "/api/informe", new { texto = "x", imagenes = Enumerable.Repeat(png, Informes.MaxImagenes + 1).ToArray() });
        Assert.Equal(400, muchas);
        Assert.Contains("DEMASIADAS_IMAGENES", j1.ToString());
        var (grande, j2) = await Api("POST", "/api/informe", new { texto = "x", imagenes = new[] { Convert.ToBase64String(new byte[Informes.MaxImagenBytes + 1]) } });
        Assert.Equal(413, grande);
        Assert.Contains("IMAGEN_GRANDE", j2.ToString());
    }

    [Fact]
    public async Task VistaQuitaLosDatosPersonales()
    {
        string perfil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Registro.Log($"abriendo {Path.Combine(perfil, "escena.max")} para vista.prueba@correo.example");
        var (estado, j) = await Api("POST", "/api/informe/vista", new { contexto = new { codigo = "SIN_DESTINO", error = "escribe a vista.prueba@correo.example" } });
        Assert.Equal(200, estado);
        string vista = j.GetProperty("diagnosticPreview").GetString();
        Assert.Contains("abriendo <perfil>", vista);
        Assert.Contains("<email>", vista);
        Assert.DoesNotContain("vista.prueba", vista);
        Assert.DoesNotContain(perfil + Path.DirectorySeparatorChar, vista);
    }

    [Fact]
    public async Task CierreDiceCaidaTrasUnaSesionSinCerrar()
    {
        File.WriteAllText(Config.Ruta("sesion.abierta"), "sesión anterior");
        Diagnostico.SesionIniciar();
        var (estado, j) = await Api("GET", "/api/informe/cierre");
        Assert.Equal(200, estado);
        Assert.True(j.GetProperty("caida").GetBoolean());
        Assert.False((await Api("GET", "/api/informe/cierre")).Json.GetProperty("caida").GetBoolean());
    }

    [Fact]
    public void LimpiaQuitaLoPersonalYDejaLoDemas()
    {
        string perfil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        (string Entrada, string Esperado)[] casos =
        [
            (Path.Combine(perfil, "a.max"), "<perfil>" + Path.DirectorySeparatorChar + "a.max"),
            (@"C:\Users\Ana Perez\AppData\x.log", @"C:\Users\<usuario>\AppData\x.log"),
            (@"""C:\\Users\\ana\\x""", @"""C:\\Users\\<usuario>\\x"""),
            ("/home/ana/a.fbx", "/home/<usuario>/a.fbx"),
            ($"de {Environment.UserName} en {Environment.MachineName}.", "de <usuario> en <equipo>."),
            ("mail ana.perez@correo.example.com.", "mail <email>."),
            ("Authorization: Bearer abc.DEF-12_x=", "Authorization: Bearer <llave>"),
            ("https://h/f?a=1&token=s3c&X-Amz-Signature=ab12#x", "https://h/f?a=1&token=<oculto>&X-Amz-Signature=<oculto>#x"),
            ("MVC8RJN 5d41402abc4b2a76b9719d911017c592\nlínea 2\r\n", "MVC8RJN 5d41402abc4b2a76b9719d911017c592\nlínea 2\r\n"),
            (null, ""),
        ];
        foreach (var (entrada, esperado) in casos)
        {
            Assert.Equal(esperado, Limpieza.Limpia(entrada));
            Assert.Equal(esperado, Limpieza.Limpia(Limpieza.Limpia(entrada)));
        }
    }
}
