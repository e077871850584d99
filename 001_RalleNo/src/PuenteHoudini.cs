using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RalleNo;

/// <summary>
/// Installs the velberex_connector into Houdini's user directory for a given version, and
/// detects which Houdini versions are installed (registry and Program Files) and which are open.
/// </summary>
public static class PuenteHoudini
{
    public const string Fichero = "velberex_connector.py";
    public const string Paquete = "velberex_connector.json";
    public const string Subcarpeta = "velberex_connector";

    // Houdini 20.5 is the minimum.
    public const int MayorMin = 20;
    public const int MenorMin = 5;

    /// <summary>
    /// FOR TESTS: with these variables we do not touch the registry or Program Files, so
    /// the tests can simulate "houdini 22.0 installed, 21.0 open" in any machine:
    ///   VELBEREX_BETA_HOUDINI_VERSIONES=22.0,21.0     versions returned as installed
    ///   VELBEREX_BETA_HOUDINI_ABIERTAS=21.0           versions open (empty: ninguno)
    /// Unset in production.
    /// </summary>
    private static bool ModoPruebas =>
           Environment.GetEnvironmentVariable("VELBEREX_BETA_HOUDINI_VERSIONES") != null
        || Environment.GetEnvironmentVariable("VELBEREX_BETA_HOUDINI_ABIERTAS") != null;

    public static readonly string[] Formatos = { "gltf", "glb" };
    private static readonly Regex MayorMenor = new(@"^(\d{1,2})\.(\d{1,2})$", RegexOptions.Compiled);
    private static readonly Regex EnRuta    = new(@"\\Houdini (\d{1,2})\.(\d{1,2})(?:\.\d+)*\\",
                                                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Accepts "major.minor" versions from 20.5 upwards.</summary>
    public static bool VersionValida(string v)
    {
        if (v == null || MayorMenor.Match(v) is not { Success: true } m) return false;
        int mj = int.Parse(m.Groups[1].Value), mn = int.Parse(m.Groups[2].Value);
        return (mj > MayorMin || (mj == MayorMin && mn >= MenorMin)) && mj <= 99;
    }

    // ---- User directory --------------------------------------------------------

    /// <summary>
    /// Houdini's user preferences directory for that version.
    /// VELBEREX_BETA_HOUDINI_DOCS (tests) points it to a sandbox; otherwise HOUDINI_USER_PREF_DIR
    /// with __HVER__ replaced by the version; otherwise Documents\houdiniX.Y.
    /// </summary>
    public static string DirUsuario(string version)
    {
        string sandbox = Environment.GetEnvironmentVariable("VELBEREX_BETA_HOUDINI_DOCS");
        if (!string.IsNullOrEmpty(sandbox)) return Path.Combine(sandbox, "houdini" + version);

        string declarada = Environment.GetEnvironmentVariable("HOUDINI_USER_PREF_DIR");
        if (!string.IsNullOrEmpty(declarada))
            return Path.GetFullPath(declarada.Replace("__HVER__", version).Replace('/', Path.DirectorySeparatorChar));

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "houdini" + version);
    }

    /// <summary>The connector's own subfolder inside the user directory.</summary>
    public static string DirConector(string version) => Path.Combine(DirUsuario(version), Subcarpeta);

    public static string RutaPaquete(string version) => Path.Combine(DirUsuario(version), "packages", Paquete);

    private static string DirOrigen => Path.Combine(AppContext.BaseDirectory, "conectores", "houdini");

    /// <summary>Table of pairs (origin path, destination in the user directory of that version).</summary>
    public static List<(string Origen, string Destino)> Ficheros(string version)
    {
        var l = new List<(string, string)>();
        string origen = Path.Combine(DirOrigen, Fichero);
        if (!File.Exists(origen)) return l;    // the .py missing = bad installation (see TieneConector)

        string dDestino = DirConector(version);
        l.Add((origen, Path.Combine(dDestino, Fichero)));

        string cuerpo = Path.Combine(DirOrigen, "paquete");
        if (Directory.Exists(cuerpo))
            foreach (string f in Directory.EnumerateFiles(cuerpo, "*", SearchOption.AllDirectories)
                                          .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                l.Add((f, Path.Combine(dDestino, Path.GetRelativePath(cuerpo, f))));

        string paquete = Path.Combine(DirOrigen, Paquete);
        if (File.Exists(paquete)) l.Add((paquete, RutaPaquete(version)));
        return l;
    }

    /// <summary>Is the connector installed for that version (every file present)?</summary>
    public static bool TieneConector(string version)
    {
        if (!VersionValida(version)) return false;
        var f = Ficheros(version);
        return f.Count > 0 && f.All(x => File.Exists(x.Destino));
    }

    /// <summary>
    /// The VERSION that the .py installed for this Houdini version declares, null if there is none,
    /// it cannot be read or the directory is missing.
    /// </summary>
    public static string VersionInstalada(string version)
    {
        try
        {
            string py = Path.Combine(DirConector(version), Fichero);
            if (File.Exists(py) &&
                Regex.Match(File.ReadAllText(py), @"^\s*VERSION\s*=\s*['""]([^'""]+)['""]",
                            RegexOptions.Multiline) is { Success: true } m)
                return m.Groups[1].Value;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The versions of Houdini present on this machine, taken from the registry (value names under
    /// HKLM\SOFTWARE\Side Effects Software\Houdini whose path holds bin\houdini.exe)
    /// plus the '&lt;Program Files&gt;\Side Effects Software\Houdini *' folders. Only versions
    /// from 20.5 upwards, newest first.
    /// </summary>
    public static List<string> Instaladas()
    {
        var vs = new HashSet<(int Mayor, int Menor)>();
        try
        {
            string falsas = Environment.GetEnvironmentVariable("VELBEREX_BETA_HOUDINI_VERSIONES");
            if (falsas != null)
            {
                foreach (string v in falsas.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    AnadeVersion(v, vs);
            }
            else if (!ModoPruebas)
            {
                AnadeDeRegistro(vs);
                // Program Files: folders that hold a houdini.exe.
                if (Environment.GetEnvironmentVariable("ProgramFiles") is { Length: > 0 } pf
                    && Path.Combine(pf, "Side Effects Software") is var sef && Directory.Exists(sef))
                    foreach (string dir in Directory.EnumerateDirectories(sef, "Houdini *"))
                        if (File.Exists(Path.Combine(dir, "bin", "houdini.exe")))
                            AnadeVersion(Path.GetFileName(dir)["Houdini ".Length..], vs);
            }
        }
        catch (Exception e) { Registro.Log("Versiones de Houdini: " + e.Message); }
        return vs.OrderByDescending(x => x).Select(x => $"{x.Mayor}.{x.Menor}").Where(VersionValida).ToList();
    }

    private static void AnadeVersion(string texto, HashSet<(int Mayor, int Menor)> vs)
    {
        var partes = texto.Trim().Split('.');   // "21.0.631" also comes in three parts
        if (partes.Length >= 2 && int.TryParse(partes[0], out int mj) && int.TryParse(partes[1], out int mn))
            vs.Add((mj, mn));
    }

    private static void AnadeDeRegistro(HashSet<(int Mayor, int Menor)> vs)
    {
        if (!OperatingSystem.IsWindows()) return;   // Houdini's registry only exists on Win
        try
        {
            using var raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var hou = raiz.OpenSubKey(@"SOFTWARE\Side Effects Software\Houdini");
            if (hou is null) return;
            foreach (string sub in hou.GetValueNames())
            {
                try
                {
                    if (!Regex.IsMatch(sub, @"^\d+\.\d+(\.\d+)+$")) continue;   // only version names
                    // the path may come quoted
                    if (hou.GetValue(sub) is string ruta && ruta.Trim().Trim('"') is { Length: > 0 } carpeta
                        && File.Exists(Path.Combine(carpeta, "bin", "houdini.exe")))
                        AnadeVersion(sub, vs);
                }
                catch { }
            }
        }
        catch (Exception e) { Registro.Log("Registro de Houdini: " + e.Message); }
    }

    /// <summary>
    /// Versions of Houdini that are open right now, taken from the executable path of the
    /// running Houdini processes.
    /// </summary>
    public static HashSet<string> Abiertas()
    {
        try
        {
            // FOR TEST: we simulate "which Houdini are open" 
            // without actually launch any.
            if (Environment.GetEnvironmentVariable("VELBEREX_BETA_HOUDINI_ABIERTAS") is { } falsas)
                return falsas.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            // In test mode real processes are never looked at.
            if (ModoPruebas) return new HashSet<string>();
            var abiertas = new HashSet<string>();
            foreach (string nombre in Procesos)
                foreach (var p in System.Diagnostics.Process.GetProcessesByName(nombre))
                    using (p)
                        try
                        {
                            if (EnRuta.Match(ProcesoRuta.De(p) ?? "") is { Success: true } m)
                                abiertas.Add($"{int.Parse(m.Groups[1].Value)}.{int.Parse(m.Groups[2].Value)}");
                        }
                        catch { /* proceso que ha muerto a cachito */ }
            return abiertas;
        }
        catch { return new HashSet<string>(); }
    }

    private static readonly string[] Procesos = { "houdini", "houdinifx", "houdinicore", "hindie", "happrentice", "hescape" };

    /// <summary>
    /// Installs (copies the files) or uninstalls (deletes the package and the connector's
    /// subfolder) the connector in Houdini's user directory for that version.
    /// </summary>
    public static Task PonerAsync(string version, bool activo)
    {
        if (!VersionValida(version))
            throw new ErrorLocal(400, "PARAMETRO", "«version» debe ser como \"22.0\" (20.5 o posterior)");
        if (!Instaladas().Contains(version))
            throw new ErrorLocal(404, "SIN_HOUDINI_INSTALADO", "Houdini " + version + " was not found");

        if (activo)
        {
            var ficheros = Ficheros(version);
            if (ficheros.Count == 0 || !File.Exists(Path.Combine(DirOrigen, Paquete)))
                throw new ErrorLocal(500, "SIN_CONECTOR", "Falta conectores\\houdini\\ (velberex_connector.py y velberex_connector.json) junto a la app");
            foreach ((string f, string d) in ficheros)
                CopiaAtomica(f, d);
            Registro.Log("Conector instalado en Houdini " + version);
        }
        else
        {
            if (File.Exists(RutaPaquete(version))) File.Delete(RutaPaquete(version));
            if (Directory.Exists(DirConector(version))) Directory.Delete(DirConector(version), true);
            Registro.Log("Conector quitado de Houdini " + version);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies through a temporary file, only when the destination is missing or its bytes
    /// differ from the origin. Returns whether it copied.
    /// </summary>
    private static bool CopiaAtomica(string origen, string destino)
    {
        if (File.Exists(destino) && File.ReadAllBytes(destino).AsSpan().SequenceEqual(File.ReadAllBytes(origen)))
            return false;
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        string tmp = destino + ".tmp";
        try { File.Copy(origen, tmp, overwrite: true); File.Move(tmp, destino, overwrite: true); }
        catch { try { File.Delete(tmp); } catch { } throw; }
        return true;
    }

    /// <summary>
    /// Brings the connector installed for that version up to date; does nothing if it is not
    /// installed. Errors are only logged.
    /// </summary>
    public static void Refresca(string version)
    {
        try
        {
            if (!File.Exists(RutaPaquete(version)) || !File.Exists(Path.Combine(DirConector(version), Fichero))) return;  // no instalado
            bool cambio = false;
            foreach ((string f, string d) in Ficheros(version))
                cambio |= CopiaAtomica(f, d);
            if (cambio) Registro.Log($"Conector de Houdini {version} actualizado");
        }
        catch (Exception e) { Registro.Log($"Conector de Houdini {version}: no se pudo actualizar: {e.Message}"); }
    }
}
