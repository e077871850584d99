using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// Puente a Maya: integración 1-clic, como el puente de 3ds Max (PuenteMax).
//   Instalado: userSetup.py (ignición) + el paquete velberex_connector (el ejecutor por puerto).
//   Se comprueban y se ponen A MANO; el agente no arranca app ninguna (en ningún puente).
//   Maya instalada: cualquier año >= 2022, leído del registro (con respaldo en disco si hay maya.exe).
namespace RalleNo;

public static class PuenteMaya
{
    public const string Fichero = "velberex_connector.py"; // el paquete (el ejecutor por el puerto)
    public const string Setup = "userSetup.py";          // la ignición (lo lee Maya al arrancar)
    public const string Mod = "velberex_connector.mod";    // ruta del paquete en modules/ (lo pone Maya al arrancar)
    public const string Subcarpeta = "velberex_connector";
    public const int AnioMin = 2022;

    // Raíz de instalación donde deja Maya sus versiones ("…/Autodesk"), o null para el original
    // de la máquina (registro + disco). Es una VARIABLE CON NOMBRE PROPIO, para que un test
    // la ponga y el instalador nunca la cree.
    private static string RaizProgramas =>
        Environment.GetEnvironmentVariable("VELBEREX_BETA_MAYA_PROGRAMAS") is { Length: > 0 } v ? v : null;

    // Raíz de las PREFERENCIAS de Maya ("…/maya"; dentro está 2026\modules\velberex_connector).
    // Si no hay variable propia, MAYA_APP_DIR; y si tampoco, Documents\maya.
    private static string RaizDocs =>
        Environment.GetEnvironmentVariable("VELBEREX_BETA_MAYA_DOCS") is { Length: > 0 } d
            ? d
            : (Environment.GetEnvironmentVariable("MAYA_APP_DIR") is { Length: > 0 } m
                ? m
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "maya"));

    public static bool VersionValida(string v) =>
        v is not null && Anio4.IsMatch(v) && int.Parse(v) >= AnioMin && int.Parse(v) <= 2100;

    // modules\ de la versión — la primera ruta que Maya mira: ahí va el fichero .mod.
    public static string DirModules(string version) => Path.Combine(RaizDocs, version, "modules");

    // el PAQUETE junto con sus scripts\ (nombres de Maya).
    public static string DirConector(string version) => Path.Combine(DirModules(version), Subcarpeta);

    // lo mínimo para que Maya arranque Y llegue el puerto: el conector y el userSetup.py en el
    // scripts\ del paquete, y el .mod que apunta al paquete, en modules\.
    public static List<(string Nombre, string Destino)> Ficheros(string version) => new()
    {
        (Fichero, Path.Combine(DirConector(version), "scripts", Fichero)),
        (Setup, Path.Combine(DirConector(version), "scripts", Setup)),
        (Mod, Path.Combine(DirModules(version), Mod)),
    };

    public static bool TieneConector(string version) =>
        VersionValida(version) && Ficheros(version).All(f => File.Exists(f.Destino));

    // ¿Qué Maya (>= AnioMin) hay INSTALADA de verdad? Para que el frontend no pueda poner un
    // conector a una que no existe. Windows: la clave `HKLM\SOFTWARE\Autodesk\Maya\<año>`,
    // vista de 64 Y de 32.
    public static List<string> Instaladas()
    {
        var anios = new HashSet<int>();
        try
        {
            if (RaizProgramas is { } raiz)
                // Raíz puesta por variable: solo se miran sus carpetas Maya<año> con maya.exe.
                AnadeDeCarpeta(raiz, anios);
            else
            {
                AnadeDeRegistro(anios);

                // Respaldo sin registro: Maya pone el producto bajo <Program Files>\Autodesk\
                // Maya<año>. Se admite SOLO si de verdad hay maya.exe: carpeta sin él (restos de
                // una desinstalación) nunca da el visto bueno.
                if (Environment.GetEnvironmentVariable("ProgramFiles") is { Length: > 0 } pf)
                    AnadeDeCarpeta(Path.Combine(pf, "Autodesk"), anios);
            }
        }
        catch (Exception e)
        {
            Registro.Log("Versiones de Maya: " + e.Message);
        }
        return anios.Where(a => a >= AnioMin && a <= 2100).OrderByDescending(a => a).Select(a => a.ToString()).ToList();
    }

    private static bool TieneExe(string carpeta)
    {
        try { return File.Exists(Path.Combine(carpeta, "bin", "maya.exe")); }
        catch { return false; }
    }

    private static void AnadeDeCarpeta(string raiz, HashSet<int> anios)
    {
        if (!Directory.Exists(raiz)) return;
        foreach (var d in Directory.EnumerateDirectories(raiz, "Maya*"))
        {
            var m = CarpetaPrograma.Match(Path.GetFileName(d));
            if (m.Success && TieneExe(d)) anios.Add(int.Parse(m.Groups[1].Value));
        }
    }

    private static void AnadeDeRegistro(HashSet<int> anios)
    {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var vista in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vista);
                using var padre = hklm.OpenSubKey(@"SOFTWARE\Autodesk\Maya");
                if (padre is null) continue;
                foreach (var sub in padre.GetSubKeyNames())
                {
                    try
                    {
                        if (!Anio4.IsMatch(sub)) continue;
                        using var setup = padre.OpenSubKey(sub + @"\Setup\InstallPath");
                        if (setup?.GetValue("MAYA_INSTALL_LOCATION") is not string ruta || ruta.Trim().Length == 0) continue;
                        // Sólo vale si de verdad hay maya.exe (la clave puede quedar huérfana).
                        if (TieneExe(ruta.Trim().Trim('"'))) anios.Add(int.Parse(sub));
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                Registro.Log("Registro de Maya: " + e.Message);
            }
        }
    }

    // Qué versiones de Maya tienen ABIERTA ahora mismo: UN GetProcessesByName("maya") y fuera.
    // El año se saca de la ruta del ejecutable (ProcesoRuta). Sin Maya abierta: vacío.
    public static HashSet<string> Abiertas()
    {
        try
        {
            if (Environment.GetEnvironmentVariable("VELBEREX_BETA_MAYA_ABIERTAS") is { } lista)
                return lista.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
            var anios = new HashSet<string>();
            foreach (var p in Process.GetProcessesByName("maya"))
                using (p)
                {
                    try
                    {
                        var m = AnioEnRuta.Match(ProcesoRuta.De(p) ?? "");
                        if (m.Success) anios.Add(m.Groups[1].Value);
                    }
                    catch { }
                }
            return anios;
        }
        catch
        {
            return new HashSet<string>();
        }
    }

    public static Task PonerAsync(string version, bool activo)
    {
        if (!VersionValida(version))
            throw new ErrorLocal(400, "PARAMETRO", "«version» debe ser como \"2026\" (2022 o posterior)");
        if (!Instaladas().Contains(version))
            throw new ErrorLocal(404, "SIN_MAYA_INSTALADO", "Maya " + version + " was not found");

        if (activo)
        {
            var items = Ficheros(version);
            var origenes = items.Select(f => Path.Combine(AppContext.BaseDirectory, "conectores", "maya", f.Nombre)).ToList();
            foreach (var o in origenes)
                if (!File.Exists(o)) throw new ErrorLocal(500, "SIN_CONECTOR", "Falta conectores\\maya\\" + Path.GetFileName(o) + " junto a la app");
            for (int k = 0; k < items.Count; k++)
            {
                var destino = items[k].Destino;
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                var tmp = destino + ".tmp";
                try { File.Copy(origenes[k], tmp, true); File.Move(tmp, destino, true); }
                catch { try { File.Delete(tmp); } catch { } throw; }
            }
            Registro.Log("Conector instalado en Maya " + version);
        }
        else
        {
            // Quitar = justo lo que hace falta para que Maya deje de arrancarlo y el puerto se
            // cierre: el .mod y el paquete, los dos.
            var mod = Path.Combine(DirModules(version), Mod);
            if (File.Exists(mod)) File.Delete(mod);
            var dir = DirConector(version);
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            Registro.Log("Conector quitado de Maya " + version);
        }
        return Task.CompletedTask;
    }

    private static readonly Regex Anio4 = new(@"^\d{4}$", RegexOptions.Compiled);
    private static readonly Regex CarpetaPrograma = new(@"^Maya(\d{4})$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex AnioEnRuta = new(@"Maya(\d{4})", RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
