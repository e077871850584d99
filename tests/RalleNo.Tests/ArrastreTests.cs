using Microsoft.Data.Sqlite;

namespace RalleNo.Tests;

public class ArrastreTests
{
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
