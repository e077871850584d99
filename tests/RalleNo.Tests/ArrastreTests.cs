using System.Diagnostics;
using Microsoft.Data.Sqlite;

namespace RalleNo.Tests;

public class ArrastreTests
{
    private static readonly Lazy<Task> Catalogo = new(() => { ServidorPrueba.Asegurar(); return RalleNo.Catalogo.CargaCompletaAsync(); });

    /// <summary>Servidor sustituto en marcha, catálogo bajado y sesión iniciada.</summary>
    internal static async Task Listo()
    {
        await Catalogo.Value;
        await ServidorPrueba.Entrar();
    }

    /// <summary>Arranca el sustituto de un programa 3D y lo hace destino.</summary>
    internal static async Task<Process> Destino(string programa, string version)
    {
        var p = ProgramasTests.ArrancaPrograma3D(programa, version);
        var reloj = Stopwatch.StartNew();
        while ((await ServidorPrueba.Api("POST", "/api/destino", $"{{\"id\":\"{programa}-{p.Id}\"}}")).Estado != 200)
        {
            Assert.True(reloj.Elapsed < TimeSpan.FromSeconds(20), "no aparece " + programa);
            await Task.Delay(250);
        }
        return p;
    }

    internal static async Task Quita(Process p)
    {
        ProgramasTests.Para(p);
        await ServidorPrueba.Api("POST", "/api/destino", "{\"id\":null}");
    }

    [Fact]
    public async Task PrepararDropIdParaRhinoDejaLaOrden3dskyhub()
    {
        // --preparar-drop-id <id> con Rhino de destino: la orden que lee su conector al soltarla.
        await Listo();
        var p = await Destino("rhino", "9");
        try
        {
            var (r, d, ruta) = await Task.Run(() => Arrastre.PrepararPorId(1001));

            Assert.Equal(Config.Ruta("drops", "SILLA01.3dskyhub"), ruta);
            var lineas = File.ReadAllLines(ruta);
            string dir = Resolver.DirModelo(r.Codigo, r.Titulo);
            Assert.Equal("VELBEREX 1 ENQUEUE", lineas[0]);
            Assert.Equal("END", lineas.Last());
            Assert.Contains("file=" + Descargas.RutaPrincipal(dir, d.Principal), lineas);
            Assert.Contains("ready=" + Path.Combine(dir, "_LISTO_glb"), lineas);
            Assert.Contains("via=arrastre", lineas);
            Assert.Equal(Origen.Arrastre, d.Origen);
            await d.Tarea;
        }
        finally { await Quita(p); }
    }

    [Fact]
    public void PrepararDropDeUnaUrlDejaElMsConLosCamposDelEnqueue()
    {
        // --preparar-drop <url>: el modelo sale de indice.db por el nombre de su carpeta en la URL.
        string db = Path.Combine(Entorno.Datos, "indice-" + Guid.NewGuid().ToString("N") + ".db");
        using (var cx = new SqliteConnection("Data Source=" + db + ";Pooling=False"))
        {
            cx.Open();
            using var q = cx.CreateCommand();
            q.CommandText = """
                CREATE TABLE nombres(clave TEXT, ric TEXT, motor TEXT);
                CREATE TABLE modelos(ric TEXT, codigo TEXT, titulo TEXT, id_modelo TEXT, max_json TEXT);
                INSERT INTO nombres VALUES('silla_roja_arr1', 'ric-arr1', 'corona');
                INSERT INTO modelos VALUES('ric-arr1', 'ARR1', 'Silla_Roja', '1', '[{"file":"Silla_Roja.max","engine":"corona"}]');
                """;
            q.ExecuteNonQuery();
        }
        Environment.SetEnvironmentVariable("VELBEREX_BETA_INDICE", db);
        try
        {
            Motor.Instalar();
            var (r, d, ruta) = Arrastre.Preparar("https://modelos.invalid/Modelos/Silla_Roja_ARR1", "");
            Descargas.Cancelar(r.Ric);

            Assert.Equal(Config.Ruta("drops", "ARR1.ms"), ruta);
            string ms = File.ReadAllText(ruta);
            Assert.Contains("\"maxfile\", @\"" + Resolver.RutaMax(r) + "\"", ms);
            Assert.Contains("\"ready\", @\"" + Path.Combine(Resolver.DirModelo("ARR1"), "_LISTO") + "\"", ms);
            Assert.Contains("\"via\", @\"arrastre\"", ms);
            Assert.DoesNotContain("{{", ms);
            Assert.Equal(Origen.Arrastre, d.Origen);
        }
        finally { Environment.SetEnvironmentVariable("VELBEREX_BETA_INDICE", null); }
    }

    [Fact]
    public void LaAutopruebaDeLaVentanaSaleConCero()
    {
        // --probar-diagnostico ventana
        Assert.Equal(0, Diagnostico.Autoprueba(new[] { "--probar-diagnostico", "ventana" }, 0));
    }
}
