using System.Security.Cryptography;

namespace RalleNo;

// Origen de cada orden que llega al servidor local.
public static class Origen
{
    public const string Ui = "ui";
    public const string Local = "local";
    public const string Arrastre = "arrastre";
    public const string Web = "web";

    /// Pase aleatorio nuevo para esta sesión.
    private static string Crear()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// Script que fija el pase en la ventana principal servida por el puerto local.
    public static string ScriptPase(int puerto)
        => $"(function(){{try{{if(window.parent===window&&location.origin==='http://127.0.0.1:{puerto}')" +
           $"window.__skyPase=\"{_pase}\";}}catch(e){{}}}})();";

    /// Con el pase correcto la orden viene de la interfaz; sin él, se toma como local.
    public static string Clasifica(string? cabecera)
    {
        if (string.IsNullOrEmpty(cabecera)) return Local;
        var a = System.Text.Encoding.UTF8.GetBytes(cabecera);
        var b = System.Text.Encoding.UTF8.GetBytes(_pase);
        // Comparación en tiempo constante.
        if (a.Length != b.Length
            || !CryptographicOperations.FixedTimeEquals(a, b))
            return Local;
        return Ui;
    }

    // Registra como mucho una vez por minuto una orden sin pase.
    private static long _ultimoLogTicks;
    public static void AvisaSinPase(string metodo, string ruta)
    {
        var ahora = Environment.TickCount64;
        var anterior = Interlocked.Read(ref _ultimoLogTicks);
        if (anterior != 0 && ahora - anterior < 60_000) return;
        if (Interlocked.CompareExchange(ref _ultimoLogTicks, ahora == 0 ? 1 : ahora, anterior) != anterior) return;
        Registro.Log($"Orden sin pase: {metodo} {ruta} (modo observación; se atiende igual)");
    }

    // El origen si es uno de los conocidos, o null.
    public static string? Valido(string? o)
        => o is Ui or Local or Arrastre or Web ? o : null;

    private static readonly string _pase = Crear();
}
