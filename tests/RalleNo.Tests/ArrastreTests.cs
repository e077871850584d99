using Microsoft.Data.Sqlite;

namespace RalleNo.Tests;

public class ArrastreTests
{
    [Fact]
    public async Task PrepararDropDeUnaUrlBajaElMaxDelCatalogoConSuPlan()
    {
        // --preparar-drop <url>: el RIC sale de indice.db por el nombre de su carpeta en la URL y sigue por el catálogo.
        string db = Path.Combine(Entorno.Datos, "indice-" + Guid.NewGuid().ToString("N") + ".db");
        using (var cx = new SqliteConnection("Data Source=" + db + ";Pooling=False"))
        {
            cx.Open();
            using var q = cx.CreateCommand();
            q.CommandText = """
                CREATE TABLE nombres(clave TEXT, ric TEXT, motor TEXT);
                CREATE TABLE modelos(ric TEXT, codigo TEXT, titulo TEXT, id_modelo TEXT, max_json TEXT);
                INSERT INTO nombres VALUES('oak_table_mesa002', 'ric-oak-table', 'corona'), ('desk_lamp_lampa03', 'ric-desk-lamp', 'corona');
                INSERT INTO modelos VALUES('ric-oak-table', 'MESA002', 'Oak_table', '1', '[{"file":"Oak_table_corona.max","engine":"corona"}]'),
                    ('ric-desk-lamp', 'LAMPA03', 'Desk_lamp', '2', '[{"file":"Desk_lamp_corona.max","engine":"corona"}]');
                """;
            q.ExecuteNonQuery();
        }
        ServidorPrueba.Asegurar();
        await Catalogo.CargaCompletaAsync();
        await ServidorPrueba.Entrar();
        Environment.SetEnvironmentVariable("VELBEREX_BETA_INDICE", db);
        try
        {
            Motor.Instalar();
            var (r, d, ruta) = await Task.Run(() => Arrastre.Preparar("https://example.invalid/Modelos/Oak_table_MESA002", ""));
            await d.Tarea;

            Assert.Equal(Config.Ruta("drops", "MESA002.ms"), ruta);
            string ms = File.ReadAllText(ruta);
            Assert.Contains("\"maxfile\", @\"" + Resolver.RutaMax(r) + "\"", ms);
            Assert.Contains("\"via\", @\"arrastre\"", ms);
            Assert.DoesNotContain("{{", ms);
            Assert.Equal("listo", d.Estado);
            Assert.True(File.Exists(Path.Combine(Resolver.DirModelo(r.Codigo, r.Titulo), "_LISTO")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Entorno.Datos, "servidor", "modelos", "MESA002", "max", "Oak_table_corona.max")),
                File.ReadAllBytes(Resolver.RutaMax(r)));
            Directory.Delete(Resolver.DirModelo(r.Codigo, r.Titulo), true);

            var plan = Assert.Throws<ErrorLocal>(() => Arrastre.Preparar("https://example.invalid/Modelos/Desk_lamp_LAMPA03", ""));
            Assert.Equal("PLAN", plan.Codigo);
            Assert.Equal("No se reconoce el modelo.",
                Assert.Throws<ErrorResolver>(() => Arrastre.Preparar("https://example.invalid/Modelos/Nada_NADA01", "")).Message);
        }
        finally { Environment.SetEnvironmentVariable("VELBEREX_BETA_INDICE", null); }
    }

    [Fact]
    public async Task PrepararDropIdDejaElMsDelModeloDelCatalogo()
    {
        // --preparar-drop-id <id>: un modelo solo para 3ds Max, contra el servidor sustituto.
        ServidorPrueba.Asegurar();
        await Catalogo.CargaCompletaAsync();
        await ServidorPrueba.Entrar();

        var (r, d, ruta) = await Task.Run(() => Arrastre.PrepararPorId(1004));
        await d.Tarea;

        Assert.Equal(Config.Ruta("drops", "VIEJO04.ms"), ruta);
        Assert.Contains("\"maxfile\", @\"" + Resolver.RutaMax(r) + "\"", File.ReadAllText(ruta));
        Assert.Equal(Origen.Arrastre, d.Origen);
    }

    [Fact]
    public void LaAutopruebaDeLaVentanaSaleConCero()
    {
        // --probar-diagnostico ventana
        Assert.Equal(0, Diagnostico.Autoprueba(new[] { "--probar-diagnostico", "ventana" }, 0));
    }
}
