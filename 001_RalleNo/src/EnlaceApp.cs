using System.Text.RegularExpressions;

namespace RalleNo;

/// <summary>
/// Enlace  obradex://  de esta aplicación: abrir el visor en un modelo
/// concreto sin consultar nada (el id viaja en el propio enlace).
///
/// <para><b>Forma del enlace</b>: <c>obradex://model/&lt;id&gt;</c> abre el
/// modelo; <c>obradex://open</c> solo muestra la ventana. Cualquier otra cosa
/// se descarta y queda en el registro.</para>
///
/// <para><b>Otra copia ya abierta</b>: la nueva deja el enlace en un fichero
/// (<c>enlace.txt</c>) y la abierta lo recoge y lo borra al leerlo.</para>
///
/// <para><b>Protocolo</b>: se registra en el registro del usuario, solo en la
/// instalación al uso o con una clave de prueba explícita.</para>
/// </summary>
public static class EnlaceApp
{
    public enum Tipo { Invalido, Abrir, Modelo }

    const string ClavePorDefecto = "obradex";
    const string ClaveAntigua    = "3dskyhub";
    const string PrefijoPrueba   = "obradex-prueba-";

    // Acepta la forma con y sin la barra final. <c>\z</c> es el final
    // *absoluto*: con Regex, <c>$</c> en .NET también casa antes de un
    // <c>\n</c> final.
    static readonly Regex Patron = new(
        @"^obradex://(?:model/([0-9]{1,12})|open)/?\z",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool EsEnlace(string a) =>
        a.StartsWith("obradex:", StringComparison.OrdinalIgnoreCase);

    public static (Tipo tipo, long id) Analiza(string? arg)
    {
        if (arg is null || arg.Length > 64) return (Tipo.Invalido, 0);
        var m = Patron.Match(arg);
        if (!m.Success) return (Tipo.Invalido, 0);
        if (!m.Groups[1].Success) return (Tipo.Abrir, 0);
        return long.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out long id) && id > 0
            ? (Tipo.Modelo, id)
            : (Tipo.Invalido, 0);
    }

    public static string Sanea(string? arg)
    {
        if (string.IsNullOrEmpty(arg)) return "";
        var sb = new System.Text.StringBuilder();
        string rec = arg.Length > 80 ? arg[..80] : arg;
        foreach (char c in rec) sb.Append(c >= 0x20 && c < 0x7f ? c : '?');
        return sb.ToString();
    }

    public static (Tipo tipo, long id) DeArgumentos(string[] args)
    {
        string? enl = args.FirstOrDefault(EsEnlace);
        if (enl is null) return (Tipo.Invalido, 0);
        var it = Analiza(enl);
        if (it.tipo == Tipo.Invalido)
            Registro.Log($"Enlace {ClavePorDefecto}:// ignorado (no es model/<id> ni open): {Sanea(enl)}");
        return it;
    }

    // ---- otra copia ya abierta ---------------------------------------

    static string FicheroEntrega => Config.Ruta("enlace.txt");

    /// <summary>Escribe el enlace para la copia ya abierta. Best-effort: si
    /// falla, la copia nueva sigue — solo arranca en frío, que es lo de antes.</summary>
    public static void Entregar(long id)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FicheroEntrega)!);
            // Un temporal propio por proceso: dos copias a la vez no se pisan,
            // y el fichero final aparece ya completo.
            var tmp = FicheroEntrega + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(tmp, $"obradex://model/{id}");
            File.Move(tmp, FicheroEntrega, true);
        }
        catch (Exception x) { Registro.Log($"Enlace: no se pudo pasar a la otra copia: {x.Message}"); }
    }

    public static bool HayEntregaPendiente() => File.Exists(FicheroEntrega);

    /// <summary>Coge lo entregado, si lo hay, y borra el fichero.</summary>
    public static long? RecogeEntregado()
    {
        try
        {
            var ruta = FicheroEntrega;
            if (!File.Exists(ruta)) return null;
            // Leer nunca exige poder borrar: bastan lectura y "borrar" compartidos.
            string texto;
            using (var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read,
                       FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sr = new StreamReader(fs))
                texto = sr.LeeComoMucho(1024);

            // Se borra en cuanto se lee, valga o no: así no se vuelve a procesar.
            try { File.Delete(ruta); } catch { /* lo retirará el siguiente arranque */ }

            var (tipo, id) = Analiza(texto.Trim());
            if (tipo == Tipo.Modelo) return id;
            Registro.Log($"Enlace entregado ignorado: {Sanea(texto)}");
        }
        catch (Exception x) { Registro.Log($"Enlace: no se pudo leer lo entregado: {x.Message}"); }
        return null;
    }

    static string LeeComoMucho(this StreamReader sr, int max)
    {
        var buf = new char[max];
        int n = sr.Read(buf, 0, max);
        return new string(buf, 0, Math.Max(n, 0));
    }

    public static void AbrirModelo(long id)
    {
        Registro.Log($"Enlace: abrir el modelo {id}");
        RalleNo.VentanaPrincipal.Mostrar();
        if (Sucesos.Conexiones > 0)
            Sucesos.Emitir(new { tipo = "abrir_modelo", id });
        else
            // La página todavía no está escuchando: se guarda un rato
            // (Validez) para que la recoja al cargar.
            lock (Cerrojo) { _pendiente = id; _pendienteDesde = DateTime.UtcNow; }
    }

    static readonly object Cerrojo      = new();
    static long?           _pendiente;
    static DateTime        _pendienteDesde;
    static readonly TimeSpan Validez    = TimeSpan.FromMinutes(10);

    /// <summary>Lo recoge la página en cuanto carga.</summary>
    public static long? TomaPendiente()
    {
        lock (Cerrojo)
        {
            long? id = _pendiente;
            _pendiente = null;
            return id.HasValue && DateTime.UtcNow - _pendienteDesde < Validez ? id : null;
        }
    }

    // ---- registro del protocolo --------------------------------------

    /// <summary>
    /// La clave a usar y dónde está el ejecutable al que llamarán los enlaces
    /// (<c>null</c> = aquí no se toca nada).
    ///
    /// <para>Con <c>VELBEREX_BETA_PROTOCOLO_CLAVE</c> se usa una clave de prueba,
    /// que debe empezar por <c>obradex-prueba-</c> y llevar solo letras,
    /// cifras, guiones y subrayados. Sin ella, solo en la instalación al uso
    /// (carpeta <c>current</c> junto a <c>Update.exe</c>).</para>
    /// </summary>
    static string? ClaveObjetivo(out string exe)
    {
        exe = Environment.ProcessPath ?? "";
        string? clave = Environment.GetEnvironmentVariable("VELBEREX_BETA_PROTOCOLO_CLAVE");
        if (!string.IsNullOrEmpty(clave))
        {
            if (!clave.StartsWith(PrefijoPrueba, StringComparison.Ordinal)
                || clave.Length <= PrefijoPrueba.Length
                || !clave.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')) return null;
            return clave;
        }

        // Solo se registra en la instalación al uso de cliente y con los datos
        // en su sitio por defecto.
        if (!Modo.Cliente || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VELBEREX_BETA_DATOS")))
            return null;
        string? dir = Path.GetDirectoryName(exe);
        if (dir is null || !string.Equals(Path.GetFileName(dir), "current", StringComparison.OrdinalIgnoreCase))
            return null;
        string? padre = Path.GetDirectoryName(dir);
        if (padre is null || !File.Exists(Path.Combine(padre, "Update.exe"))) return null;
        return ClavePorDefecto;
    }

    static string Orden(string exe) => $"\"{exe}\" \"%1\"";

    public static void Registrar()
    {
        try
        {
            var clave = ClaveObjetivo(out var exe);
            if (clave is null) return;
            // La clave antigua se limpia antes de mirar la propia: así se
            // retira aunque la propia ya esté bien.
            try { BorraSiEsNuestra(ClaveAntiguaDe(clave), exe); }
            catch (Exception x) { Registro.Log($"Protocolo: no se pudo limpiar la clave antigua: {x.Message}"); }
            var raiz = $@"Software\Classes\{clave}";

            using (var miraOrden = Microsoft.Win32.Registry.CurrentUser.OpenSubKey($@"{raiz}\shell\open\command"))
            using (var miraRaiz = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(raiz))
                if (miraOrden?.GetValue("") as string == Orden(exe)
                    && miraRaiz?.GetValue("URL Protocol") is not null)
                    return;

            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(raiz)!;
            k.SetValue("", $"URL:{ClavePorDefecto} Protocol");
            k.SetValue("URL Protocol", "");
            using (var ico = k.CreateSubKey("DefaultIcon")!) ico.SetValue("", $"\"{exe}\",0");
            using (var cmd = k.CreateSubKey(@"shell\open\command")!) cmd.SetValue("", Orden(exe));
            Registro.Log($"Protocolo {ClavePorDefecto}:// registrado ({clave}) hacia {exe}");
        }
        catch (Exception x) { Registro.Log($"Protocolo {ClavePorDefecto}://: no se pudo registrar: {x.Message}"); }
    }

    // La clave de la beta por defecto también se ponía con el nombre del proyecto.
    static string ClaveAntiguaDe(string clave) =>
        clave == ClavePorDefecto ? ClaveAntigua : clave + "-vieja";

    /// <summary>Solo si la clave sigue siendo la nuestra: no borrar si otro pasó
    /// por delante y se la quedó.</summary>
    static void BorraSiEsNuestra(string clave, string exe)
    {
        string raiz = $@"Software\Classes\{clave}";
        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey($@"{raiz}\shell\open\command"))
        {
            if (k is null) return;
            var v = k.GetValue("") as string ?? "";
            // Reconocerse por la ruta de la instalación al uso o por el
            // comando exacto de este ejecutable.
            if (!v.Contains(@"\current\3dskyhub.exe", StringComparison.OrdinalIgnoreCase)
                && v != Orden(exe))
                return;
        }
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(raiz, false);
        Registro.Log($"Protocolo: clave {clave} quitada");
    }

    public static void Quitar()
    {
        try
        {
            var clave = ClaveObjetivo(out var exe);
            if (clave is null) return;
            BorraSiEsNuestra(clave, exe);
            BorraSiEsNuestra(ClaveAntiguaDe(clave), exe);
        }
        catch { }
    }
}
