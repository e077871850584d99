using System.Text.Json;

namespace RalleNo;

public static class Json
{
    public static JsonSerializerOptions Opciones => throw new NotImplementedException();
    public static string Texto(object? valor) => throw new NotImplementedException();
}
