using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalleNo;

/// <summary>
/// Conector de Unity:
///  · Versiones: las que hay INSTALADAS + las ABIERTAS (Unity.exe en ejecución).
///  · Instalación, actualización y retirada del conector en los proyectos abiertos,
///    también automática en los proyectos de la versión elegida.
/// </summary>
public static class PuenteUnity {
  public const string Paquete = "com.callalio.connector";

  /// <summary>
  /// Pruebas: VELBEREX_BETA_UNITY_VERSIONES = versiones separadas por comas para las
  /// instaladas y VELBEREX_BETA_UNITY_ABIERTOS = «versión|ruta;...» para los Unity
  /// abiertos, sin tocar las instalaciones reales. Con cualquiera de las dos activas no
  /// se lee el sistema: si nada simula los Unity abiertos, la lista sale vacía. Si el
  /// valor de los abiertos empieza por «@», se toma como RUTA de un fichero con la lista.
  /// </summary>
  static bool ModoPruebas =>
    Environment.GetEnvironmentVariable("VELBEREX_BETA_UNITY_VERSIONES") != null ||
    Environment.GetEnvironmentVariable("VELBEREX_BETA_UNITY_ABIERTOS") != null;

  /// <summary>«2022.3.62f1» → «2022.3»; «6000.0.26f1» → «6.0»; null si no es ninguna.</summary>
  public static string VersionCorta(string v) {
    if (v == null) return null;
    var m = VersionRe.Match(v.Trim());
    if (!m.Success) return null;
    var año = int.Parse(m.Groups[1].Value);
    var minor = int.Parse(m.Groups[2].Value);
    return año == 6000 ? $"6.{minor}" : $"{año}.{minor}";
  }

  /// <summary>El conector exige Unity 2021.3 o posterior (y da igual la forma, «6.x» | «20xx.y»).</summary>
  public static bool VersionValida(string v) {
    if (v == null || !CortaRe.IsMatch(v)) return false;
    var p = v.Split('.');
    if (p[0] == "6") return true;
    int año = int.Parse(p[0]), minor = int.Parse(p[1]);
    return año < 2021 ? false : año == 2021 ? minor >= 3 : año <= 2100;
  }

  /// <summary>
  /// Clave de orden comparable: «6.x» cuenta como 6000, así que va por delante de
  /// cualquier 20xx.
  /// </summary>
  static (int, int) Clave(string v) {
    var p = v.Split('.');
    return (p[0] == "6" ? 6000 : int.Parse(p[0]), int.Parse(p[1]));
  }

  /// <summary>
  /// Todas las instalaciones de Unity del equipo (más las ABIERTAS, por si se
  /// instalaron sin el Hub). Cortas, de más reciente a más antigua.
  /// </summary>
  public static List<string> Instaladas() {
    var set = new HashSet<string>();
    try {
      // Pruebas: la lista esperada, sin tocar el disco.
      var sim = Environment.GetEnvironmentVariable("VELBEREX_BETA_UNITY_VERSIONES");
      if (sim != null) {
        foreach (var v in sim.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
          var c = VersionCorta(v); if (c != null) set.Add(c);
        }
      } else if (!ModoPruebas) {
        // Carpeta de instalación del Hub (Program Files\Unity\Hub\Editor\<versión>) y la
        // carpeta secundaria que el Hub haya configurado.
        var pf = Environment.GetEnvironmentVariable("ProgramFiles");
        if (!string.IsNullOrEmpty(pf)) AnadeDeHub(Path.Combine(pf, "Unity", "Hub", "Editor"), set);
        AnadeDeHubSecundaria(set);
        // Registro (solo Windows): instalaciones con desinstalador propio.
        AnadeDeRegistro(set);
        foreach (var u in Programas.UnityAbiertos()) set.Add(u.Version);
      }
    } catch (Exception e) { Registro.Log("Versiones de Unity: " + e.Message); }
    return set.Where(VersionValida).OrderByDescending(Clave).ToList();
  }

  /// <summary>Añade las versiones instaladas bajo una raíz de editores (Hub\Editor o la secundaria).</summary>
  static void AnadeDeHub(string raiz, HashSet<string> s) {
    if (!Directory.Exists(raiz)) return;
    foreach (var dir in Directory.EnumerateDirectories(raiz)) {
      var c = VersionCorta(Path.GetFileName(dir));
      if (c != null && File.Exists(Path.Combine(dir, "Editor", "Unity.exe"))) s.Add(c);
    }
  }

  /// <summary>Añade la carpeta de instalación secundaria que el Hub guarda en secondaryInstallPath.json.</summary>
  static void AnadeDeHubSecundaria(HashSet<string> s) {
    try {
      var f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                           "UnityHub", "secondaryInstallPath.json");
      if (!File.Exists(f)) return;
      using var doc = JsonDocument.Parse(File.ReadAllText(f));
      if (doc.RootElement.ValueKind == JsonValueKind.String) {
        var raiz = doc.RootElement.GetString();
        if (raiz is { Length: > 0 }) AnadeDeHub(raiz, s);
      }
    } catch (Exception e) { Registro.Log("Carpeta secundaria del Hub de Unity: " + e.Message); }
  }

  /// <summary>
  /// Añade las versiones del registro (solo Windows): desinstaladores
  /// «Unity &lt;exacta&gt;» de las vistas de 64 y 32 bits cuyo InstallLocation tenga
  /// Editor\Unity.exe o Unity.exe.
  /// </summary>
  static void AnadeDeRegistro(HashSet<string> s) {
    if (!OperatingSystem.IsWindows()) return;
    foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 }) {
      try {
        using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
        using var uninstall = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        if (uninstall == null) continue;
        foreach (var k in uninstall.GetSubKeyNames()) {
          try {
            using var item = uninstall.OpenSubKey(k);
            if (!(item?.GetValue("DisplayName") is string dn) || !(NombreProgramaRe.Match(dn.Trim()) is { Success: true } m)) continue;
            if (!(item.GetValue("InstallLocation") is string lo)) continue;
            var dir = lo.Trim().Trim('"');
            if (dir.Length == 0) continue;
            if (File.Exists(Path.Combine(dir, "Editor", "Unity.exe")) ||
                File.Exists(Path.Combine(dir, "Unity.exe")))
              { var c = VersionCorta(m.Groups[1].Value); if (c != null) s.Add(c); }
          } catch { }
        }
      } catch (Exception e) { Registro.Log("Registro de Unity: " + e.Message); }
    }
  }

  /// <summary>Ruta normalizada (para comparar con la de las conexiones), o null.</summary>
  public static string Norm(string ruta) {
    if (string.IsNullOrWhiteSpace(ruta)) return null;
    try { return Path.GetFullPath(ruta.Trim().Trim('"')).TrimEnd('\\', '/').ToLowerInvariant(); }
    catch { return null; }
  }

  /// <summary>
  /// Editores de Unity ABIERTOS con proyecto: la ruta sale de la LÍNEA DE ÓRDENES del
  /// proceso (o, sin ella, de su carpeta actual); los procesos en -batchMode o con
  /// -parentPid no cuentan. La versión llega de FileVersionInfo del propio Unity.exe;
  /// de reserva, el nombre de la carpeta del editor.
  /// </summary>
  public static List<ProyectoUnity> Abiertos() {
    var res = new List<ProyectoUnity>();
    try {
      // Pruebas: la lista esperada, rutas tal cual (no existen).
      var sim = Environment.GetEnvironmentVariable("VELBEREX_BETA_UNITY_ABIERTOS");
      if (sim != null) return Falsos(sim);
      if (ModoPruebas) return res;   // pruebas sin lista simulada: ningún Unity real
      foreach (var p in Process.GetProcessesByName("Unity")) {
        using var _ = p;
        try {
          var args = LineaOrdenes.Argumentos(p.Id);
          if (args == null || LineaOrdenes.Tiene(args, "-batchMode", "-parentPid")) continue;
          var ruta = LineaOrdenes.Valor(args, "-projectPath")       // editor normal
                  ?? LineaOrdenes.Valor(args, "-createproject");    // el Hub lo crea de esta forma
          if (Norm(ruta) == null) {
            // Sin ruta en la línea de órdenes: se mira la carpeta actual del proceso,
            // si es un proyecto de Unity.
            var cwd = LineaOrdenes.CarpetaActual(p.Id);
            if (cwd != null && ProyectoValido(cwd) && Directory.Exists(Path.Combine(cwd, "ProjectSettings")))
              ruta = cwd;
          }
          if (Norm(ruta) == null) continue;
          var exe = ProcesoRuta.De(p) ?? "";
          var v = VersionCorta(FileVersionInfo.GetVersionInfo(exe).ProductVersion)
               ?? VersionCorta(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(exe))));  // …\Editor\<versión>\Editor\Unity.exe
          if (v != null) res.Add(new ProyectoUnity(v, Path.GetFullPath(ruta.Trim().Trim('"')).TrimEnd('\\', '/'), p.Id));
        } catch { }
      }
    } catch (Exception e) { Registro.Log("Editores de Unity abiertos: " + e.Message); }
    return res;
  }

  /// <summary>«v|ruta;v|ruta» → ProyectoUnity (pruebas).</summary>
  static List<ProyectoUnity> Falsos(string valor) {
    var r = new List<ProyectoUnity>();
    // «@ruta»: la lista en un fichero (pasa CUALQUIER ruta, comillas incluidas).
    if (valor.StartsWith('@')) {
      try { valor = File.Exists(valor[1..]) ? File.ReadAllText(valor[1..]).Trim() : ""; }
      catch { return r; }
    }
    foreach (var tr in valor.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0)) {
      var i = tr.IndexOf('|');
      if (i > 0) {
        var v = VersionCorta(tr[..i]);
        var ruta = tr[(i + 1)..].Trim();
        if (v != null && Norm(ruta) != null) r.Add(new ProyectoUnity(v, ruta, 0));
      }
    }
    return r;
  }

  // ─── Proyecto de Unity: instalación del conector ───

  /// <summary>El paquete VIAJA DENTRO de la app: conectores\unity\com.callalio.connector\ (junto al .exe).</summary>
  static string DirOrigen => Path.Combine(AppContext.BaseDirectory, "conectores", "unity", Paquete);

  /// <summary>Carpeta del paquete dentro del proyecto (Packages\com.callalio.connector).</summary>
  public static string DirPaquete(string proyecto) => Path.Combine(proyecto, "Packages", Paquete);

  /// <summary>¿Proyecto válido de Unity? Ruta completa con carpeta Packages.</summary>
  public static bool ProyectoValido(string ruta) =>
    !string.IsNullOrWhiteSpace(ruta) && Path.IsPathFullyQualified(ruta) &&
    Directory.Exists(Path.Combine(ruta, "Packages"));

  /// <summary>Versión del paquete en un package.json cualquiera («version» en semver).</summary>
  static string VersionDePackageJson(string package) {
    try {
      using var doc = JsonDocument.Parse(File.ReadAllText(package));
      return doc.RootElement.ValueKind == JsonValueKind.Object &&
             doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
        ? v.GetString() : null;
    } catch { return null; }
  }

  /// <summary>Versión del conector instalado en el proyecto.</summary>
  public static string VersionInstalada(string proyecto) =>
    VersionDePackageJson(Path.Combine(DirPaquete(proyecto), "package.json"));

  /// <summary>Versión del paquete que viaja con la app (conectores\unity\...\package.json).</summary>
  public static string VersionApp() => VersionDePackageJson(Path.Combine(DirOrigen, "package.json"));

  /// <summary>¿Hay conector instalado en el proyecto? (package.json y carpeta Editor).</summary>
  public static bool TieneConector(string proyecto) {
    try {
      return File.Exists(Path.Combine(DirPaquete(proyecto), "package.json")) &&
             Directory.Exists(Path.Combine(DirPaquete(proyecto), "Editor"));
    } catch { return false; }
  }

  /// <summary>
  /// ¿Hay que (re)instalar para que el proyecto lleve la versión de la app? Si ambas
  /// versiones se leen como números, solo cuando la instalada es más vieja; si no,
  /// cuando son distintas.
  /// </summary>
  public static bool NecesitaActualizar(string proyecto) {
    var app = VersionApp();
    if (app == null) return false;             // fuentes que no se leen: no decidimos
    var inst = VersionInstalada(proyecto);
    if (inst == null) return true;             // sin versión legible: re-escribir
    return Version.TryParse(inst, out var n) && Version.TryParse(app, out var y) ? n < y : inst != app;
  }

  static ErrorLocal Fallo(string proyecto, Exception e) =>
    new(500, "UNITY_PAQUETE", $"Could not change the connector in the Unity project \"{Path.GetFileName(proyecto.TrimEnd('\\', '/'))}\": {e.Message}");

  /// <summary>
  /// INSTALA el paquete en un proyecto: copia fresca del paquete de la app sobre
  /// Packages/com.callalio.connector. El package.json se escribe el último, a través
  /// de un .tmp. Si la copia falla, se borra lo copiado.
  /// </summary>
  public static void InstalaEn(string proyecto) {
    var origen = DirOrigen;
    if (!File.Exists(Path.Combine(origen, "package.json")) || !Directory.Exists(Path.Combine(origen, "Editor")))
      throw new ErrorLocal(500, "SIN_CONECTOR", "Falta conectores\\unity\\com.callalio.connector junto a la app");
    if (!ProyectoValido(proyecto)) throw new ErrorLocal(409, "UNITY_PROYECTO", "That Unity project has no Packages folder");
    var destino = DirPaquete(proyecto);
    try {
      if (Directory.Exists(destino)) Directory.Delete(destino, true);
      // Directorios primero.
      foreach (var d in Directory.EnumerateDirectories(origen, "*", SearchOption.AllDirectories))
        Directory.CreateDirectory(Path.Combine(destino, Path.GetRelativePath(origen, d)));
      Directory.CreateDirectory(destino);
      foreach (var f in Directory.EnumerateFiles(origen, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(origen, f)).ToList().Where(f => f != "package.json"))
        File.Copy(Path.Combine(origen, f), Path.Combine(destino, f), true);
      var pj = Path.Combine(destino, "package.json");   // el manifiesto, el último
      File.Copy(Path.Combine(origen, "package.json"), pj + ".tmp", true);
      File.Move(pj + ".tmp", pj, true);
    } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
      try { if (Directory.Exists(destino)) Directory.Delete(destino, true); } catch { }
      throw Fallo(proyecto, e);
    }
  }

  /// <summary>QUITA el paquete de un proyecto (si estaba).</summary>
  public static void QuitaDe(string proyecto) {
    try { if (Directory.Exists(DirPaquete(proyecto))) Directory.Delete(DirPaquete(proyecto), true); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw Fallo(proyecto, e); }
  }

  /// <summary>
  /// Pone (activo) o quita el conector en los proyectos de Unity abiertos con esa
  /// versión. Se recorren todos; si alguno falla, al final se lanza el primer error.
  /// Al quitar, el proyecto entra en la lista de NO autoinstalar; al poner, sale de ella.
  /// </summary>
  public static Task PonerAsync(string version, bool activo) {
    if (!VersionValida(version)) throw new ErrorLocal(400, "PARAMETRO", "«version» debe ser como \"6.6\" o \"2022.3\" (2021.3 o posterior)");
    if (!Instaladas().Contains(version)) throw new ErrorLocal(404, "SIN_UNITY_INSTALADO", $"Unity {version} was not found");
    ErrorLocal primer = null;
    Programas.Refrescar();          // foto fresca de los programas abiertos
    foreach (var p in ProyectosAbiertos(version)) {
      var pk = Norm(p.Ruta);
      if (!ProyectoValido(p.Ruta)) {   // nunca toques un proyecto sin carpeta Packages
        Registro.Log($"Unity {version}: el proyecto {p.Ruta} no tiene carpeta Packages; no se toca");
        continue;
      }
      try {
        if (activo) {
          lock (Cerrojo) NoAuto.Remove(pk);
          if (!TieneConector(p.Ruta) || NecesitaActualizar(p.Ruta)) {
            InstalaEn(p.Ruta);
            Registro.Log($"Conector instalado en el proyecto de Unity {version}: {p.Ruta}");
          }
        } else if (TieneConector(p.Ruta)) {
          lock (Cerrojo) NoAuto.Add(pk);   // no reinstalar en silencio al segundo
          QuitaDe(p.Ruta);
          Registro.Log($"Conector quitado del proyecto de Unity {version}: {p.Ruta}");
        } else lock (Cerrojo) NoAuto.Add(pk);
      } catch (ErrorLocal e) {
        primer ??= e;
        Registro.Log($"Unity {version}: {e.Message}");
      }
    }
    if (primer != null) throw primer;
    return Task.CompletedTask;
  }

  /// <summary>
  /// Unity de la versión elegida, abiertos y con proyecto: los procesos detectados más
  /// las conexiones de Unity con esa versión y proyecto, sin repetir ruta.
  /// </summary>
  public static List<ProyectoUnity> ProyectosAbiertos(string version, IReadOnlyList<Conexion> conexiones = null) {
    var r = Programas.UnityAbiertos().Where(p => p.Version == version).ToList();
    foreach (var c in conexiones ?? Conexiones.Lista())
      if (c.Programa == "unity" && c.VersionCorta == version && Norm(c.Proyecto) != null &&
          !r.Any(p => Norm(p.Ruta) == Norm(c.Proyecto))) r.Add(new ProyectoUnity(version, c.Proyecto, c.Pid));
    return r.GroupBy(p => Norm(p.Ruta)).Select(g => g.First()).ToList();
  }

  /// <summary>Proyectos abiertos de los que se quitó el conector: no se autoinstalan.</summary>
  static readonly HashSet<string> NoAuto = new();
  static readonly object Cerrojo = new();

  /// <summary>Última pasada de la auto-instalación (como mucho una cada 5 s).</summary>
  static DateTime _ultimaAuto = DateTime.MinValue;

  /// <summary>Avisos ya dados en el registro (proyecto, con «|act» si fue actualización).</summary>
  static readonly HashSet<string> Anotados = new();
  static readonly Dictionary<string, DateTime> Fallados = new();   // espera entre reintentos (clave → cuándo)

  /// <summary>
  /// Auto-instalación: con Unity elegido, todo proyecto abierto de esa versión que no
  /// lleve el conector, o lo lleve desfasado, lo recibe, salvo que se quitara a mano.
  /// Tras un fallo se espera un minuto antes de reintentar.
  /// </summary>
  public static void AutoInstalar() {
    try {
      // Solo con Unity elegido: si no, que nada se instale (ni avise) en silencio.
      var elegido = Conexiones.ProgramaElegido();
      if (elegido == null || elegido.Value.Item1 != "unity") {
        lock (Cerrojo) NoAuto.Clear();
        return;
      }
      if (DateTime.UtcNow - _ultimaAuto < TimeSpan.FromSeconds(5)) return;   // anti-tormenta
      _ultimaAuto = DateTime.UtcNow;
      var abiertos = ProyectosAbiertos(elegido.Value.Item2);
      var claves = abiertos.Select(p => Norm(p.Ruta)).ToHashSet();
      lock (Cerrojo) NoAuto.RemoveWhere(k => !claves.Contains(k));   // los cerrados salen de la lista
      bool cambio = false;
      foreach (var p in abiertos) {
        var pk = Norm(p.Ruta);
        lock (Cerrojo) if (NoAuto.Contains(pk)) continue;            // se quitó a mano: no vuelve solo
        if (!ProyectoValido(p.Ruta)) continue;
        var había = TieneConector(p.Ruta);
        if (había && !NecesitaActualizar(p.Ruta)) continue;     // ya lleva la versión corriente
        // Tras un fallo, un minuto de espera antes de reintentar.
        if (Fallados.TryGetValue(pk, out var ultimo) && DateTime.UtcNow - ultimo < TimeSpan.FromMinutes(1)) continue;
        try {
          InstalaEn(p.Ruta);
          cambio = true;
          lock (Cerrojo) if (Anotados.Add(pk + (había ? "|act" : "")))   // lo aviso (la primera vez por proyecto)
            Registro.Log($"Conector {(había ? "actualizado" : "instalado")} solo en el proyecto de Unity {p.Version} abierto: {p.Ruta}");
          Fallados.Remove(pk);
        } catch (Exception e) {
          var primera = !Fallados.ContainsKey(pk);
          Fallados[pk] = DateTime.UtcNow;                       // la prueba, no el fallo: espera entre reintentos
          if (primera) Registro.Log($"Conector de Unity: no se pudo instalar solo en {p.Ruta}: {e.Message}");
        }
      }
      if (cambio) { Programas.Refrescar(); Conexiones.EmitirSiCambia(); }
    } catch (Exception e) { Registro.Log("Instalación automática del conector de Unity: " + e.Message); }
  }

  public static readonly string[] Formatos = { "fbx" };

  static readonly Regex VersionRe    = new(@"^(\d+)\.(\d+)", RegexOptions.Compiled);
  static readonly Regex CortaRe      = new(@"^(6|20\d{2})\.(\d{1,2})$", RegexOptions.Compiled);
  static readonly Regex NombreProgramaRe = new(@"^Unity\s+(\d+\.\d+\.\d+\w*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
