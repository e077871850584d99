namespace RalleNo;

public static class Registro
{
    private static readonly object Cerrojo = new();

    public static void Log(string mensaje)
    {
        try
        {
            var línea = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {mensaje.ReplaceLineEndings(" ")}{Environment.NewLine}";
            lock (Cerrojo) { Directory.CreateDirectory(Config.Ruta("log")); File.AppendAllText(Config.Ruta("log", "app.log"), línea); }
        }
        catch { }
    }

    /// <summary>Anota el mensaje en el registro (si «aFichero») y se lo pasa a quien
    /// escuche «Accion».</summary>
    public static void Estado(string mensaje, bool aFichero = true)
    {
        if (aFichero) Log(mensaje);
        Accion?.Invoke(mensaje);
    }

    public static event Action<string>? Accion;
}
