using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace RalleNo;

/// <summary>
/// Conector de Revit: deja o quita «3dskyhub.addin» y su carpeta «3dskyhub» en la carpeta Addins del Revit
/// correspondiente.
///
/// Copia los ficheros empaquetados junto al programa a la carpeta adecuada. Sin Revit instalado no se hace nada.
/// </summary>
public static class PuenteRevit
{
    /// <summary>Fichero principal del cargador.</summary>
    public const string Cargador  = "velberex_loader.dll";
    /// <summary>Lógica del conector; a su lado carga el cargador.</summary>
    public const string Logica    = "velberex_connector.dll";
    /// <summary>El descubridor de Revit solo reconoce ficheros ".addin".</summary>
    public const string Addin     = "3dskyhub.addin";
    public const string Manifiesto = "manifest.yml";
    /// <summary>Carpeta propia dentro de Addins; nada ajeno vive en ella.</summary>
    public const string Carpeta   = "3dskyhub";

    /// <summary>Exportaciones que este conector acepta.</summary>
    public static readonly string[] Formatos = { "gltf", "glb" };

    /// <summary>
    /// Versiones de Revit admitidas.
    /// </summary>
    public static readonly int[] Admitidas = { 2027 };

    // ----- Aligerado de la geometría antes de enviarla -------------------------------------------
    // Se manda un «lite.gltf» aligerado cuando la malla es muy densa.
    public const int TopePorDefecto = 250_000;
    public const string VariableTope = "VELBEREX_BETA_TOPE_REVIT";
    /// <summary>Tope de triángulos; se puede cambiar con la variable <see cref="VariableTope"/>.</summary>
    public static readonly int Tope =
        int.TryParse(Environment.GetEnvironmentVariable(VariableTope), System.Globalization.NumberStyles.None,
                     System.Globalization.CultureInfo.InvariantCulture, out var tope) && tope > 0 ? tope : TopePorDefecto;
    public static readonly AligeraMalla.Perfil PerfilAligerado = new("revit", Tope, 1.0, true);

    // línea «version:» del manifiesto
    private static readonly Regex LineaVersion = new(@"^\s*version\s*:\s*['""]?([^'""\s#]+)",
                                                     RegexOptions.Multiline | RegexOptions.Compiled);
    // línea «loader:» del manifiesto: la versión del cargador
    private static readonly Regex LineaCargador = new(@"^\s*loader\s*:\s*['""]?([^'""\s#]+)",
                                                      RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex ReemplazaCargador = new(@"^(\s*loader\s*:\s*)[^\r\n]*",
                                                          RegexOptions.Multiline | RegexOptions.Compiled);
    // solo se aceptan versiones con forma razonable
    private static readonly Regex VersionSensata = new(@"^[0-9A-Za-z][0-9A-Za-z.+\-]{0,31}$",
                                                       RegexOptions.Compiled);
    // Un proceso de Revit; el año sale de su carpeta de instalación, no del nombre del producto.
    private static readonly Regex RevitEnRuta = new(@"\\Revit (\d{4})\\",
                                                    RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Solo un aligerado a la vez.</summary>
    private static readonly SemaphoreSlim TurnoAligerado = new(1, 1);


    // --- rutas ---------------------------------------------------------------------------------

    private static string Raiz => Environment.GetEnvironmentVariable("VELBEREX_BETA_REVIT_ADDINS") is { Length: > 0 } raiz
        ? raiz
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                       "Autodesk", "Revit", "Addins");


    // --- modo pruebas --------------------------------------------------------------------------

    /// <summary>
    /// Con estas variables el programa nunca toca los procesos ni el registro de la máquina: los Revit «detectados»
    /// son los de <c>VELBEREX_BETA_REVIT_VERSIONES</c> y los «abiertos» los de <c>VELBEREX_BETA_REVIT_ABIERTAS</c>. Sirve
    /// para probar el flujo entero sin Revit instalado.
    /// </summary>
    private static bool ModoPruebas => Environment.GetEnvironmentVariable("VELBEREX_BETA_REVIT_VERSIONES") != null
        || Environment.GetEnvironmentVariable("VELBEREX_BETA_REVIT_ABIERTAS") != null;


    // --- lo que el cliente puede pedir ---------------------------------------------------------

    public static bool VersionValida(string? v) => v != null
        && Regex.IsMatch(v, "^\\d{4}$")
        && Admitidas.Contains(int.Parse(v, System.Globalization.CultureInfo.InvariantCulture));

    public static string DirAnio(string version) => Path.Combine(Raiz, version);
    /// <summary>Carpeta propia del conector; su «manifest.yml» es donde está puesta su versión.</summary>
    public static string DirConector(string version) => Path.Combine(DirAnio(version), Carpeta);
    public static string RutaAddin(string version) => Path.Combine(DirAnio(version), Addin);

    /// <summary>Dónde está la copia empaquetada con esta app (junto al ejecutable).</summary>
    private static string DirOrigen(string version) => Path.Combine(AppContext.BaseDirectory, "conectores", "revit", $"revit{version}");

    private static string? Lee(Regex re, string texto)
    {
        var m = re.Match(texto);
        return m.Success && VersionSensata.IsMatch(m.Groups[1].Value) ? m.Groups[1].Value : null;
    }

    private static string? LeeTexto(string ruta)
    {
        try { return File.Exists(ruta) ? File.ReadAllText(ruta) : null; } catch { return null; }
    }

    /// <summary>Versión de la lógica del conector instalado en la carpeta Addins.</summary>
    public static string? VersionInstalada(string version)
    {
        var man = LeeTexto(Path.Combine(DirConector(version), Manifiesto));
        return man == null ? null : Lee(LineaVersion, man);
    }

    /// <summary>Versión del cargador copiada en <see cref="DirConector"/>.</summary>
    public static string? CargadorInstalado(string version)
    {
        var man = LeeTexto(Path.Combine(DirConector(version), Manifiesto));
        return man == null ? null : Lee(LineaCargador, man);
    }

    /// <summary>Versión empaquetada con esta app para ese año.</summary>
    public static string? VersionApp(string version)
    {
        var man = LeeTexto(Path.Combine(DirOrigen(version), Manifiesto));
        return man == null ? null : Lee(LineaVersion, man);
    }

    /// <summary>Versión del cargador empaquetado con esta app.</summary>
    public static string? CargadorApp(string version)
    {
        var man = LeeTexto(Path.Combine(DirOrigen(version), Manifiesto));
        return man == null ? null : Lee(LineaCargador, man);
    }

    /// <summary>
    /// Mira los ficheros, no la carpeta: así una carpeta incompleta o sin el «.addin» junto al conector no cuenta
    /// como instalado.
    /// </summary>
    public static bool TieneConector(string version) =>
        VersionValida(version)
        && File.Exists(RutaAddin(version))
        && new[] { Cargador, Logica, Manifiesto }.All(f => File.Exists(Path.Combine(DirConector(version), f)));

    /// <summary>
    /// Años con Revit instalado, de más nuevo a más viejo. Mira la carpeta de instalación en Program Files y el
    /// registro de Windows.
    /// </summary>
    public static List<string> Instaladas()
    {
        var anios = new HashSet<int>();
        try
        {
            if (Environment.GetEnvironmentVariable("VELBEREX_BETA_REVIT_VERSIONES") is { } forzadas)
            {
                foreach (var a in forzadas.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    if (int.TryParse(a, System.Globalization.NumberStyles.None,
                                     System.Globalization.CultureInfo.InvariantCulture, out var n)) anios.Add(n);
            }
            else if (!ModoPruebas)
            {
                var pf = Environment.GetEnvironmentVariable("ProgramFiles");
                var carpeta = string.IsNullOrEmpty(pf) ? null : Path.Combine(pf, "Autodesk");
                if (carpeta != null && Directory.Exists(carpeta))
                    foreach (var dir in Directory.EnumerateDirectories(carpeta, "Revit *"))
                    {
                        var m = Regex.Match(Path.GetFileName(dir), @"^Revit (\d{4})$");
                        if (m.Success && File.Exists(Path.Combine(dir, "Revit.exe")))
                            anios.Add(int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
                    }
                AnadeDeRegistro(anios);
            }
        }
        catch (Exception ex) { Registro.Log($"Versiones de Revit: {ex.Message}"); }

        return anios.Where(n => Admitidas.Contains(n)).OrderByDescending(n => n)
                    .Select(n => n.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
    }

    /// <summary>Añade los Revit instalados que diga el registro de Windows; se abre siempre la vista de 64 bits del registro.</summary>
    private static void AnadeDeRegistro(HashSet<int> anios)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var autodesk = hklm.OpenSubKey(@"SOFTWARE\Autodesk\Revit");
            if (autodesk == null) return;
            foreach (var anioTxt in autodesk.GetSubKeyNames())
            {
                if (!Regex.IsMatch(anioTxt, @"^\d{4}$")) continue;
                try
                {
                    using var anio = autodesk.OpenSubKey(anioTxt);
                    foreach (var sub in anio?.GetSubKeyNames().Where(s => s.StartsWith("REVIT-05:", StringComparison.OrdinalIgnoreCase)) ?? Enumerable.Empty<string>())
                    {
                        using var ent = anio!.OpenSubKey(sub);
                        if (ent?.GetValue("InstallationLocation") is string ruta)
                        {
                            var limpia = ruta.Trim().Trim('"');
                            if (limpia.Length > 0 && File.Exists(Path.Combine(limpia, "Revit.exe")))
                                anios.Add(int.Parse(anioTxt, System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                }
                catch { /* una entrada rara no puede hacer fallar la detección entera */ }
            }
        }
        catch (Exception ex) { Registro.Log($"Registro de Revit: {ex.Message}"); }
    }

    /// <summary>
    /// Qué Revit están abiertos, y por tanto no se les puede tocar el conector. El año sale de la ruta del proceso.
    /// </summary>
    public static HashSet<string> Abiertas()
    {
        try
        {
            if (Environment.GetEnvironmentVariable("VELBEREX_BETA_REVIT_ABIERTAS") is { } forzadas)
                return forzadas.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            if (ModoPruebas) return new HashSet<string>();

            var abiertas = new HashSet<string>();
            foreach (var p in Process.GetProcessesByName("Revit"))
                using (p)
                {
                    try
                    {
                        if (RevitEnRuta.Match(ProcesoRuta.De(p) ?? "") is { Success: true } m) abiertas.Add(m.Groups[1].Value);
                    }
                    catch { /* proceso que ya no es accesible */ }
                }
            return abiertas;
        }
        catch { return new HashSet<string>(); }
    }


    // --- poner o quitar el conector ------------------------------------------------------------

    /// <summary>
    /// <c>activo</c> deja el conector instalado y al día con esta app; si no, lo quita.
    /// </summary>
    public static Task PonerAsync(string version, bool activo)
    {
        if (!VersionValida(version)) throw new ErrorLocal(400, "PARAMETRO", "«version» debe ser como \"2027\"");
        if (!Instaladas().Contains(version)) throw new ErrorLocal(404, "SIN_REVIT_INSTALADO", $"Revit {version} was not found");

        if (activo) Sincroniza(version, explicito: true);
        else Quita(version);
        return Task.CompletedTask;
    }

    private static ErrorLocal Bloqueado() => new(409, "REVIT_ABIERTO", "Close Revit and try again");


    // --- copiar/quitar ficheros ----------------------------------------------------------------

    private static bool Iguales(string a, string b)
    {
        try
        {
            return File.Exists(a) && File.Exists(b)
                && new FileInfo(a).Length == new FileInfo(b).Length
                && File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
        }
        catch { return false; }
    }

    /// <summary>Copia sin dejar el fichero a medio escribir; si ya es igual no hace nada.</summary>
    private static bool CopiaAtomica(string origen, string destino)
        => Escribe(destino, File.ReadAllBytes(origen));

    /// <summary>Escribe sin dejar el fichero a medio escribir; si ya es igual no hace nada.</summary>
    private static bool Escribe(string destino, byte[] bytes)
    {
        if (File.Exists(destino) && new FileInfo(destino).Length == bytes.Length && File.ReadAllBytes(destino).AsSpan().SequenceEqual(bytes))
            return false;
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        var tmp = destino + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, destino, overwrite: true);
        }
        catch { try { File.Delete(tmp); } catch { /* ya quitada */ } throw; }
        return true;
    }

    /// <summary>Copia del conector empaquetado a la carpeta Addins. Devuelve qué cambió.</summary>
    /// <param name="explicito">Si el cliente lo pidió y Revit está abierto con un cargador distinto, falla para que
    /// el panel lo muestre; si no, el cargador se deja para cuando Revit esté cerrado.</param>
    private static Cambios Sincroniza(string version, bool explicito)
    {
        var origen = DirOrigen(version);
        var srcCargador = Path.Combine(origen, Cargador);
        var srcLogica   = Path.Combine(origen, Logica);
        var srcManifest = Path.Combine(origen, Manifiesto);
        var srcAddin    = Path.Combine(origen, Addin);
        // Si falta algún fichero empaquetado se da un error claro en vez de un «FileNotFoundException» crudo.
        foreach (var f in new[] { srcCargador, srcLogica, srcManifest, srcAddin })
            if (!File.Exists(f)) throw new ErrorLocal(500, "SIN_CONECTOR", $"Falta conectores\\revit\\revit{version}\\{Path.GetFileName(f)} junto a la app");

        var manifiesto = File.ReadAllText(srcManifest);
        var logica     = Lee(LineaVersion, manifiesto)
            ?? throw new ErrorLocal(500, "SIN_CONECTOR", $"conectores\\revit\\revit{version}\\{Manifiesto} no dice su versión");
        // El manifiesto empaquetado dice también la versión de su cargador.
        var cargador = Lee(LineaCargador, manifiesto)
            ?? throw new ErrorLocal(500, "SIN_CONECTOR", $"conectores\\revit\\revit{version}\\{Manifiesto} no dice la versión de su cargador");

        var destino     = DirConector(version);
        var dstCargador = Path.Combine(destino, Cargador);
        var dstLogica   = Path.Combine(destino, Logica);
        var dstManifest = Path.Combine(destino, Manifiesto);
        var dstAddin    = RutaAddin(version);
        // Con Revit abierto Windows no deja sustituir una dll: el cargador no se toca y se deja para más tarde.
        var cargadorInst    = CargadorInstalado(version);
        var instalado       = File.Exists(dstCargador);
        var cargadorAlDia   = instalado && (cargadorInst != null ? cargadorInst == cargador : Iguales(dstCargador, srcCargador));
        var cargadorCaduco  = instalado && !cargadorAlDia;
        var abierto     = Abiertas().Contains(version);
        var diferido    = false;
        if (cargadorCaduco && abierto)
        {
            if (explicito) throw Bloqueado();
            diferido = true;
            Registro.Log($"Conector de Revit {version}: el cargador instalado (v{cargadorInst ?? "?"}) es distinto del de la app (v{cargador}) " +
                         "pero Revit está abierto; se deja como está y se sustituirá cuando Revit esté cerrado");
        }
        var tocarCargador   = !instalado || (cargadorCaduco && !diferido);

        var cambioCargador = false;
        var cambiado = false;
        try
        {
            // El «.addin» y el cargador solo se copian si hace falta; la lógica y manifest.yml siempre.
            if (tocarCargador)  cambioCargador |= CopiaAtomica(srcCargador, dstCargador);
            cambiado |= CopiaAtomica(srcLogica, dstLogica);
            // Con Revit abierto el cargador instalado se queda como está, y el manifiesto se escribe con la versión
            // de ese cargador.
            var contenido = diferido
                ? new UTF8Encoding(false).GetBytes(ReemplazaCargador.Replace(manifiesto, "${1}" + (cargadorInst ?? "0"), count: 1))
                : File.ReadAllBytes(srcManifest);
            cambiado |= Escribe(dstManifest, contenido);
            if (!File.Exists(dstAddin) || tocarCargador)          cambioCargador |= CopiaAtomica(srcAddin, dstAddin);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Registro.Log($"Conector de Revit {version}: no se pudo instalar: {ex.Message}");
            if (tocarCargador && instalado) throw Bloqueado();
            throw;
        }

        if (cambioCargador)  Registro.Log($"Cargador de Revit {version} instalado (v{cargador})");
        if (cambiado) Registro.Log($"Conector de Revit {version} instalado (lógica {logica})");
        return new(cambioCargador, cambiado, diferido);
    }

    private static void Quita(string version)
    {
        var destino = DirConector(version);
        var addin   = RutaAddin(version);
        if (!Directory.Exists(destino) && !File.Exists(addin)) return;
        if (Abiertas().Contains(version)) throw Bloqueado();

        // Primero se aparta la carpeta y se quita el «.addin»; el borrado de la carpeta apartada se deja al final.
        var muerto = destino + ".quitando";
        var renombrado = false;
        try
        {
            if (Directory.Exists(muerto)) Directory.Delete(muerto, recursive: true);
            if (Directory.Exists(destino)) { Directory.Move(destino, muerto); renombrado = true; }
            if (File.Exists(addin)) File.Delete(addin);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (renombrado) { try { Directory.Move(muerto, destino); } catch { /* se deja como esté */ } }
            Registro.Log($"Conector de Revit {version}: no se pudo quitar: {ex.Message}");
            throw Bloqueado();
        }
        try { if (Directory.Exists(muerto)) Directory.Delete(muerto, recursive: true); }
        catch (Exception ex) { Registro.Log($"Restos del conector de Revit ({Carpeta}.quitando): {ex.Message}"); }
        Registro.Log($"Conector quitado de Revit {version}");
    }

    /// <summary>
    /// Pone al día el conector sin que lo haya pedido el cliente; los fallos solo se registran.
    /// </summary>
    public static void Refresca(string version)
    {
        try { Sincroniza(version, explicito: false); }
        catch (Exception ex) { Registro.Log($"Conector de Revit {version}: no se pudo actualizar: {ex.Message}"); }
    }

    /// <summary>
    /// Ruta del glTF que se manda: la versión aligerada si se pudo hacer; si «meshopt.dll» no está disponible o el
    /// aligerado falla, el glTF original.
    /// </summary>
    public static async Task<string> RutaParaEnviarAsync(string rutaGltf, string codigo, Action<int> progreso, CancellationToken ct)
    {
        if (!AligeraMalla.Disponible)
        {
            Registro.Log($"Revit {codigo}: no se aligera (meshopt.dll no disponible); se manda el glTF original");
            return rutaGltf;
        }

        await TurnoAligerado.WaitAsync(ct);
        try
        {
            var r = await Task.Run(() => AligeraMalla.Aligerar(rutaGltf, m => Registro.Log($"Revit {codigo}: {m}"), ct, perfil: PerfilAligerado, progreso: progreso), ct);
            var seg = (r.Ms / 1000.0).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("es-ES"));
            var lite = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(rutaGltf)))!, PerfilAligerado.Subcarpeta, AligeraMalla.NombreLigero);
            if (r.Aligerado && File.Exists(lite))
            {
                var detalle = r.Motivo == "ya estaba hecho"
                    ? $"geometría ya aligerada ({r.Originales} -> {r.Finales} triángulos; tope {Tope})"
                    : $"geometría aligerada {r.Originales} -> {r.Finales} triángulos (tope {Tope}; tope {(r.TopeAplicado ? "aplicado" : "no aplicado")}) en {seg} s";
                Registro.Log($"Revit {codigo}: {detalle}");
                return lite;
            }
            Registro.Log($"Revit {codigo}: se manda el glTF original ({(r.Motivo.Length > 0 ? r.Motivo : "sin motivo")}; {r.Originales} triángulos; tope {Tope})");
            return rutaGltf;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Registro.Log($"Revit {codigo}: geometría ligera no hecha ({ex.Message.ReplaceLineEndings(" ")}); se manda el glTF original");
            return rutaGltf;
        }
        finally { TurnoAligerado.Release(); }
    }

    public sealed record Cambios(bool Cargador, bool Logica, bool CargadorPendiente);
}
