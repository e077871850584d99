using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RalleNo;

/// <summary>
/// Puente hacia 3ds Max: una copia del script `velberex_beta_startup.ms` en scripts/startup
/// de cada carpeta de idioma del 3ds Max de un año, con la ruta del cargador del motor y
/// la del log ya puestas. Reinstalar es recopiar el script con los datos al día.
/// </summary>
public static class PuenteMax
{
    private const string Script = "velberex_beta_startup.ms";
    private static readonly Regex CarpetaVersion = new (@"^(\d{4}) - 64bit$", RegexOptions.Compiled);
    private static readonly Regex CarpetaIdioma = new (@"^[A-Za-z]{3}$", RegexOptions.Compiled);

    /// <summary>Una entrada por idioma del 3ds Max de un año (ENU, FRA, ITA…), con su estado.</summary>
    public sealed record IdiomaArranque(string Idioma, DateTime? ScriptUtc);

    private static string Raiz => Environment.GetEnvironmentVariable("VELBEREX_BETA_MAX_BASE") is { Length: > 0 } raiz
        ? raiz
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk", "3dsMax");

    private static string DirAnio(int anio) => Path.Combine(Raiz, $"{anio} - 64bit");
    private static string DirEnu(int anio) => Path.Combine(DirAnio(anio), "ENU");

    /// <summary>
    /// Las carpetas de arranque del 3ds Max de un año: la de cada idioma instalado
    /// (ENU, FRA, ITA…) con su scripts\startup. Si no hay ninguna, la de ENU.
    /// </summary>
    public static List<string> DirsArranque(int anio)
    {
        var dirs = new List<string>();
        try
        {
            if (Directory.Exists(DirAnio(anio)))
            {
                foreach (var idioma in Directory.EnumerateDirectories(DirAnio(anio))
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    if (CarpetaIdioma.IsMatch(Path.GetFileName(idioma)))
                        dirs.Add(Path.Combine(idioma, "scripts", "startup"));
            }
        }
        catch { }
        if (dirs.Count == 0) dirs.Add(Path.Combine(DirEnu(anio), "scripts", "startup"));
        return dirs;
    }

    /// <summary>Carpetas de instalación por año, según el registro (HKLM).</summary>
    private static Dictionary<int, string> InstaladasRegistro()
    {
        var carpetas = new Dictionary<int, string>();
        // Override de pruebas: lista los años indicados aunque no estén instalados.
        var forzadas = Environment.GetEnvironmentVariable("VELBEREX_BETA_MAX_VERSIONES");
        if (forzadas != null)
        {
            foreach (var t in forzadas.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (int.TryParse(t, out var y) && y >= 2018) carpetas[y] = "";
            return carpetas;
        }

        try
        {
            using var basek = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = basek.OpenSubKey(@"SOFTWARE\Autodesk\3dsMax");
            if (k == null) return carpetas;
            foreach (var sub in k.GetSubKeyNames())
            {
                var m = Regex.Match(sub, @"^(\d{2})\.0$");
                if (!m.Success) continue;
                var year = int.Parse(m.Groups[1].Value) + 1998;
                if (year < 2018) continue;
                using var vk = k.OpenSubKey(sub);
                if (vk?.GetValue("Installdir") is not string path || string.IsNullOrWhiteSpace(path)) continue;
                carpetas[year] = path;
            }
        }
        catch (Exception ex) { Registro.Log("Registro de 3ds Max: " + ex.Message); }
        return carpetas;
    }

    public static Dictionary<int, string> CarpetasInstalacion() => InstaladasRegistro();

    public static List<int> Instaladas()
    {
        var anios = new HashSet<int>(InstaladasRegistro().Keys);
        // Solo vale el año si tiene al menos una carpeta de idioma.
        try
        {
            if (Directory.Exists(Raiz))
                foreach (var dir in Directory.EnumerateDirectories(Raiz))
                {
                    var m = CarpetaVersion.Match(Path.GetFileName(dir));
                    if (m.Success && int.Parse(m.Groups[1].Value) >= 2018
                        && Directory.EnumerateDirectories(dir).Any(x => CarpetaIdioma.IsMatch(Path.GetFileName(x))))
                        anios.Add(int.Parse(m.Groups[1].Value));
                }
        }
        catch { }
        return anios.OrderBy(x => x).ToList();
    }

    /// <summary>Indica si el puente está en alguna carpeta de arranque del año.</summary>
    public static bool TienePuente(int anio)
        => DirsArranque(anio).Any(d => File.Exists(Path.Combine(d, Script)));

    /// <summary>Versión de 3ds Max a partir de la ruta del exe en marcha.</summary>
    public static int? AnioDeExe(string? exe)
    {
        if (string.IsNullOrEmpty(exe)) return null;
        var m = Regex.Match(exe, @"3ds Max (\d{4})", RegexOptions.IgnoreCase);
        if (m.Success) return int.Parse(m.Groups[1].Value);
        // Sin año en la ruta: se cruza con las carpetas de instalación del registro.
        foreach (var (anio, carpeta) in CarpetasInstalacion())
            if (carpeta.Length > 0 && exe.StartsWith(carpeta, StringComparison.OrdinalIgnoreCase)) return anio;
        return null;
    }

    /// <summary>Versiones de 3ds Max abiertas ahora mismo: el anio de cada 3dsmax.exe en marcha.</summary>
    public static HashSet<int> Abiertas()
    {
        var anios = new HashSet<int>();
        try
        {
            foreach (var p in Process.GetProcessesByName("3dsmax"))
                using (p)
                    try
                    {
                        if (AnioDeExe(ProcesoRuta.De(p)) is int a) anios.Add(a);
                    }
                    catch { }
        }
        catch { }
        return anios;
    }

    /// <summary>
    /// Versiones cuyo 3dsmax.exe bloquea el arrastre (p. ej. por ir elevado).
    /// Un proceso de año desconocido cuenta como 0.
    /// </summary>
    public static HashSet<int> AniosBloqueados()
    {
        var bloqueados = new HashSet<int>();
        try
        {
            foreach (var p in Process.GetProcessesByName("3dsmax"))
                using (p)
                    try
                    {
                        if (Permisos.BloqueaArrastre(p.Id)) bloqueados.Add(AnioDeExe(ProcesoRuta.De(p)) ?? 0);
                    }
                    catch { }
        }
        catch { }
        return bloqueados;
    }

    /// <summary>Indica si el 3ds Max de un año concreto (o, sin año, cualquiera) bloquea el arrastre.</summary>
    public static bool ArrastreBloqueado(int? anio)
    {
        var bloqueados = AniosBloqueados();
        return anio is int a ? bloqueados.Contains(a) : bloqueados.Count > 0;
    }

    public sealed record MaxAbierto(int Pid, int? Anio, DateTime? InicioUtc, bool Elevado,
        DateTime? ScriptUtc, bool? NecesitaReinicio);

    /// <summary>
    /// Procesos 3dsmax.exe vivos con su año, su hora de inicio, si van elevados y si
    /// arrancaron antes que la última copia del script del puente.
    /// </summary>
    public static List<MaxAbierto> ProcesosAbiertos()
    {
        var procesos = new List<MaxAbierto>();
        try
        {
            foreach (var p in Process.GetProcessesByName("3dsmax"))
                using (p)
                    try
                    {
                        var anio = AnioDeExe(ProcesoRuta.De(p));
                        // Su hora de arranque y su script firmado (sin ambos no hay juicio posible).
                        var inicio = ProcesoRuta.Inicio(p.Id);
                        var scriptUtc = anio is int a ? FechaScript(a) : null;
                        bool? obsoleto = inicio is DateTime i && scriptUtc is DateTime s ? i < s : null;
                        procesos.Add(new(p.Id, anio, inicio, PuenteLumion.Elevado(p.Id), scriptUtc, obsoleto));
                    }
                    catch { }
        }
        catch { }
        return procesos.OrderBy(x => x.InicioUtc ?? DateTime.MaxValue).ToList();
    }

    /// <summary>Última fecha de escritura del script del puente del año (en UTC); null si no está en ninguna carpeta de arranque.</summary>
    public static DateTime? FechaScript(int anio)
    {
        DateTime? ultima = null;
        foreach (var dir in DirsArranque(anio))
            try
            {
                var ruta = Path.Combine(dir, Script);
                if (!File.Exists(ruta)) continue;
                var f = File.GetLastWriteTimeUtc(ruta);
                if (ultima is null || f > ultima) ultima = f;
            }
            catch { }
        return ultima;
    }

    /// <summary>Cada idioma del 3ds Max del año con la fecha de script del puente en el suyo (null: sin puente en ese idioma).</summary>
    public static List<IdiomaArranque> IdiomasArranque(int anio)
    {
        var idiomas = new List<IdiomaArranque>();
        try
        {
            if (Directory.Exists(DirAnio(anio)))
                foreach (var idioma in Directory.EnumerateDirectories(DirAnio(anio))
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    if (CarpetaIdioma.IsMatch(Path.GetFileName(idioma)))
                    {
                        var ruta = Path.Combine(idioma, "scripts", "startup", Script);
                        idiomas.Add(new IdiomaArranque(Path.GetFileName(idioma),
                            File.Exists(ruta) ? File.GetLastWriteTimeUtc(ruta) : null));
                    }
        }
        catch { }
        return idiomas;
    }

    /// <summary>Indica si el paso 4 está en marcha; ahora siempre responde que no.</summary>
    public static Task<bool> Paso4EnMarchaAsync()
        => Task.FromResult(false);

    /// <summary>
    /// Monta (activo=true) o quita el puente en cada carpeta de arranque del año.
    /// Nunca mientras el paso 4 esté en marcha: 409.
    /// </summary>
    public static async Task PonerAsync(int anio, bool activo)
    {
        bool enMarcha;
        var forzado = Environment.GetEnvironmentVariable("VELBEREX_BETA_PASO4_FALSO");
        try
        {
            enMarcha = forzado is "0" or "1" ? forzado == "1"
                : await Paso4EnMarchaAsync();
        }
        catch (Exception ex)
        {
            Registro.Log("No se pudo comprobar el paso 4: " + ex.Message);
            throw new ErrorLocal(503, "PASO4_NO_COMPROBABLE", "No se pudo comprobar si el paso 4 está en marcha; no se toca nada");
        }
        if (enMarcha)
            throw new ErrorLocal(409, "PASO4", "El paso 4 está en marcha (vigila las carpetas de arranque de Max); inténtalo cuando termine");
        if (!Instaladas().Contains(anio))
            throw new ErrorLocal(404, "SIN_MAX_INSTALADO", $"No se encuentra 3ds Max {anio}");

        if (activo)
        {
            var fuente = Path.Combine(AppContext.BaseDirectory, "max", Script);
            if (!File.Exists(fuente))
                throw new ErrorLocal(500, "SIN_SCRIPT", "Falta max\\velberex_beta_startup.ms junto a la app");
            foreach (var dir in DirsArranque(anio))
            {
                var dest = Path.Combine(dir, Script);
                Directory.CreateDirectory(dir);
                // Planchado por instalación: ruta del cargador del motor y del log.
                var contenido = File.ReadAllText(fuente)
                    .Replace("{{ENGINE}}", Motor.RutaCargador)
                    .Replace("{{LOG}}", Config.Ruta("log", "engine.log"));
                try { if (File.Exists(dest) && File.ReadAllText(dest) == contenido) continue; }
                catch { }
                File.WriteAllText(dest + ".tmp", contenido, new UTF8Encoding(true));
                File.Move(dest + ".tmp", dest, true);
            }
            bool abierto = Abiertas().Contains(anio);
            Registro.Log($"Puente instalado para 3ds Max {anio}" + (abierto ? $" (había un 3ds Max {anio} abierto: no lo cargará hasta reiniciarlo o hasta soltarle un modelo)" : ""));
        }
        else
        {
            foreach (var dir in DirsArranque(anio))
            {
                var dest = Path.Combine(dir, Script);
                if (File.Exists(dest)) File.Delete(dest);
            }
            Registro.Log($"Puente quitado de 3ds Max {anio}");
        }
    }
}
