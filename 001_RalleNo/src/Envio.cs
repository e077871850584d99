using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalleNo;

/// <summary>
/// Encolado del .max preparado en el programa 3D.
/// </summary>
public static class Envio
{
    /// <summary>
    /// Encola el .max en el programa 3D y, cuando la descarga termina, informa del resultado.
    /// </summary>
    public static async Task EncolarAsync(Resuelto r, string nombre, Descarga d, string via)
    {
        string dir = Resolver.DirModelo(r.Codigo, r.Titulo);
        var datos = new Dictionary<string, string?>
        {
            ["id"] = r.Codigo, ["maxfile"] = Resolver.RutaMax(r), ["assetdir"] = dir, ["name"] = nombre,
            ["ready"] = Path.Combine(dir, "_LISTO"), ["error"] = Path.Combine(dir, "_ERROR"), ["via"] = via,
            ["format"] = "max",
            ["file"] = Resolver.RutaMax(r),
        };
        // Si hay una conexión para el .max se usa; si no, el canal del puerto configurado.
        Conexion? destino = Conexiones.ConexionMax();
        bool enviado = destino != null
            ? await destino.EnqueueAsync(datos)
            : await Canal.EnqueueAsync(Config.Actual.PuertoMax, datos);
        string software = destino?.Nombre ?? "el programa 3D";
        Registro.Log("ENQUEUE " + r.Codigo + ": " + (enviado ? "aceptado" : software + " no contesta"));
        if (enviado) Registro.Estado("Enviado a " + software + ": " + nombre, true);
        await d.Tarea;
        if (d.Estado == "listo")
        {
            if (!enviado) Registro.Estado("Descargado. Abre " + software + " y vuelve a enviarlo", true);
            else Registro.Estado("Descargado, " + software + " lo fusiona: " + nombre, true);
        }
    }
}
