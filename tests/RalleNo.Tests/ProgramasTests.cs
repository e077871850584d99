using System.Diagnostics;
using System.Text.Json;

namespace RalleNo.Tests;

// Programas 3D (issue 6): conectores, programa y destino, descubrimiento con el sustituto
// stubs/Programa3D, envío, refresco de conectores, motor de 3ds Max y --probar-d5.
public class ProgramasTests : IDisposable
{
    private static readonly bool EnWindows = Path.DirectorySeparatorChar == '\\';
    private readonly string _raiz = Path.Combine(Entorno.Datos, "programas-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, string> _antes = new();
    private readonly string _elegido = Config.Actual.ProgramaElegido;

    public ProgramasTests()
    {
        Directory.CreateDirectory(_raiz);
        // Sin elección automática salvo en la prueba que la mira.
        Env("VELBEREX_BETA_SIN_AUTO", "1");
        // Ningún programa abierto de verdad: así no se miran los procesos (lento con Mono).
        foreach (var p in new[] { "BLENDER", "CINEMA4D", "UNREAL", "SKETCHUP", "MAYA", "HOUDINI", "RHINO", "REVIT" })
            Env("VELBEREX_BETA_" + p + "_ABIERTAS", "");
        Env("VELBEREX_BETA_UNITY_ABIERTOS", "");
        Env("VELBEREX_BETA_D5_ABIERTO", "0");
        Env("VELBEREX_BETA_LUMION_ABIERTO", "0");
    }

    public void Dispose()
    {
        foreach (var kv in _antes) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        Config.Actual.ProgramaElegido = _elegido;
        Config.Guardar();
        Programas.Refrescar();
    }

    private void Env(string clave, string valor)
    {
        if (!_antes.ContainsKey(clave)) _antes[clave] = Environment.GetEnvironmentVariable(clave);
        Environment.SetEnvironmentVariable(clave, valor);
    }

    private string Dir(params string[] partes)
    {
        var d = Path.Combine(new[] { _raiz }.Concat(partes).ToArray());
        Directory.CreateDirectory(d);
        return d;
    }

    internal static async Task<(int Estado, JsonElement Cuerpo)> Api(string metodo, string ruta, object cuerpo = null)
    {
        var (estado, r) = await ApiLocal.ManejarAsync(metodo, ruta, new Dictionary<string, string>(),
            cuerpo == null ? null : JsonSerializer.Serialize(cuerpo));
        return (estado, JsonDocument.Parse(JsonSerializer.Serialize(r)).RootElement.Clone());
    }

    private static async Task Espera(Func<Task<bool>> condicion, int segundos = 30)
    {
        var reloj = Stopwatch.StartNew();
        while (!await condicion())
        {
            Assert.True(reloj.Elapsed < TimeSpan.FromSeconds(segundos), "no llegó a tiempo");
            await Task.Delay(250);
        }
    }

    // Las instalaciones falsas de cada programa (variables VELBEREX_BETA_*) y dónde queda su conector.
    private List<(string Programa, string Version, string Destino)> InstalacionesFalsas()
    {
        Env("VELBEREX_BETA_BLENDER_VERSIONES", "4.2");
        Env("VELBEREX_BETA_BLENDER_BASE", Dir("blender"));
        Env("VELBEREX_BETA_CINEMA4D_VERSIONES", "2025");
        Env("VELBEREX_BETA_CINEMA4D_BASE", Dir("maxon"));
        Dir("maxon", "Maxon Cinema 4D 2025_AB12CD34");
        Env("VELBEREX_BETA_UNREAL_VERSIONES", "5.6");
        Env("VELBEREX_BETA_UNREAL_PYTHON", Path.Combine(_raiz, "ue"));
        Env("VELBEREX_BETA_SKETCHUP_PROGRAMAS", Dir("skp-prog"));
        File.WriteAllText(Path.Combine(Dir("skp-prog", "SketchUp 2025"), "SketchUp.exe"), "");
        Env("VELBEREX_BETA_SKETCHUP_BASE", Path.Combine(_raiz, "skp"));
        Env("VELBEREX_BETA_MAYA_PROGRAMAS", Dir("maya-prog"));
        File.WriteAllText(Path.Combine(Dir("maya-prog", "Maya2026", "bin"), "maya.exe"), "");
        Env("VELBEREX_BETA_MAYA_DOCS", Path.Combine(_raiz, "maya"));
        Env("VELBEREX_BETA_HOUDINI_VERSIONES", "21.0");
        Env("VELBEREX_BETA_HOUDINI_DOCS", Path.Combine(_raiz, "hou"));
        Env("VELBEREX_BETA_UNITY_VERSIONES", "6000.0.26f1");
        Dir("unity", "Packages");
        Env("VELBEREX_BETA_UNITY_ABIERTOS", "6000.0.26f1|" + Path.Combine(_raiz, "unity"));
        Programas.Refrescar();
        return new()
        {
            ("blender", "4.2", Path.Combine(_raiz, "blender", "4.2", "scripts", "startup", "velberex_connector.py")),
            ("cinema4d", "2025", Path.Combine(_raiz, "maxon", "Maxon Cinema 4D 2025_AB12CD34", "plugins", "velberex_connector.pyp")),
            ("unreal", "5.6", Path.Combine(_raiz, "ue", "init_unreal.py")),
            ("sketchup", "2025", Path.Combine(_raiz, "skp", "SketchUp 2025", "SketchUp", "Plugins", "velberex_connector.rb")),
            ("maya", "2026", Path.Combine(_raiz, "maya", "2026", "modules", "velberex_connector.mod")),
            ("houdini", "21.0", Path.Combine(_raiz, "hou", "houdini21.0", "packages", "velberex_connector.json")),
            ("unity", "6.0", Path.Combine(_raiz, "unity", "Packages", "com.callalio.connector", "package.json")),
        };
    }

    [Fact]
    public async Task InstalaYQuitaElConectorDeCadaPrograma()
    {
        foreach (var (programa, version, destino) in InstalacionesFalsas())
        {
            var (e, c) = await Api("POST", "/api/conectores/instalar", new { programa, version, activo = true });
            Assert.True(e == 200, programa + ": " + c);
            Assert.True(File.Exists(destino), programa);
            var fila = Programas.Objeto([]).First(p => (string)p["id"] == programa)["versiones"] as List<Dictionary<string, object>>;
            Assert.Equal(true, fila.First(v => (string)v["version"] == version)["conector"]);
            (e, c) = await Api("POST", "/api/conectores/instalar", new { programa, version, activo = false });
            Assert.True(e == 200, programa + ": " + c);
            Assert.False(File.Exists(destino), programa);
        }

        // 3ds Max: el script de arranque con la ruta del cargador del motor y la del log.
        Env("VELBEREX_BETA_MAX_BASE", _raiz);
        string script = Path.Combine(Dir("2026 - 64bit", "ENU"), "scripts", "startup", "velberex_beta_startup.ms");
        Assert.Equal(200, (await Api("POST", "/api/max/puente", new { anio = 2026, activo = true })).Estado);
        Assert.Contains(Motor.RutaCargador, File.ReadAllText(script));
        Assert.DoesNotContain("{{", File.ReadAllText(script));
        Assert.Equal(200, (await Api("POST", "/api/max/puente", new { anio = 2026, activo = false })).Estado);
        Assert.False(File.Exists(script));
    }

    [Fact]
    public async Task InstalarRechazaVersionProgramaYLosQueNoLlevanConector()
    {
        InstalacionesFalsas();
        var (e, c) = await Api("POST", "/api/conectores/instalar", new { programa = "blender", version = "4", activo = true });
        Assert.Equal(400, e);
        (e, c) = await Api("POST", "/api/conectores/instalar", new { programa = "photoshop", version = "2025", activo = true });
        Assert.Equal((404, "PROGRAMA_DESCONOCIDO"), (e, c.GetProperty("codigo").GetString()));
        foreach (var (programa, version) in new[] { ("d5", "2.11"), ("lumion", "2025") })
        {
            (e, c) = await Api("POST", "/api/conectores/instalar", new { programa, version, activo = true });
            Assert.Equal((409, "SIN_CONECTOR_QUE_INSTALAR"), (e, c.GetProperty("codigo").GetString()));
        }
    }

    [Fact]
    public async Task EligeProgramaYDestino()
    {
        var blender = InstalacionesFalsas()[0];
        var (e, c) = await Api("POST", "/api/programa", new { programa = "blender", version = "4.2" });
        Assert.Equal(200, e);
        Assert.True(c.GetProperty("seInstala").GetBoolean());
        Assert.True(File.Exists(blender.Destino));
        Assert.Equal(("blender", "4.2"), Conexiones.ProgramaElegido());

        (e, c) = await Api("POST", "/api/destino", new { id = "blender-1" });
        Assert.Equal((404, "SIN_CONEXION"), (e, c.GetProperty("codigo").GetString()));
        (e, c) = await Api("POST", "/api/destino", new { id = (string)null });
        Assert.Equal(200, e);
    }

    private static readonly Lazy<bool> Sondeo = new(() => { Conexiones.Iniciar(); return true; });

    /// <summary>Arranca el sustituto de un programa 3D (stubs/Programa3D).</summary>
    internal static Process ArrancaPrograma3D(string programa, string version)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "RalleNo.slnx"))) dir = dir.Parent;
        var exe = Directory.GetFiles(Path.Combine(dir!.FullName, "stubs", "Programa3D", "bin"), "Programa3D.exe", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var psi = EnWindows ? new ProcessStartInfo(exe) : new ProcessStartInfo("mono", $"\"{exe}\"");
        psi.Arguments += $" {programa} {version}";
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = psi.RedirectStandardOutput = true;
        _ = Sondeo.Value;
        return Process.Start(psi);
    }

    internal static void Para(Process p)
    {
        p.StandardInput.Close();
        if (!p.WaitForExit(5000)) p.Kill();
    }

    [Fact]
    public async Task DescubreElProgramaAbiertoLoEligeSoloYLoOlvidaAlCerrarse()
    {
        // Solo Blender instalado (y abierto, el sustituto).
        Env("VELBEREX_BETA_BLENDER_VERSIONES", "4.2");
        Env("VELBEREX_BETA_BLENDER_BASE", Dir("blender"));
        Env("VELBEREX_BETA_SIN_AUTO", "");
        Programas.Refrescar();
        Config.Actual.ProgramaElegido = "";
        Config.Guardar();
        var p = ArrancaPrograma3D("blender", "4.2");
        try
        {
            string id = "blender-" + p.Id;
            await Espera(async () => (await Api("GET", "/api/estado")).Cuerpo.GetProperty("conexiones").EnumerateArray()
                .Any(c => c.GetProperty("id").GetString() == id));
            var estado = (await Api("GET", "/api/estado")).Cuerpo;
            var version = estado.GetProperty("programas").EnumerateArray().First(x => x.GetProperty("id").GetString() == "blender")
                .GetProperty("versiones").EnumerateArray().First(v => v.GetProperty("version").GetString() == "4.2");
            Assert.True(version.GetProperty("abierto").GetBoolean());
            await Espera(() => Task.FromResult(Conexiones.ProgramaElegido() is ("blender", "4.2")));
            Assert.Equal(id, (await Api("GET", "/api/estado")).Cuerpo.GetProperty("destino").GetString());
            Assert.Equal(id, (await Api("POST", "/api/destino", new { id })).Cuerpo.GetProperty("destino").GetString());
        }
        finally { Para(p); }
        await Espera(async () => !(await Api("GET", "/api/estado")).Cuerpo.GetProperty("conexiones").EnumerateArray()
            .Any(c => c.GetProperty("programa").GetString() == "blender"));
    }

    [Fact]
    public async Task RefrescaConectoresReescribeUnaCopiaCambiada()
    {
        var puestos = InstalacionesFalsas().Where(x => x.Programa is "blender" or "cinema4d" or "unreal").ToList();
        foreach (var (programa, version, destino) in puestos)
        {
            Assert.Equal(200, (await Api("POST", "/api/conectores/instalar", new { programa, version, activo = true })).Estado);
            File.WriteAllText(destino, "VERSION = \"0.0.1\"");
        }
        RefrescaConectores.Ejecutar();
        foreach (var (programa, _, destino) in puestos)
            Assert.Contains("VERSION = \"" + ConectorApp.Version(programa) + "\"", File.ReadAllText(destino));
    }

    [Fact]
    public async Task ElInitUnrealDelUsuarioNoEsElConector()
    {
        var (programa, version, destino) = InstalacionesFalsas().Single(x => x.Programa == "unreal");
        Directory.CreateDirectory(Path.GetDirectoryName(destino));
        File.WriteAllText(destino, "import unreal\nunreal.log('mio')\n");
        byte[] propio = File.ReadAllBytes(destino);
        RefrescaConectores.Ejecutar();
        Assert.Equal(propio, File.ReadAllBytes(destino));
        var fila = Programas.Objeto([]).First(p => (string)p["id"] == programa)["versiones"] as List<Dictionary<string, object>>;
        Assert.Equal(false, fila.First(v => (string)v["version"] == version)["conector"]);
        Assert.Equal(200, (await Api("POST", "/api/conectores/instalar", new { programa, version, activo = false })).Estado);
        Assert.Equal(propio, File.ReadAllBytes(destino));
    }

    [Fact]
    public void MotorInstalarDespliegaElMotorDe3dsMaxConSuVersion()
    {
        Motor.Instalar();
        Assert.Equal("0.1.0", Motor.Version);
        Assert.True(File.Exists(Motor.RutaVersionada));
        Assert.EndsWith("velberex_engine_0.1.0.ms", Motor.RutaVersionada);
        Assert.Equal("velberex_engine_0.1.0.ms", File.ReadAllText(Config.Ruta("engine", "actual.txt")).Trim());
        Assert.True(File.Exists(Motor.RutaCargador));
        Assert.True(File.Exists(Config.Ruta("engine", "drop_template.ms")));
    }

    [Fact]
    public void ProbarD5SinDatosSale2YConDatosApuntaLoQueEncuentra()
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "RalleNo.exe");
        string casa = Dir("casa"), datos = Dir("datos-d5");
        int Corre(bool conDatos)
        {
            var psi = EnWindows ? new ProcessStartInfo(exe) : new ProcessStartInfo("mono", $"\"{exe}\"");
            psi.Arguments += " --probar-d5 importar " + Path.Combine(_raiz, "modelo.glb");
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = casa;
            psi.EnvironmentVariables["VELBEREX_BETA_D5_ABIERTO"] = "1";
            psi.EnvironmentVariables.Remove("VELBEREX_BETA_DATOS");
            if (conDatos) psi.EnvironmentVariables["VELBEREX_BETA_DATOS"] = datos;
            using var p = Process.Start(psi);
            Assert.True(p.WaitForExit(60000));
            return p.ExitCode;
        }
        Assert.Equal(2, Corre(false));
        Corre(true);
        string texto = File.ReadAllText(Path.Combine(datos, "probar_d5.txt"));
        Assert.Contains("abierta: D5Info", texto);
        Assert.Contains(EnWindows ? "RESULTADO" : "RESULTADO: D5_SOLO_WINDOWS", texto);
    }

    [Fact]
    public void ReglasDeVersionDeCadaPuente()
    {
        Assert.True(PuenteBlender.VersionValida("4.2") && PuenteBlender.VersionValida("2.80"));
        Assert.False(PuenteBlender.VersionValida("2.79") || PuenteBlender.VersionValida("4") || PuenteBlender.VersionValida(null));
        Assert.True(PuenteCinema4D.VersionValida("2023") && PuenteCinema4D.VersionValida("2026"));
        Assert.False(PuenteCinema4D.VersionValida("2022") || PuenteCinema4D.VersionValida("R26"));
        Assert.True(PuenteUnreal.VersionValida("5.5") && PuenteUnreal.VersionValida("6.0"));
        Assert.False(PuenteUnreal.VersionValida("5.4") || PuenteUnreal.VersionValida("5"));
        Assert.True(PuenteD5.VersionValida("2.11") && PuenteD5.VersionValida("2.9"));
        Assert.False(PuenteD5.VersionValida("2") || PuenteD5.VersionValida("2.11.1"));
        // Unity: 2021.3 o posterior (PuenteUnity.cs:38).
        Assert.True(PuenteUnity.VersionValida("2021.3") && PuenteUnity.VersionValida("2022.1") && PuenteUnity.VersionValida("6.0"));
        Assert.False(PuenteUnity.VersionValida("2020.3") || PuenteUnity.VersionValida("2019.4") || PuenteUnity.VersionValida("2021.2"));
    }

    private static Conexion Con(string programa, params string[] formatos) =>
        new(programa + "-1", programa, "1", 1, 1, null, "", DateTime.UtcNow,
            JsonDocument.Parse(JsonSerializer.Serialize(new { formats = formatos })).RootElement,
            DateTime.UtcNow, DateTime.UtcNow, false, DateTime.MinValue);

    [Fact]
    public void ReglasDeDestinoYFormato()
    {
        Assert.True(Con("blender", "gltf").PuedeSerDestino && Con("blender").PuedeSerDestino);
        Assert.False(Con("blender", "glb").PuedeSerDestino);
        Assert.True(Con("sketchup", "glb").PuedeSerDestino && !Con("sketchup", "gltf").PuedeSerDestino);
        Assert.True(Con("revit", "gltf").PuedeSerDestino && !Con("revit", "glb").PuedeSerDestino);
        Assert.True(Con("d5", "fbx").PuedeSerDestino && Con("lumion", "fbx").PuedeSerDestino && Con("unreal", "fbx").PuedeSerDestino);
        Assert.True(Con("3dsmax", "max").PuedeSerDestino && !Con("3dsmax", "gltf").PuedeSerDestino);
        Assert.False(Con("photoshop", "gltf").PuedeSerDestino);
        // Sin destino o con 3ds Max se pide el .max.
        Assert.Equal("max", Acciones.FormatoSiHay(null, "X"));
        Assert.Equal("max", Acciones.FormatoSiHay(Con("3dsmax", "max"), "X"));
        // Del catálogo del servidor sustituto: la mesa tiene gltf y fbx, la silla solo gltf.
        Catalogo.Value.GetAwaiter().GetResult();
        string mesa = "ric-oak-table", silla = "ric-nordic-chair";
        Assert.Equal("fbx", Acciones.FormatoSiHay(Con("cinema4d", "fbx", "gltf"), mesa));
        Assert.Equal("gltf", Acciones.FormatoSiHay(Con("cinema4d", "fbx", "gltf"), silla));
        Assert.Null(Acciones.FormatoSiHay(Con("maya", "fbx"), silla));
        Assert.Null(Acciones.FormatoSiHay(Con("lumion", "fbx"), silla));
        Assert.Equal("glb", Acciones.FormatoSiHay(Con("d5", "glb", "gltf", "fbx"), silla));
        Assert.Equal("glb", Acciones.FormatoSiHay(Con("sketchup", "glb"), silla));
        Assert.Equal("gltf", Acciones.FormatoSiHay(Con("unreal", "gltf", "fbx"), mesa));
        Assert.Equal("fbx", Acciones.FormatoSiHay(Con("unity", "fbx"), mesa));
        Assert.Equal("gltf", Acciones.FormatoSiHay(Con("revit", "gltf"), silla));
    }

    private static readonly Lazy<Task> Catalogo = new(async () =>
    {
        ServidorPrueba.Asegurar();
        await RalleNo.Catalogo.CargaCompletaAsync();
    });

    /// <summary>Blender 4.2 instalado y el sustituto abierto como destino; devuelve el proceso.</summary>
    private async Task<Process> BlenderConectado()
    {
        Env("VELBEREX_BETA_BLENDER_VERSIONES", "4.2");
        Env("VELBEREX_BETA_BLENDER_BASE", Dir("blender"));
        Programas.Refrescar();
        var p = ArrancaPrograma3D("blender", "4.2");
        string id = "blender-" + p.Id;
        await Espera(() => Task.FromResult(Conexiones.Buscar(id) != null));
        Assert.Equal(200, (await Api("POST", "/api/destino", new { id })).Estado);
        return p;
    }

    [Fact]
    public async Task EnviaUnModeloAlProgramaAbiertoHastaFusionado()
    {
        await Catalogo.Value;
        await ServidorPrueba.Entrar();
        string dir = Resolver.DirModelo("MESA002", "Oak table");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var p = await BlenderConectado();
        using var fin = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        var sucesos = Sucesos.Suscribir(fin.Token);
        try
        {
            var (e, c) = await Api("POST", "/api/enviar", new { id = 1002, punto = new[] { 1.5, 2, 0 } });
            Assert.True(e == 200, c.ToString());
            var estados = new List<string>();
            while (!estados.Contains("fusionado") && !estados.Contains("error"))
            {
                var s = JsonDocument.Parse(await sucesos.ReadAsync(fin.Token)).RootElement;
                if (s.TryGetProperty("evento", out var ev) && ev.GetString() == "envio" && s.GetProperty("id").GetInt64() == 1002)
                {
                    estados.Add(s.GetProperty("estado").GetString());
                    if (estados.Last() == "fusionado") Assert.Equal(1, s.GetProperty("objects").GetInt32());
                }
            }
            Assert.Equal(new[] { "enviando", "enviado", "fusionado" }, estados.Distinct());
        }
        finally { Para(p); }
        // El sustituto recibió el ENQUEUE con el glTF descargado.
        string salida = p.StandardOutput.ReadToEnd();
        Assert.Contains("ENQUEUE MESA002 " + Path.Combine(dir, "gltf", "Oak_table.gltf"), salida);

        // Las pruebas de descargas toman la primera MESA002 de Descargas.Lista: esta (gltf) no se queda.
        var campo = (string n) => typeof(Descargas).GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        var tareas = (Dictionary<string, Descarga>)campo("Tareas");
        lock (campo("Cerrojo"))
            foreach (var k in tareas.Where(kv => kv.Value.Codigo == "MESA002").Select(kv => kv.Key).ToList()) tareas.Remove(k);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task EnviarSinDestinoSoloMaxSinFormatoYLumionDan409()
    {
        await Catalogo.Value;
        await ServidorPrueba.Entrar();
        async Task<string> Enviar(long id)
        {
            var (e, c) = await Api("POST", "/api/enviar", new { id });
            Assert.Equal(409, e);
            return c.GetProperty("codigo").GetString();
        }
        Config.Actual.ProgramaElegido = "blender:4.2";   // elegido pero sin abrir
        Assert.Equal("SIN_DESTINO", await Enviar(1002));

        var p = await BlenderConectado();
        try
        {
            Assert.Equal("SOLO_MAX", await Enviar(1004));
            Assert.Equal("SIN_FORMATO", await Enviar(1005));
        }
        finally { Para(p); }

        Env("VELBEREX_BETA_LUMION_VERSIONES", "2025");
        Env("VELBEREX_BETA_LUMION_ABIERTO", "1");
        Programas.Refrescar();
        await Espera(() => Task.FromResult(Conexiones.Buscar("lumion-0") != null));
        Assert.Equal(200, (await Api("POST", "/api/destino", new { id = "lumion-0" })).Estado);
        Assert.Equal("SOLO_ARRASTRE", await Enviar(1002));
        Env("VELBEREX_BETA_LUMION_ABIERTO", "0");
        Programas.Refrescar();
    }
}
