using System.Text.Json;

namespace RalleNo;

/// <summary>Los favoritos del usuario: en favoritos.json de la carpeta de datos, fuera del
/// catálogo (que se sustituye entero con cada versión).</summary>
public static class Usuario
{
    private static readonly object Cerrojo = new();
    private static HashSet<long>? _favoritos;

    private static string Ruta => Config.Ruta("favoritos.json");

    private static HashSet<long> Cargados()
    {
        if (_favoritos != null) return _favoritos;
        try { _favoritos = File.Exists(Ruta) ? JsonSerializer.Deserialize<HashSet<long>>(File.ReadAllText(Ruta)) : null; }
        catch (Exception e) { Registro.Log("Favoritos: " + e.Message); }
        return _favoritos ??= new HashSet<long>();
    }

    /// <summary>Marca o desmarca un favorito y devuelve cuántos hay.</summary>
    public static int Poner(long id, bool valor)
    {
        lock (Cerrojo)
        {
            var f = Cargados();
            if (valor ? f.Add(id) : f.Remove(id))
            {
                var tmp = Ruta + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(f));
                File.Move(tmp, Ruta, true);
            }
            return f.Count;
        }
    }

    public static int ContarFavoritos() { lock (Cerrojo) return Cargados().Count; }

    /// <summary>Copia de los ids favoritos, para las consultas del catálogo.</summary>
    public static HashSet<long> Favoritos() { lock (Cerrojo) return new HashSet<long>(Cargados()); }
}
