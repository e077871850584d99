using System.Text.Encodings.Web;
using System.Text.Json;

namespace RalleNo;

/// <summary>JSON de la app local: sin política de nombres (las claves salen tal cual) y sin
/// escapar acentos ni &lt;&gt;. Mismo objeto, mismo texto: Conexiones compara textos.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Opciones = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Texto(object? valor)
        => JsonSerializer.Serialize(valor, valor?.GetType() ?? typeof(object), Opciones);
}
