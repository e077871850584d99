using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RalleNo;

/// <summary>
/// Conector de Velberex para Blender, <c>velberex_connector.py</c>: se copia a la carpeta
/// <c>scripts\startup</c> de la configuración de cada versión
/// (<c>%APPDATA%\Blender Foundation\Blender\X.Y\scripts\startup</c>), que Blender ejecuta al arrancar.
/// Se admiten las versiones desde la 2.80 (la primera que importa glTF).
/// </summary>
public static class PuenteBlender
{
    public const string Fichero = "velberex_connector.py";

    /// <summary>
    /// Pruebas: VELBEREX_BETA_BLENDER_VERSIONES = versiones instaladas («4.2,3.6»),
    /// VELBEREX_BETA_BLENDER_ABIERTAS = versiones abiertas, VELBEREX_BETA_BLENDER_BASE = carpeta
    /// en lugar de %APPDATA%\Blender Foundation\Blender. Con las dos primeras no se mira el sistema.
    /// </summary>
    private static bool ModoPruebas =>
           Environment.GetEnvironmentVariable("VELBEREX_BETA_BLENDER_VERSIONES") != null
        || Environment.GetEnvironmentVariable("VELBEREX_BETA_BLENDER_ABIERTAS") != null;

    private static string Raiz =>
        Environment.GetEnvironmentVariable("VELBEREX_BETA_BLENDER_BASE") is { Length: > 0 } b
            ? b
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Blender Foundation", "Blender");

    private static readonly Regex MayorMenor = new(@"^(\d{1,2})\.(\d{1,2})$", RegexOptions.Compiled);
    private static readonly Regex EnTexto = new(@"\b(\d{1,2})\.(\d{1,2})(?:\.\d+)*\b", RegexOptions.Compiled);
    private static readonly Regex CarpetaPrograma = new(@"^Blender (\d{1,2}\.\d{1,2})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>«X.Y» desde la 2.80.</summary>
    public static bool VersionValida(string? v)
    {
        if (v == null || MayorMenor.Match(v) is not { Success: true } m) return false;
        int mj = int.Parse(m.Groups[1].Value), mn = int.Parse(m.Groups[2].Value);
        return mj > 2 || (mj == 2 && mn >= 80);
    }

    /// <summary>La carpeta que Blender ejecuta al arrancar, en la configuración de esa versión.</summary>
    public static string DirArranque(string version) => Path.Combine(Raiz, version, "scripts", "startup");

    private static string Destino(string version) => Path.Combine(DirArranque(version), Fichero);

    public static bool TieneConector(string version) => File.Exists(Destino(version));

    /// <summary>Las versiones instaladas, de la más reciente a la más antigua.</summary>
    public static List<string> Instaladas()
    {
        var vs = new HashSet<(int, int)>();
        try
        {
            if (Environment.GetEnvironmentVariable("VELBEREX_BETA_BLENDER_VERSIONES") is { } falsas)
            {
                foreach (var v in falsas.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    Anade(v, vs);
            }
            else if (!ModoPruebas)
            {
                AnadeDeRegistro(vs);
                // Program Files\Blender Foundation\Blender X.Y\blender.exe
                if (Environment.GetEnvironmentVariable("ProgramFiles") is { Length: > 0 } pf
                    && Path.Combine(pf, "Blender Foundation") is var raiz && Directory.Exists(raiz))
                    foreach (var d in Directory.EnumerateDirectories(raiz, "Blender*"))
                        if (CarpetaPrograma.Match(Path.GetFileName(d)) is { Success: true } m && File.Exists(Path.Combine(d, "blender.exe")))
                            Anade(m.Groups[1].Value, vs);
            }
        }
        catch (Exception e) { Registro.Log("Versiones de Blender: " + e.Message); }
        return vs.OrderByDescending(x => x).Select(x => $"{x.Item1}.{x.Item2}").Where(VersionValida).ToList();
    }

    private static void Anade(string texto, HashSet<(int, int)> vs)
    {
        if (EnTexto.Match(texto) is { Success: true } m)
            vs.Add((int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)));
    }

    /// <summary>Los Blender del desinstalador de Windows cuya carpeta tenga blender.exe.</summary>
    private static void AnadeDeRegistro(HashSet<(int, int)> vs)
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
                        if (k?.GetValue("DisplayName") is not string n || !n.Trim().StartsWith("Blender", StringComparison.OrdinalIgnoreCase)) continue;
                        if (k.GetValue("InstallLocation") is not string dir || !File.Exists(Path.Combine(dir.Trim().Trim('"'), "blender.exe"))) continue;
                        Anade(k.GetValue("DisplayVersion") as string ?? n, vs);
                    }
                    catch { }
                }
            }
            catch (Exception e) { Registro.Log("Registro de Blender: " + e.Message); }
        }
    }

    /// <summary>Las versiones abiertas ahora, por la carpeta de su blender.exe.</summary>
    public static HashSet<string> Abiertas()
    {
        try
        {
            if (Environment.GetEnvironmentVariable("VELBEREX_BETA_BLENDER_ABIERTAS") is { } falsas)
                return falsas.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
            var r = new HashSet<string>();
            if (ModoPruebas) return r;
            foreach (var p in Process.GetProcessesByName("blender"))
                using (p)
                    try
                    {
                        var dir = Path.GetFileName(Path.GetDirectoryName(ProcesoRuta.De(p) ?? "") ?? "");
                        if (CarpetaPrograma.Match(dir) is { Success: true } m) r.Add(m.Groups[1].Value);
                    }
                    catch { }
            return r;
        }
        catch { return new HashSet<string>(); }
    }

    /// <summary>Pone (copia) o quita el conector de la carpeta de arranque de esa versión.</summary>
    public static Task PonerAsync(string version, bool activo)
    {
        if (!VersionValida(version))
            throw new ErrorLocal(400, "PARAMETRO", "«version» debe ser como \"4.2\" (2.80 o posterior)");
        if (!Instaladas().Contains(version))
            throw new ErrorLocal(404, "SIN_BLENDER_INSTALADO", "Blender " + version + " was not found");

        var destino = Destino(version);
        if (activo)
        {
            var fuente = Path.Combine(AppContext.BaseDirectory, "conectores", "blender", Fichero);
            if (!File.Exists(fuente))
                throw new ErrorLocal(500, "SIN_CONECTOR", "Falta conectores\\blender\\velberex_connector.py junto a la app");
            Directory.CreateDirectory(DirArranque(version));
            var tmp = destino + ".tmp";
            try { File.Copy(fuente, tmp, true); File.Move(tmp, destino, true); }
            catch { try { File.Delete(tmp); } catch { } throw; }
            Registro.Log("Conector instalado en Blender " + version);
        }
        else
        {
            if (File.Exists(destino)) File.Delete(destino);
            Registro.Log("Conector quitado de Blender " + version);
        }
        return Task.CompletedTask;
    }
}
