using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace RalleNo;

public static class Canal
{
    // Una petición, una respuesta, conexión desechable. Devuelve la primera línea de la
    // respuesta (null si no hubo) y si se llegó a conectar con el puerto.
    public static async Task<(string? Respuesta, bool Conecto)> PeticionAsync(
        int puerto, string orden, Dictionary<string, string> campos, int timeoutMs)
    {
        var conecto = false;
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync("127.0.0.1", puerto, cts.Token);
            conecto = true;
            using var ns = tcp.GetStream();
            var msg = new StringBuilder(orden).Append('\n');
            foreach (var (k, v) in campos)
                msg.Append(k).Append('=').Append(v.ReplaceLineEndings(" ")).Append('\n');
            msg.Append("END\n");
            await ns.WriteAsync(Encoding.UTF8.GetBytes(msg.ToString()), cts.Token);

            using var ms = new MemoryStream();
            var buf = new byte[4096];
            int n;
            do
            {
                n = await ns.ReadAsync(buf, cts.Token);
                if (n == 0) break;
                ms.Write(buf, 0, n);
            }
            while (Array.IndexOf(buf, (byte)'\n', 0, n) < 0);

            var bruto = Encoding.UTF8.GetString(ms.ToArray()).Trim();
            return (bruto.Length == 0 ? null : bruto.Split('\n')[0].Trim(), conecto);
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or IOException)
        {
            // Tiempo agotado, puerto cerrado o conexión cortada: sin respuesta.
            return (null, conecto);
        }
    }

    // La raíz si la respuesta es un objeto JSON con ok:true; null si no hay respuesta
    // o ok no es true.
    static JsonElement? SiOk(string? resp)
    {
        if (resp is null) return null;
        using var doc = JsonDocument.Parse(resp);
        return doc.RootElement.ValueKind == JsonValueKind.Object
            && doc.RootElement.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True
            ? doc.RootElement.Clone()
            : null;
    }

    public static async Task<(JsonElement? Estado, bool Conecto)> PingAsync(int puerto)
    {
        var (resp, conecto) = await PeticionAsync(puerto, "VELBEREX 1 PING",
            new Dictionary<string, string>(), timeoutMs: 800);
        try { return (SiOk(resp), conecto); }
        catch (Exception) { return (null, conecto); }
    }

    // La lectura del estado, por canal: la raíz con ok:true; null en cualquier otro caso.
    public static async Task<JsonElement?> StateAsync(int puerto)
    {
        try { return SiOk((await PeticionAsync(puerto, "VELBEREX 1 STATE", new Dictionary<string, string>(), timeoutMs: 2000)).Respuesta); }
        catch { return null; }
    }

    // La línea ENQUEUE por canal: acusa o no.
    public static async Task<bool> EnqueueAsync(int puerto, Dictionary<string, string> campos)
    {
        try { return SiOk((await PeticionAsync(puerto, "VELBEREX 1 ENQUEUE", campos, timeoutMs: 90000)).Respuesta) is not null; }
        catch (Exception e) { Registro.Log($"ENQUEUE falló: {e.Message}"); return false; }
    }
}
