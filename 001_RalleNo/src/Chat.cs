namespace RalleNo;

public static class Chat
{
    static object? _objeto;
    public static object? Objeto() => _objeto;

    // La configuración del chat se pregunta por /v1/estado: sólo se acepta una URL
    // https absoluta con su token. Una consulta al primer arranque, y a partir de ahí
    // una cada seis horas.
    public static void Iniciar()
    {
        if (!Modo.Cliente)
            return;

        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    using var doc = await ServidorRemoto.GetAsync("/v1/estado");
                    var raiz = doc.RootElement;
                    if (raiz.TryGetProperty("chat", out var chat)
                        && chat.ValueKind == System.Text.Json.JsonValueKind.Object
                        && chat.TryGetProperty("url", out var u)
                        && u.ValueKind == System.Text.Json.JsonValueKind.String
                        && chat.TryGetProperty("token", out var t)
                        && t.ValueKind == System.Text.Json.JsonValueKind.String
                        && Uri.TryCreate(u.GetString(), UriKind.Absolute, out var uri)
                        && uri.Scheme == Uri.UriSchemeHttps)
                        _objeto = new { url = u.GetString(), token = t.GetString() };
                }
                catch (Exception e)
                {
                    Registro.Log($"Chat: {e.Message}");
                }

                // Sin configuración, se reintenta cada minuto; con ella, cada seis horas
                // basta para reaccionar al cambio.
                await Task.Delay(_objeto is null
                    ? TimeSpan.FromMinutes(1) : TimeSpan.FromHours(6));
            }
        });
    }
}
