using System.Text.Json;

namespace RalleNo;

/// <summary>
/// Respuesta no 2xx del servidor (o fallo de red, con <see cref="Estado"/> 0): el estado HTTP,
/// el código y el aviso del cuerpo, la espera de Retry-After y el cupo y el freno que mande.
/// </summary>
public sealed class ErrorServidor : Exception
{
    public int Estado { get; init; }
    public string? Codigo { get; init; }
    public string? Aviso { get; init; }
    public TimeSpan? Espera { get; init; }
    public JsonElement? Cupo { get; init; }
    public JsonElement? Freno { get; init; }

    public ErrorServidor(int estado, string mensaje, Exception? interna = null) : base(mensaje, interna) => Estado = estado;
}
