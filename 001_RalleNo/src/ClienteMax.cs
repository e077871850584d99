using System.Text.Json;

namespace RalleNo;

// Capa fina sobre Conexiones: expone el estado de la conexión con 3ds Max y del
// destino activo, y el envío del ENQUEUE de una tarjeta.
public static class ClienteMax
{
    public static event Action<string>? EstadoCambiado
    {
        add => Conexiones.EstadoCambiado += value;
        remove => Conexiones.EstadoCambiado -= value;
    }

    public static string TextoEstado => Conexiones.TextoEstado;

    public static void Iniciar() => Conexiones.Iniciar();

    public static JsonElement? Ultimo => Conexiones.ConexionMax()?.Ultimo;

    public static int? AnioMax => Conexiones.ConexionMax()?.Anio;

    public static string? Renderer => Conexiones.Destino?.Renderer;

    public static string? Software => Conexiones.Destino?.Software;

    public static Dictionary<string, object?> Objeto() => Conexiones.ObjetoMax(null);

    public static void RefrescarVersiones()
    {
        Programas.Refrescar();
        Conexiones.EmitirSiCambia();
    }

    public static Task<JsonElement?> StateAsync() =>
        Conexiones.Destino?.StateAsync() ?? Task.FromResult<JsonElement?>(null);

    public static Task<bool> EnqueueAsync(Dictionary<string, string> campos) =>
        Conexiones.Destino?.EnqueueAsync(campos) ?? Task.FromResult(false);
}
