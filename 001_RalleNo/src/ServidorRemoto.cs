using System.Text.Json;

namespace RalleNo;

public static class ServidorRemoto
{
    public static HttpClient Http => throw new NotImplementedException();
    public static HttpClient HttpFicheros => throw new NotImplementedException();
    public static Task<JsonDocument> GetAsync(string ruta, CancellationToken ct = default) => throw new NotImplementedException();
    public static Task<JsonDocument> PostAsync(string ruta, object cuerpo, CancellationToken ct = default,
        IEnumerable<(string Nombre, string Valor)>? cabeceras = null) => throw new NotImplementedException();
    public static ErrorServidor Traducir(HttpResponseMessage rsp, string cuerpo) => throw new NotImplementedException();
}
