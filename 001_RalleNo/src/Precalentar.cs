using System.Text.Json;

namespace RalleNo;

/// <summary>
/// Pide al servidor que prepare de antemano la versión máxima de un modelo cuando se muestra, salvo que ya esté en disco. Best-effort: una vez por
/// modelo cada media hora y con un tope de pedidos por minuto; si algo falla, el modelo se puede volver a intentar.
/// </summary>
public static class Precalentar
{
    /// <summary>Tiempo durante el que no se vuelve a pedir el mismo modelo.</summary>
    private static readonly TimeSpan Validez = TimeSpan.FromMinutes(30);

    private static readonly Dictionary<long, DateTime> _hechos = new();

    /// <summary>Como mucho estos pedidos por minuto.</summary>
    private const int PorMinuto = 30;
    private static readonly Queue<DateTime> _ritmo = new();

    /// <summary>Pide al servidor que prepare un modelo si no se pidió hace poco y no está ya en disco.</summary>
    public static void Modelo(long id)
    {
        if (!Modo.Cliente || !Cuenta.Conectada)
        {
            return;
        }
        var ahora = DateTime.UtcNow;
        lock (_hechos)
        {
            if (_hechos.TryGetValue(id, out var hecho) && ahora - hecho < Validez)
            {
                return;
            }
            while (_ritmo.Count > 0 && ahora - _ritmo.Peek() > TimeSpan.FromMinutes(1)) // los pedidos de hace más de un minuto ya no cuentan
            {
                _ritmo.Dequeue();
            }
            if (_ritmo.Count >= PorMinuto)
            {
                return; // tope por minuto alcanzado
            }
            _ritmo.Enqueue(ahora);
            _hechos[id] = ahora;
            if (_hechos.Count > 2000) // barrido de los caducados, para no crecer sin fin
            {
                foreach (var viejo in _hechos.Where(p => ahora - p.Value > Validez).Select(p => p.Key).ToList())
                {
                    _hechos.Remove(viejo);
                }
            }
        }
        _ = Task.Run(async () =>
        {
            try
            {
                var (_, ent, _) = Acciones.Preparar(id);
                var extPref = Acciones.FormatoSiHay(Conexiones.Destino, ent.Ric) ?? "max";
                var dir = Resolver.DirModelo(ent.Codigo, ent.Titulo);
                if (extPref == "max" ? File.Exists(Path.Combine(dir, "_LISTO")) : Descargas.PrincipalGuardado(dir, extPref) != null)
                {
                    return; // ya está en disco: no hace falta pedirlo
                }
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var resp = await ServidorRemoto.PostAsync($"/v1/modelo/{id}/prepara", new PedidoPrepara(), cts.Token);
            }
            catch
            {
                lock (_hechos)
                {
                    _hechos.Remove(id); // que el próximo mostrar lo intente de nuevo entero
                }
            }
        });
    }
}
