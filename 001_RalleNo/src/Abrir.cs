namespace RalleNo;

using System.Diagnostics;

/// <summary>
/// Abrir enlaces y carpetas en el sistema. Con VELBEREX_BETA_NO_ABRIR=1 solo escribe en el log y no
/// abre nada. Sin la variable usa Process.Start.
/// </summary>
public static class Abrir {
    static bool Simulado => Environment.GetEnvironmentVariable("VELBEREX_BETA_NO_ABRIR") == "1";

    /// <summary>¿Esta dirección se puede abrir en el navegador? Solo las https de la web propia
    /// (con o sin www) o las que empiezan por la web base configurada.</summary>
    public static bool UrlPermitida(string url) {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttps && (uri.Host.Equals("callalio.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals("www.callalio.com", StringComparison.OrdinalIgnoreCase))) return true;
        return url.StartsWith(Config.Actual.WebBase.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
    }

    public static void Url(string url) {
        if (Simulado) { Registro.Log("[simulado] abrir navegador: " + url); return; }
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Registro.Log("No se pudo abrir el navegador: " + e.Message); }
    }

    public static void Carpeta(string carpeta) {
        Directory.CreateDirectory(carpeta);
        if (Simulado) { Registro.Log("[simulado] abrir carpeta: " + carpeta); return; }
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + carpeta + "\"") { UseShellExecute = true }); }
        catch (Exception e) { Registro.Log("No se pudo abrir el Explorador: " + e.Message); }
    }
}
