namespace RalleNo;

/// <summary>
/// Tope de las cachés de miniaturas (previews y mini). El tope por defecto es
/// 1024 MB por caché; cuando se pasa, se borra lo menos usado hasta el 80 %.
///
/// Lo usado en la última hora — lo que todavía pinta el buscador — no se toca,
/// ni lo que otro proceso tiene abierto.
/// </summary>
public static class CachesDisco
{
    private const double Objetivo = 0.8;
    private static readonly TimeSpan Gracia = TimeSpan.FromHours(1);

    /// <summary>Marca de uso. El sistema de ficheros no da fecha de acceso de forma
    /// fiable; la escribimos nosotros, como mucho una vez cada 30 minutos por fichero.</summary>
    public static void Toca(string? ruta)
    {
        try
        {
            if (ruta is null) return;
            var ahora = DateTime.UtcNow;
            var ultimo = File.GetLastAccessTimeUtc(ruta);
            if (ahora - ultimo > TimeSpan.FromMinutes(30)) File.SetLastAccessTimeUtc(ruta, ahora);
        }
        catch { }
    }

    /// <summary>Cada 30 minutos: la caché que pase del tope se queda en el 80 %.</summary>
    public static void Iniciar()
    {
        Task.Run(async () =>
        {
            // 90 s: la primera limpieza no coincide con el arranque.
            await Task.Delay(TimeSpan.FromSeconds(90));
            while (true)
            {
                try
                {
                    var c = Config.Actual;
                    Limpiar(Config.Ruta("previews"), (c.PreviewsTopeMb ?? 1024) * 1024L * 1024, null);
                    Limpiar(Config.Ruta("mini"), (c.MiniTopeMb ?? 1024) * 1024L * 1024, null);
                } catch (Exception e) { Registro.Log("Caché de disco: " + e.Message); }
                await Task.Delay(TimeSpan.FromMinutes(30));
            }
        });
    }

    /// <summary>Fecha de uso: la más reciente entre la de acceso y la de escritura.</summary>
    static DateTime Uso(FileInfo f) => f.LastAccessTimeUtc > f.LastWriteTimeUtc ? f.LastAccessTimeUtc : f.LastWriteTimeUtc;

    public static (long antes, long despues, int borrados) Limpiar(string raiz, long tope, TimeSpan? gracia = null)
    {
        // Una raíz equivocada en un listado recursivo vaciaría el disco. Solo
        // dos carpetas entran: previews y mini.
        var datos = Path.GetFullPath(Config.Datos).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(raiz).TrimEnd('\\', '/');
        var nombre = Path.GetFileName(full);
        if (!(full + Path.DirectorySeparatorChar).StartsWith(datos, StringComparison.OrdinalIgnoreCase)
            || (nombre != "previews" && nombre != "mini"))
            throw new InvalidOperationException("carpeta no permitida: " + raiz);
        if (tope <= 0 || !Directory.Exists(full)) return (0, 0, 0);
        var indice = Path.Combine(full, "indice") + Path.DirectorySeparatorChar;
        var ficheros = new List<FileInfo>();
        foreach (var f in new DirectoryInfo(full).EnumerateFiles("*", SearchOption.AllDirectories))
            if ((f.Attributes & FileAttributes.ReparsePoint) == 0) ficheros.Add(f);
        var total = ficheros.Sum(f => f.Length);
        if (total <= tope) return (total, total, 0);
        var objetivo = (long)(tope * Objetivo);
        var corte = DateTime.UtcNow - (gracia ?? Gracia);
        var borrados = 0;
        var peso = total;
        foreach (var f in ficheros
            .Where(f => !f.FullName.StartsWith(indice, StringComparison.OrdinalIgnoreCase))
            .OrderBy(Uso))
        {
            if (peso <= objetivo) break;
            if (Uso(f) > corte) break;
            try { var n = f.Length; f.Delete(); peso -= n; borrados++; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Las carpetas que quedaron vacías también se quitan, de la más honda a la de arriba.
        foreach (var d in new DirectoryInfo(full).EnumerateDirectories("*", SearchOption.AllDirectories)
            .OrderByDescending(x => x.FullName.Length))
            try { if (!d.EnumerateFileSystemInfos().Any()) d.Delete(); } catch { }
        Registro.Log($"Caché {nombre}: {total / 1048576} MB > tope {tope / 1048576} MB; borrados {borrados} ficheros, quedan {peso / 1048576} MB");
        return (total, peso, borrados);
    }

    // — Autoprueba.
    public static int Autoprueba()
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });
        var fallos = 0;
        void E(bool c, string t) { Console.WriteLine((c ? "OK    " : "FALLO ") + t); if (!c) fallos++; }
        var previews = Config.Ruta("previews");
        var mini = Config.Ruta("mini");
        var modelos = Config.Ruta("modelos");
        var fuera = Path.Combine(Config.Datos, "otra");
        foreach (var d in new[] { previews, mini, modelos, fuera })
            try { Directory.Delete(d, true); } catch { }

        // 10 ficheros de 100 KB en previews (1000 KB), uno por carpeta COD, cada uno
        // con una antigüedad distinta para ordenarlos por uso.
        for (var i = 1; i <= 10; i++)
            Reciente(Path.Combine(previews, "COD" + i, "abcd1234_1_360.jpg"), 100, 100 - (i - 1) * 9);
        // El RIC que acaba de bajarse (hace 0 horas): nunca se borra, ocupe lo que ocupe.
        Reciente(Path.Combine(previews, "COD11", "abcd1234_1_360.jpg"), 100, 0);
        // El índice no se borra nunca, aunque pese.
        Reciente(Path.Combine(previews, "indice", "00.json"), 100, 500);
        // Modelos y datos fuera de la caché no cuentan al cálculo.
        Reciente(Path.Combine(modelos, "M1", "modelo.max"), 500, 900);
        Reciente(Path.Combine(fuera, "dato.bin"), 500, 900);

        var (antes, despues, n) = Limpiar(previews, 1000 * 1024L);
        E(antes == 1228800, $"mide {antes / 1024} KB antes");
        E(despues <= 800 * 1024L && n == 4, $"borra lo justo hasta el 80 % ({n} ficheros, quedan {despues / 1024} KB)");
        E(!File.Exists(Path.Combine(previews, "COD1", "abcd1234_1_360.jpg"))
            && File.Exists(Path.Combine(previews, "COD5", "abcd1234_1_360.jpg")),
            "borra los MENOS usados (el 1) y deja los más recientes (el 5)");
        E(!Directory.Exists(Path.Combine(previews, "COD1")), "quita la carpeta que quedó vacía");
        E(File.Exists(Path.Combine(previews, "COD11", "abcd1234_1_360.jpg")), "no borra lo usado en la última hora");
        E(File.Exists(Path.Combine(previews, "indice", "00.json")), "no borra el índice");
        E(File.Exists(Path.Combine(modelos, "M1", "modelo.max")) && File.Exists(Path.Combine(fuera, "dato.bin")), "no toca nada fuera de previews y mini");
        E(Limpiar(previews, 1000 * 1024L).borrados == 0, "por debajo del tope no borra nada");

        // mini: 5 ficheros en la misma carpeta; el 5, el más antiguo, queda abierto
        // como si otro proceso lo estuviera enviando.
        for (var i = 1; i <= 5; i++) Reciente(Path.Combine(mini, "0", $"{i}.jpg"), 100, 50 + i);
        using (new FileStream(Path.Combine(mini, "0", "5.jpg"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var resultado = Limpiar(mini, 300 * 1024L);
            E(File.Exists(Path.Combine(mini, "0", "5.jpg")), "no borra un fichero abierto por otro proceso (envío en curso)");
            E(resultado.borrados >= 1 && resultado.despues < 500 * 1024L, $"en mini borra los demás hasta bajar del tope ({resultado.borrados} ficheros, quedan {resultado.despues / 1024} KB)");
        }

        try { Limpiar(modelos, 1); E(false, "debe rechazar otras carpetas"); }
        catch (InvalidOperationException) { E(true, "rechaza cualquier carpeta que no sea previews ni mini"); }
        E(Limpiar(previews, 0).borrados == 0, "tope 0 = sin tope");

        Console.WriteLine($"RESUMEN fallos={fallos}");
        return fallos == 0 ? 0 : 1;
    }

    static void Reciente(string ruta, int kb, int horas)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        File.WriteAllBytes(ruta, new byte[kb * 1024]);
        File.SetLastWriteTimeUtc(ruta, DateTime.UtcNow.AddHours(-horas));
        File.SetLastAccessTimeUtc(ruta, DateTime.UtcNow.AddHours(-horas));
    }
}
