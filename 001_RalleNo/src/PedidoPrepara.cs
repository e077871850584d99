using System.Text.Json.Serialization;

namespace RalleNo;

/// <summary>Cuerpo de POST /v1/modelo/{id}/prepara: el motor con que se preparará el .max.</summary>
public sealed class PedidoPrepara
{
    [JsonPropertyName("motor")] public string Motor { get; set; } = Config.Actual.Ajustes.Motor;
}
