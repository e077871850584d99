using System.Text.Json;

namespace RalleNo;

public sealed class ErrorServidor : Exception
{
    public int Estado { get; init; }
    public string? Codigo { get; init; }
    public string? Aviso { get; init; }
    public TimeSpan? Espera { get; init; }
    public JsonElement? Cupo { get; init; }
    public JsonElement? Freno { get; init; }
}
