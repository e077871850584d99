/*
 * Finds which yearly versions of the program named by NombreProceso are installed, whether one is
 * running with a usable window and whether it runs elevated, and can bring that window to the
 * foreground. Instaladas merges years taken from Program Files folder names and uninstall registry
 * entries. Proceso walks running processes by that name and keeps the first one that has a
 * top-level window from Ventana. It takes the version from the executable's folder, or else the
 * newest installed year. Setting any of three environment variables switches to a test mode where
 * scans and process handles are replaced by values read from those variables.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RalleNo;

public static class PuenteLumion
{
    /// <summary>
    /// Accepts only strings of exactly four characters that begin with 20, such as 2024; null and
    /// strings like 2024a are rejected.
    /// </summary>
    public static bool VersionValida(string v) => v != null && VersionValidaRe.IsMatch(v);
    public static readonly string[] Formatos = { "fbx" };

    private const string NombreProceso = "Lumion";
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, TOKEN_QUERY = 8;
    private const int TokenElevation = 20;
    private const uint GW_OWNER = 4;
    private const int SW_RESTORE = 9;
    /// <summary>
    /// Captures the four-digit year from names made of the process name, an optional Pro and the
    /// year, ignoring case; the \b makes a longer number such as 20245 fail to match.
    /// </summary>
    private static readonly Regex AnioEnNombre = new(@"^Lumion\s+(?:Pro\s+)?(20\d\d)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex VersionValidaRe = new(@"^20\d\d$", RegexOptions.Compiled);
    /// <summary>
    /// Captured once when the type initialises, so the simulated start time stays the same across
    /// every test-mode call to Proceso.
    /// </summary>
    private static readonly DateTime _desdeFalso = DateTime.UtcNow;
    /// <summary>
    /// True when any of the three test variables exists, whatever its value.
    /// </summary>
    private static bool ModoPruebas => Environment.GetEnvironmentVariable("VELBEREX_BETA_LUMION_VERSIONES") != null
                                    || Environment.GetEnvironmentVariable("VELBEREX_BETA_LUMION_ABIERTO") != null
                                    || Environment.GetEnvironmentVariable("VELBEREX_BETA_LUMION_ELEVADO") != null;

    /// <summary>
    /// Returns distinct years as strings, newest first. When the versions variable is set, only its
    /// valid comma-separated entries count: "2024, x,2023,2024" gives ["2024","2023"]. If only
    /// another test variable is set, nothing is scanned and the list is empty. Any exception is
    /// logged, and the years gathered before it are still returned.
    /// </summary>
    public static List<string> Instaladas()
    {
        var años = new HashSet<int>();
        try
        {
            var simulado = Environment.GetEnvironmentVariable("VELBEREX_BETA_LUMION_VERSIONES");
            if (simulado != null)
            {
                foreach (var s in simulado.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    if (VersionValida(s)) años.Add(int.Parse(s));
            }
            else if (!ModoPruebas)
            {
                AnadeDeCarpetas(años);
                AnadeDeRegistro(años);
            }
        }
        catch (Exception ex) { Registro.Log("Versiones de Lumion: " + ex.Message); }
        return años.OrderByDescending(x => x).Select(x => x.ToString()).ToList();
    }

    /// <summary>
    /// Scans both Program Files roots, deduplicated because they can be the same path. A folder
    /// counts only if its name yields a year and it holds the executable. A failure in one root is
    /// logged and the other root is still scanned.
    /// </summary>
    private static void AnadeDeCarpetas(HashSet<int> s)
    {
        foreach (var raiz in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }.Distinct())
        {
            try
            {
                if (string.IsNullOrEmpty(raiz) || !Directory.Exists(raiz)) continue;
                foreach (var dir in Directory.EnumerateDirectories(raiz, "Lumion *"))
                {
                    var m = AnioEnNombre.Match(Path.GetFileName(dir));
                    if (m.Success && File.Exists(Path.Combine(dir, "Lumion.exe"))) s.Add(int.Parse(m.Groups[1].Value));
                }
            }
            catch (Exception ex) { Registro.Log("Carpetas de Lumion: " + ex.Message); }
        }
    }

    /// <summary>
    /// Reads DisplayName from each uninstall entry in the 64-bit and 32-bit machine views and in
    /// the current user hive. Missing keys come back null and are skipped, unreadable entries are
    /// ignored one at a time, and every opened parent key is disposed in finally.
    /// </summary>
    private static void AnadeDeRegistro(HashSet<int> s)
    {
        if (!OperatingSystem.IsWindows()) return;
        var claves = new List<Microsoft.Win32.RegistryKey?>();
        try
        {
            foreach (var vista in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
                claves.Add(Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, vista)
                               .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));
            claves.Add(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));
            foreach (var padre in claves)
            {
                if (padre == null) continue;
                foreach (var nombre in padre.GetSubKeyNames())
                {
                    try { using var k = padre.OpenSubKey(nombre); if (k?.GetValue("DisplayName") is not string n) continue;
                          var m = AnioEnNombre.Match(n.Trim()); if (m.Success) s.Add(int.Parse(m.Groups[1].Value)); } catch { }
                }
            }
        }
        catch (Exception ex) { Registro.Log("Registro de Lumion: " + ex.Message); }
        finally { foreach (var k in claves) k?.Dispose(); }
    }

    /// <summary>
    /// Returns the first process with the expected name that owns a visible top-level window, or
    /// null; an exception anywhere also yields null.
    /// </summary>
    public static LumionInfo? Proceso()
    {
        try
        {
            if (ModoPruebas)
            {
                var v = Environment.GetEnvironmentVariable("VELBEREX_BETA_LUMION_ABIERTO");
                // In test mode no process is touched: the result has pid 0, the fixed start time,
                // the newest simulated year or "2026", and elevation taken from its variable.
                return v == "1" ? new LumionInfo(0, _desdeFalso, Instaladas().FirstOrDefault() ?? "2026", Elevado(0)) : null;
            }
            foreach (var p in Process.GetProcessesByName(NombreProceso))
                using (p)
                {
                    if (Ventana(p.Id) == IntPtr.Zero) continue;
                    var desde = DateTime.UtcNow;
                    // StartTime can throw for processes that cannot be queried, so the current
                    // time is kept.
                    try { desde = p.StartTime.ToUniversalTime(); } catch { }
                    var instaladas = Instaladas();
                    var versionExe = VersionDeExe(RutaExe(p.Id));
                    // The executable's folder year wins even when it is not an installed year, so
                    // exe 2023 with installed [2024] gives 2023. Only without a folder year is the
                    // newest installed year used, and with neither the process is skipped.
                    var version = (versionExe != null && instaladas.Contains(versionExe))
                        ? versionExe
                        : versionExe ?? instaladas.FirstOrDefault() ?? "";
                    if (version.Length == 0) continue;
                    return new LumionInfo(p.Id, desde, version, Elevado(p.Id));
                }
        }
        catch { }
        return null;
    }

    public static bool Abierto() => Proceso() != null;

    private static string? VersionDeExe(string? ruta)
    {
        if (string.IsNullOrEmpty(ruta)) return null;
        try
        {
            var carpeta = Path.GetFileName(Path.GetDirectoryName(ruta) ?? "");
            var m = AnioEnNombre.Match(carpeta);
            return m.Success ? m.Groups[1].Value : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The test variable decides first, with "1" meaning elevated. Otherwise the process token's
    /// elevation flag is read. If the process or token cannot be opened or queried, the process is
    /// reported as elevated, while an exception reports false. Any handles opened are closed in
    /// finally.
    /// </summary>
    public static bool Elevado(int pid)
    {
        var simulado = Environment.GetEnvironmentVariable("VELBEREX_BETA_LUMION_ELEVADO");
        if (simulado != null) return simulado == "1";
        if (ModoPruebas || pid <= 0) return false;          // las pruebas nunca abren señores procesos
        IntPtr proceso = IntPtr.Zero, token = IntPtr.Zero;
        try
        {
            proceso = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (proceso == IntPtr.Zero) return true;
            if (!OpenProcessToken(proceso, TOKEN_QUERY, out token)) return true;
            int elev;
            // This information class fills one 4-byte value that is nonzero when elevated.
            if (!GetTokenInformation(token, TokenElevation, out elev, 4, out _)) return true;
            return elev != 0;
        }
        catch { return false; }
        finally { if (token != IntPtr.Zero) CloseHandle(token); if (proceso != IntPtr.Zero) CloseHandle(proceso); }
    }

    private static string? RutaExe(int pid) => ProcesoRuta.De(pid);

    /// <summary>
    /// Walks all top-level windows and keeps the largest visible one of pid that has no owner, so
    /// windows owned by the main one are passed over. Area starts at -1 so even a zero-size window
    /// can be kept; returns zero when none qualifies.
    /// </summary>
    private static IntPtr Ventana(int pid)
    {
        IntPtr mejor = IntPtr.Zero; long area = -1;
        EnumWindows((h, _) =>
        {
            try
            {
                GetWindowThreadProcessId(h, out var vpid);
                if ((int)vpid != pid || !IsWindowVisible(h)) return true;
                if (GetWindow(h, GW_OWNER) != IntPtr.Zero) return true;
                if (!GetWindowRect(h, out var r)) return true;
                // Negative spans clamp to zero and the product is taken as long; for example, a
                // 1920 by 1080 window gives 2073600.
                long a = (long)Math.Max(0, r.R - r.L) * Math.Max(0, r.B - r.T);
                if (a > area) { area = a; mejor = h; }
            }
            catch { }
            // Returning true keeps EnumWindows going through every window.
            return true;
        }, IntPtr.Zero);
        return mejor;
    }

    /// <summary>
    /// Restores a minimised window first, then asks to bring it to the foreground. Windows may
    /// refuse, which is logged and returned as false. In test mode it only logs and reports
    /// success.
    /// </summary>
    public static bool TraerAlFrente(int pid)
    {
        try
        {
            if (ModoPruebas) { Registro.Log($"Lumion: ventana al frente (simulado en pruebas, pid {pid})"); return true; }
            var h = Ventana(pid);
            if (h == IntPtr.Zero) { Registro.Log("Lumion: no se encuentra su ventana para traerla al frente"); return false; }
            if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
            var bien = SetForegroundWindow(h);
            Registro.Log("Lumion: ventana al frente " + (bien ? "ok" : "no concedido por Windows"));
            return bien;
        }
        catch (Exception ex) { Registro.Log("Lumion: al frente: " + ex.Message); return false; }
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint acceso, bool heredar, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(IntPtr h, int flags, StringBuilder s, ref int tam);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr proceso, uint acceso, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(IntPtr token, int clase, out int info, int tam, out int devuelto);
    [DllImport("user32")] private static extern bool EnumWindows(EnumVentanasCb cb, IntPtr l);
    [DllImport("user32")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32")] private static extern IntPtr GetWindow(IntPtr h, uint cmd);
    [DllImport("user32")] private static extern bool GetWindowRect(IntPtr h, out Rc r);
    [DllImport("user32")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32")] private static extern bool SetForegroundWindow(IntPtr h);
    /// <summary>
    /// Callback shape for EnumWindows; returning false stops the enumeration.
    /// </summary>
    private delegate bool EnumVentanasCb(IntPtr h, IntPtr l);
    /// <summary>
    /// Left, top, right and bottom edges, in the order GetWindowRect fills them.
    /// </summary>
    private struct Rc { public int L, T, R, B; }
}
