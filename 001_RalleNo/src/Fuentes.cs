using Microsoft.Data.Sqlite;

namespace RalleNo;

/// <summary>
/// Los formatos de fichero de cada modelo en la instalación de este cliente.
///
/// <list type="bullet">
/// <item>Copia de <b>servidor</b>: se leen los modelos del índice local.
/// Siempre <c>[max]</c>.</item>
/// <item>Copia de <b>cliente</b>: se leen de la tabla <c>fuente</c> del
/// catálogo (columnas <c>formatos</c> y <c>origen</c>, si existen).</item>
/// </list>
///
/// <para>Lo cargado se guarda y solo se recarga si cambia la versión del
/// catálogo o la fecha del índice.</para>
/// </summary>
public static class Fuentes
{
    static readonly object Cerrojo = new();

    static Dictionary<string, string[]> _formatos = new();
    static HashSet<string> _antiguos = new();
    static string _clave = "";
    static readonly string[] SoloMax = ["max"];

    /// <summary>El modelo tiene alguna fuente conocida.</summary>
    public static bool Disponible(string? ric)
    {
        if (string.IsNullOrEmpty(ric)) return false;
        lock (Cerrojo) { Asegurar(); return _formatos.ContainsKey(ric); }
    }

    /// <summary>El listado de formatos del modelo (vacío si no se conoce).</summary>
    public static string[] Formatos(string? ric)
    {
        if (string.IsNullOrEmpty(ric)) return Array.Empty<string>();
        lock (Cerrojo) { Asegurar(); return _formatos.TryGetValue(ric, out var f) ? f : Array.Empty<string>(); }
    }

    /// <summary>La <c>fuente</c> del modelo tiene el formato antiguo.</summary>
    public static bool EsSoloMax(string? ric)
    {
        if (string.IsNullOrEmpty(ric)) return false;
        lock (Cerrojo) { Asegurar(); return _antiguos.Contains(ric); }
    }

    /// <summary>
    /// Recarga si ha cambiado lo leído: en el cliente, la versión del
    /// catálogo; en el servidor, la fecha de escritura del índice.
    /// </summary>
    static void Asegurar()
    {
        string clave;
        if (Modo.Cliente)
        {
            clave = "c" + Catalogo.Version;
        }
        else
        {
            string ruta = Resolver.RutaIndice();
            clave = File.Exists(ruta)
                ? "l" + File.GetLastWriteTimeUtc(ruta).Ticks
                : "l-";
        }
        if (clave == _clave) return;

        _clave = clave;   // Cargar la borra si la lectura falla, para leer otra vez en la próxima consulta
        var antiguos = new HashSet<string>();
        _formatos = Cargar(antiguos);
        _antiguos = antiguos;
    }

    /// <summary>
    /// Convierte la lista separada por comas en un array que empieza siempre
    /// por <c>max</c>, en minúsculas y sin repetidos. Las listas iguales
    /// comparten el mismo array a través de <paramref name="pool"/>.
    /// </summary>
    static string[] Parsear(string? texto, Dictionary<string, string[]> pool)
    {
        if (string.IsNullOrWhiteSpace(texto)) return SoloMax;

        var lista = new List<string> { "max" };
        foreach (var t in texto.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string f = t.ToLowerInvariant();
            if (f.Length > 0 && !lista.Contains(f)) lista.Add(f);
        }
        if (lista.Count == 1) return SoloMax;

        string clave = string.Join(",", lista);
        if (!pool.TryGetValue(clave, out var existente)) pool[clave] = existente = [.. lista];
        return existente;
    }

    /// <summary>Recoge también los marcados como heredados del formato antiguo.</summary>
    static Dictionary<string, string[]> Cargar(HashSet<string> antiguos)
    {
        var m = new Dictionary<string, string[]>();
        try
        {
            if (Modo.Cliente)
            {
                // Un catálogo de una versión anterior puede no tener las
                // columnas formatos y origen: se comprueban antes y, si
                // faltan, se leen como NULL.
                Catalogo.Con(cx =>
                {
                    bool tieneFormatos, tieneOrigen;
                    using (var pragma = cx.CreateCommand())
                    {
                        pragma.CommandText = "SELECT 1 FROM pragma_table_info('fuente') WHERE name='formatos'";
                        tieneFormatos = pragma.ExecuteScalar() is not null;
                        pragma.CommandText = "SELECT 1 FROM pragma_table_info('fuente') WHERE name='origen'";
                        tieneOrigen = pragma.ExecuteScalar() is not null;
                    }
                    using var cmd = cx.CreateCommand();
                    cmd.CommandText = "SELECT ric, " + (tieneFormatos ? "formatos" : "NULL")
                                    + ", " + (tieneOrigen ? "origen" : "NULL") + " FROM fuente";
                    using var rs = cmd.ExecuteReader();
                    var pool = new Dictionary<string, string[]>();
                    while (rs.Read())
                    {
                        string ric = rs.GetString(0);
                        m[ric] = Parsear(rs.IsDBNull(1) ? null : rs.GetString(1), pool);
                        // Marcado por el catálogo como del formato antiguo.
                        if (!rs.IsDBNull(2) && rs.GetString(2) == "antiguo") antiguos.Add(ric);
                    }
                    return 0;
                });
            }
            else
            {
                // Copia de servidor: el índice local, en solo lectura y sin pool.
                string ruta = Resolver.RutaIndice();
                if (!File.Exists(ruta))
                    return m;

                var csb = new SqliteConnectionStringBuilder
                {
                    DataSource = ruta,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false
                };
                using var cx = new SqliteConnection(csb.ToString());
                cx.Open();

                using var cmd = cx.CreateCommand();
                cmd.CommandText = "SELECT ric FROM modelos";
                using var rs = cmd.ExecuteReader();
                while (rs.Read())
                {
                    // Un ric NULL se salta.
                    if (rs.IsDBNull(0)) continue;
                    // El índice no guarda formatos: se da solo max.
                    m[rs.GetString(0)] = SoloMax;
                }
            }
        }
        catch (Exception x)
        {
            Registro.Log("Fuentes: " + x.Message);
            _clave = "";
        }
        return m;
    }
}
