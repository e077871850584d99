using System.Security.Cryptography;
using System.Text;

namespace RalleNo;

// Logos de marca de las fichas: los remotos se bajan del CDN la primera vez y quedan
// después en caché bajo marcas; los locales vienen con el lanzador. Cada marca lleva
// su alto calibrado; una marca sin calibrar no tiene logo.
public static class Marcas
{
    private const string Cdn = "https://callalio.b-cdn.net/sidebar_svg/";

    /// <summary>Dónde bajar los remotos, sin barra al final: la variable (pruebas) ocupa el lugar del CDN.</summary>
    private static string Base => (Environment.GetEnvironmentVariable("VELBEREX_BETA_MARCAS_BASE") ?? Cdn).Trim().TrimEnd('/');

    public static int Alto(string marca)
        => Tabla.TryGetValue(marca, out var m) ? m.Alto : 0;

    // Nombres con logo propio.
    public static bool Tiene(string marca) => Tabla.ContainsKey(marca);

    public static async Task<string?> ObtenerAsync(string marca)
    {
        if (!Tabla.TryGetValue(marca, out var m)) return null;
        string destino;
        if (m.Url.StartsWith("local:", StringComparison.Ordinal))
        {
            var f = Path.Combine(AppContext.BaseDirectory, "marcas", m.Url[6..]);
            return File.Exists(f) ? f : null;
        }
        var clave = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(m.Url)))[..16].ToLowerInvariant();
        destino = Config.Ruta("marcas", clave + ".svg");
        if (File.Exists(destino)) return destino;
        await Cerrojo.WaitAsync();
        try
        {
            if (File.Exists(destino)) return destino;
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            var b = await Http.GetByteArrayAsync(Base + "/" + m.Url[Cdn.Length..]);
            if (b.Length < 50) return null;
            var tmp = destino + ".tmp";
            await File.WriteAllBytesAsync(tmp, b);
            File.Move(tmp, destino, true);
            return destino;
        }
        catch (Exception e)
        {
            Registro.Log($"Logo de marca no disponible ({marca}): {e.Message}");
            return null;
        }
        finally { Cerrojo.Release(); }
    }

    private static readonly Dictionary<string, (string Url, int Alto)> Tabla =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["3dsky"] = ("https://callalio.b-cdn.net/sidebar_svg/3dsky.svg", 23),
            ["CG AXIS"] = ("https://callalio.b-cdn.net/sidebar_svg/Cgaxis.svg", 14),
            ["Dimensiva"] = ("https://callalio.b-cdn.net/sidebar_svg/Dimensiva.svg", 15),
            ["Globe Plants"] = ("https://callalio.b-cdn.net/sidebar_svg/GlobePlants.svg", 16),
            ["Maxtree"] = ("https://callalio.b-cdn.net/sidebar_svg/MaxTree.svg", 16),
            // Locales: svg en la carpeta marcas junto al ejecutable.
            ["Humano"] = ("local:humano.svg", 16),
            ["Quixel Megascans"] = ("local:quixel.svg", 24),
        };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly SemaphoreSlim Cerrojo = new(1, 1);
}
