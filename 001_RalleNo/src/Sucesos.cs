using System.Threading.Channels;

namespace RalleNo;

/// <summary>Sucesos para la página: cada Emitir va, ya en JSON, a todas las escuchas abiertas
/// del flujo de sucesos del servidor local. Sin escuchas se pierde.</summary>
public static class Sucesos
{
    // Por escucha, una cola con tope: Emitir nunca espera (se llama con cerrojos tomados);
    // si la página no da abasto, se pierden los más viejos.
    private const int Tope = 256;

    private static readonly object Cerrojo = new();
    private static readonly List<Channel<string>> Escuchas = new();

    /// <summary>Escuchas abiertas ahora.</summary>
    public static int Conexiones { get { lock (Cerrojo) return Escuchas.Count; } }

    public static void Emitir(object suceso)
    {
        Channel<string>[] a;
        lock (Cerrojo)
        {
            if (Escuchas.Count == 0) return;
            a = Escuchas.ToArray();
        }
        string texto;
        try { texto = Json.Texto(suceso); }
        catch (Exception ex) { Registro.Log("Suceso no serializable: " + ex.Message); return; }
        foreach (var c in a) c.Writer.TryWrite(texto);
    }

    /// <summary>Abre una escucha; se cierra y deja de contar al cancelar <paramref name="ct"/>.</summary>
    public static ChannelReader<string> Suscribir(CancellationToken ct)
    {
        var c = Channel.CreateBounded<string>(new BoundedChannelOptions(Tope)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
        lock (Cerrojo) Escuchas.Add(c);
        ct.Register(() =>
        {
            lock (Cerrojo) Escuchas.Remove(c);
            c.Writer.TryComplete();
        });
        return c.Reader;
    }
}
