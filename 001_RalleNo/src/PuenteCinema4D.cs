using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RalleNo;

/// <summary>
/// Conector de Velberex para Cinema 4D, <c>velberex_connector.pyp</c>: se copia a la carpeta
/// <c>plugins</c> de cada carpeta de preferencias del año
/// (<c>%APPDATA%\Maxon\Maxon Cinema 4D AAAA_XXXXXXXX\plugins</c>), que Cinema 4D carga al arrancar.
/// Se admiten las versiones desde la 2023.
/// </summary>
public static class PuenteCinema4D
{
    public const string Fichero = "velberex_connector.pyp";
    public const int AnioMin = 2023;

    /// <summary>
    /// Pruebas: VELBEREX_BETA_CINEMA4D_VERSIONES = años instalados, VELBEREX_BETA_CINEMA4D_ABIERTAS =
    /// años abiertos, VELBEREX_BETA_CINEMA4D_BASE = carpeta en lugar de %APPDATA%\Maxon. Con las dos
    /// primeras no se mira el sistema.
    /// </summary>
    private static bool ModoPruebas =>
           Environment.GetEnvironmentVariable("VELBEREX_BETA_CINEMA4D_VERSIONES") != null
        || Environment.GetEnvironmentVariable("VELBEREX_BETA_CINEMA4D_ABIERTAS") != null;

    private static string Raiz =>
        Environment.GetEnvironmentVariable("VELBEREX_BETA_CINEMA4D_BASE") is { Length: > 0 } b
            ? b
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Maxon");

    private static readonly Regex Anio4 = new(@"^\d{4}$", RegexOptions.Compiled);
    private static readonly Regex AnioEnTexto = new(@"\b(20\d{2})\b", RegexOptions.Compiled);
    private static readonly Regex CarpetaPrograma = new(@"^Maxon Cinema 4D (\d{4})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool VersionValida(string? v) =>
        v is not null && Anio4.IsMatch(v) && int.Parse(v) is var a && a >= AnioMin && a <= 2100;

    /// <summary>Las carpetas de preferencias del año (una por instalación): «Maxon Cinema 4D AAAA_id».</summary>
    private static List<string> DirsPreferencias(string version)
    {
        try
        {
            return Directory.Exists(Raiz)
                ? Directory.EnumerateDirectories(Raiz, "Maxon Cinema 4D " + version + "_*")
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
        }
        catch { return new List<string>(); }
    }

    /// <summary>Las copias del conector que hay puestas para ese año (rutas completas del .pyp).</summary>
    public static List<string> Instalados(string version) =>
        DirsPreferencias(version).Select(d => Path.Combine(d, "plugins", Fichero)).Where(File.Exists).ToList();

    /// <summary>Los años instalados, del más reciente al más antiguo.</summary>
    public static List<string> Instaladas()
    {
        var anios = new HashSet<int>();
        try
        {
            if (Environment.GetEnvironmentVariable("VELBEREX_BETA_CINEMA4D_VERSIONES") is { } falsas)
            {
                foreach (var v in falsas.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    if (VersionValida(v)) anios.Add(int.Parse(v));
            }
            else if (!ModoPruebas)
            {
                AnadeDeRegistro(anios);
                // Program Files\Maxon Cinema 4D AAAA\Cinema 4D.exe
                if (Environment.GetEnvironmentVariable("ProgramFiles") is { Length: > 0 } pf && Directory.Exists(pf))
                    foreach (var d in Directory.EnumerateDirectories(pf, "Maxon Cinema 4D *"))
                        if (CarpetaPrograma.Match(Path.GetFileName(d)) is { Success: true } m && File.Exists(Path.Combine(d, "Cinema 4D.exe")))
                            anios.Add(int.Parse(m.Groups[1].Value));
            }
        }
        catch (Exception e) { Registro.Log("Versiones de Cinema 4D: " + e.Message); }
        return anios.Where(a => a >= AnioMin && a <= 2100).OrderByDescending(a => a).Select(a => a.ToString()).ToList();
    }

    /// <summary>Los Cinema 4D del desinstalador de Windows cuya carpeta tenga «Cinema 4D.exe».</summary>
    private static void AnadeDeRegistro(HashSet<int> anios)
    {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var vista in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vista);
                using var uninstall = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall == null) continue;
                foreach (var sub in uninstall.GetSubKeyNames())
                {
                    try
                    {
                        using var k = uninstall.OpenSubKey(sub);
                        if (k?.GetValue("DisplayName") is not string n || n.IndexOf("Cinema 4D", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (k.GetValue("InstallLocation") is not string dir || !File.Exists(Path.Combine(dir.Trim().Trim('"'), "Cinema 4D.exe"))) continue;
                        if (AnioEnTexto.Match(n) is { Success: true } m) anios.Add(int.Parse(m.Groups[1].Value));
                    }
                    catch { }
                }
            }
            catch (Exception e) { Registro.Log("Registro de Cinema 4D: " + e.Message); }
        }
    }

    /// <summary>Los años abiertos ahora, por la ruta de su exe.</summary>
    public static HashSet<string> Abiertas()
    {
        try
        {
            if (Environment.GetEnvironmentVariable("VELBEREX_BETA_CINEMA4D_ABIERTAS") is { } falsas)
                return falsas.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
            var r = new HashSet<string>();
            if (ModoPruebas) return r;
            foreach (var p in Process.GetProcessesByName("Cinema 4D"))
                using (p)
                    try
                    {
                        if (Regex.Match(ProcesoRuta.De(p) ?? "", @"Cinema 4D (\d{4})", RegexOptions.IgnoreCase) is { Success: true } m)
                            r.Add(m.Groups[1].Value);
                    }
                    catch { }
            return r;
        }
        catch { return new HashSet<string>(); }
    }

    /// <summary>Pone (copia) o quita el conector en cada carpeta de preferencias del año.</summary>
    public static Task PonerAsync(string version, bool activo)
    {
        if (!VersionValida(version))
            throw new ErrorLocal(400, "PARAMETRO", "«version» debe ser como \"2024\" (2023 o posterior)");
        if (!Instaladas().Contains(version))
            throw new ErrorLocal(404, "SIN_CINEMA4D_INSTALADO", "Cinema 4D " + version + " was not found");

        var dirs = DirsPreferencias(version);
        if (activo)
        {
            var fuente = Path.Combine(AppContext.BaseDirectory, "conectores", "cinema4d", Fichero);
            if (!File.Exists(fuente))
                throw new ErrorLocal(500, "SIN_CONECTOR", "Falta conectores\\cinema4d\\velberex_connector.pyp junto a la app");
            // Las preferencias las crea Cinema 4D la primera vez que se abre.
            if (dirs.Count == 0)
                throw new ErrorLocal(404, "SIN_CINEMA4D_INSTALADO", "Open Cinema 4D " + version + " once, then try again");
            foreach (var d in dirs)
            {
                var destino = Path.Combine(d, "plugins", Fichero);
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                var tmp = destino + ".tmp";
                try { File.Copy(fuente, tmp, true); File.Move(tmp, destino, true); }
                catch { try { File.Delete(tmp); } catch { } throw; }
            }
            Registro.Log("Conector instalado en Cinema 4D " + version);
        }
        else
        {
            foreach (var f in Instalados(version)) File.Delete(f);
            Registro.Log("Conector quitado de Cinema 4D " + version);
        }
        return Task.CompletedTask;
    }
}
