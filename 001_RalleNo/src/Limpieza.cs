using System.Text.RegularExpressions;

namespace RalleNo;

/// <summary>
/// Quita los datos personales de todo texto que sale en un aviso o en un
/// diagnóstico: la carpeta del usuario, su nombre y el del equipo, correos,
/// la llave de la cuenta (y cualquier Bearer) y los tokens y firmas de las URL.
/// El resto queda igual (líneas, códigos de modelo, ids en hexadecimal).
/// Aplicarla dos veces da lo mismo que una; nunca lanza.
/// </summary>
public static class Limpieza
{
    private static readonly Regex CarpetaWindows = new(@"(?i)\b([a-z]:[\\/]+(?:users|documents and settings)[\\/]+)(?!<)[^\\/\r\n""'<>:|*?,;]+", RegexOptions.Compiled);
    private static readonly Regex CarpetaUnix = new(@"(/home/|/Users/)(?!<)[^/\s""'<>]+", RegexOptions.Compiled);
    private static readonly Regex Correo = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}", RegexOptions.Compiled);
    private static readonly Regex Bearer = new(@"(?i)\b(Bearer[ \t]+)[A-Za-z0-9._~+/=-]+", RegexOptions.Compiled);
    private static readonly Regex Parametro = new(@"(?i)([?&;][\w.-]*(?:token|signature|sig|key|credential)=)[^&\s""'#<>]+", RegexOptions.Compiled);

    public static string Limpia(string texto)
    {
        var s = texto ?? "";
        try
        {
            if (s.Length == 0) return s;

            // La carpeta del usuario tal cual (con \, / o \\ de JSON entre sus partes).
            var perfil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var partes = perfil.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length > 0 && perfil.Length > 3)
                s = Regex.Replace(s, (perfil.StartsWith("/") ? "/" : "") + string.Join(@"[\\/]+", partes.Select(Regex.Escape)) + @"(?![\w.-])",
                    "<perfil>", RegexOptions.IgnoreCase);

            // Cualquier otra carpeta de usuario (C:\Users\<nombre>, /home/<nombre>).
            s = CarpetaWindows.Replace(s, "$1<usuario>");
            s = CarpetaUnix.Replace(s, "$1<usuario>");

            // Los correos antes que los nombres: el nombre suele ir dentro.
            s = Correo.Replace(s, "<email>");

            string? llave = null;
            try { llave = Cuenta.Token; } catch { }
            if (!string.IsNullOrEmpty(llave)) s = s.Replace(llave, "<llave>");
            s = Bearer.Replace(s, "$1<llave>");
            s = Parametro.Replace(s, "$1<oculto>");

            s = Nombre(s, Environment.UserName, "<usuario>");
            s = Nombre(s, Environment.MachineName, "<equipo>");
            return s;
        }
        catch (Exception)
        {
            return s;
        }
    }

    /// <summary>Cambia el nombre como palabra entera; los de una letra se dejan.</summary>
    private static string Nombre(string s, string? nombre, string marca) =>
        string.IsNullOrEmpty(nombre) || nombre!.Length < 2 ? s
            : Regex.Replace(s, @"(?<![\w<.-])" + Regex.Escape(nombre) + @"(?![\w>-])", marca, RegexOptions.IgnoreCase);
}
