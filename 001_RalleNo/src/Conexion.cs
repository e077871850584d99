using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalleNo;

/// <summary>Una conexión del registro, con el puerto y el pid de su programa. Es un valor
/// inmutable: recargar el registro produce conexiones nuevas.</summary>
public sealed record Conexion(
    string Id,
    string Programa,
    string Version,
    int Puerto,
    int Pid,
    string Fichero,
    string ConectorFichero,
    DateTime Desde,
    JsonElement Ultimo,
    DateTime Cuando,
    DateTime CuandoOk,
    bool Ocupado,
    DateTime PrimerPlano)
{
    public string Nombre => Programas.Nombre(Programa);

    /// <summary>El programa consta como disponible en <see cref="Programas"/>; falso si no
    /// es conocido.</summary>
    public bool Disponible => Programas.Buscar(Programa)?.Disponible ?? false;

    /// <summary>Sirve como destino: programa disponible que lee alguno de los formatos que
    /// se le pueden pasar.</summary>
    public bool PuedeSerDestino => Disponible && Programa switch
    {
        "blender"   => Formatos.Any(f => f is "gltf" or "fbx"),
        "sketchup"  => Formatos.Contains("glb"),
        "cinema4d"  => Formatos.Any(f => f is "fbx" or "gltf"),
        "maya"      => Formatos.Contains("fbx"),
        "rhino"     => Formatos.Any(f => PuenteRhino.Formatos.Contains(f)),
        "houdini"   => Formatos.Any(f => PuenteHoudini.Formatos.Contains(f)),
        "revit"     => Formatos.Contains("gltf"),
        "unreal"    => Formatos.Any(f => PuenteUnreal.Formatos.Contains(f)),
        "unity"     => Formatos.Contains("fbx"),
        "d5"        => Formatos.Any(f => PuenteD5.Formatos.Contains(f)),
        "lumion"    => Formatos.Contains("fbx"),
        _           => Formatos.Contains("max"),
    };

    public string Software => $"{Nombre} {Version}".Trim();

    /// <summary>Los cuatro primeros caracteres de <see cref="Version"/> leídos como año;
    /// null si la versión es más corta o no empieza por un número.</summary>
    public int? Anio => Version.Length >= 4 && int.TryParse(Version.AsSpan(0, 4), out var a) ? a : null;

    /// <summary>La versión acortada a la parte con la que se comparan los destinos.</summary>
    public string VersionCorta => Programa switch
    {
        // D5 y Lumion se comparan por la versión entera
        "d5" or "lumion"          => Version,
        "unity"                   => PuenteUnity.VersionCorta(Version) ?? Version,
        // Rhino: sólo el número mayor
        "rhino"                   => Regex.Match(Version, @"^\d+") is { Success: true } r ? r.Value : Version,
        // Estos se cortan a «major.minor»
        "blender" or "unreal" or "houdini"
                                   => Regex.Match(Version, @"^\d+\.\d+") is { Success: true } b ? b.Value : Version,
        // En el resto, el año; si no lo hay, la versión entera
        _                         => Anio?.ToString(CultureInfo.InvariantCulture) ?? Version,
    };

    /// <summary>La conexión es de ese programa y su versión corta es esa.</summary>
    public bool Es(string programa, string version) =>
        Programa == programa && VersionCorta == version;

    private string? Texto(string campo) =>
        Ultimo.ValueKind == JsonValueKind.Object
        && Ultimo.TryGetProperty(campo, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>El renderer que anuncia el programa. Null si no declara uno.</summary>
    public string? Renderer => Texto("renderer");

    /// <summary>Proyecto activo del programa. Cadena vacía si no declara uno.</summary>
    public string Proyecto => Texto("project") ?? "";

    /// <summary>La versión del conector que anuncia el programa; a falta de ella, la del
    /// registro.</summary>
    public string Conector => Texto("version") ?? ConectorFichero;

    /// <summary>El anuncio dice que el programa corre con privilegios elevados.</summary>
    public bool Elevado => Ultimo.ValueKind == JsonValueKind.Object
        && Ultimo.TryGetProperty("elevated", out var v)
        && v.ValueKind == JsonValueKind.True;

    /// <summary>Los formatos que sabe leer: los del anuncio; a falta de ellos, los que
    /// declara <see cref="Programas"/>.</summary>
    public List<string> Formatos {
        get {
            var r = new List<string>();
            if (Ultimo.ValueKind == JsonValueKind.Object
                && Ultimo.TryGetProperty("formats", out var fs)
                && fs.ValueKind == JsonValueKind.Array)
                foreach (var f in fs.EnumerateArray())
                    if (f.ValueKind == JsonValueKind.String) r.Add(f.GetString()!);
            return r.Count > 0 ? r : [.. Programas.Buscar(Programa)?.Formatos ?? []];
        }
    }

    /// <summary>Los motores que declara el anuncio; vacía si no declara ninguno.</summary>
    public List<string> Motores {
        get {
            var r = new List<string>();
            if (Ultimo.ValueKind == JsonValueKind.Object
                && Ultimo.TryGetProperty("engines", out var es)
                && es.ValueKind == JsonValueKind.Array)
                foreach (var e in es.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String) r.Add(e.GetString()!);

            return r;
        }
    }

    /// <summary>Ocupado según el anuncio (<c>busy</c>) o según el registro
    /// (<see cref="Ocupado"/>).</summary>
    public bool EstaOcupado =>
        Ultimo.ValueKind == JsonValueKind.Object
            && Ultimo.TryGetProperty("busy", out var b)
            && b.ValueKind == JsonValueKind.True
        || Ocupado;

    // ── peticiones a esta conexión ──

    /// <summary>Le pregunta su estado por su puerto.</summary>
    public Task<JsonElement?> StateAsync() => Canal.StateAsync(Puerto);

    /// <summary>Le encola un trabajo con esos campos por su puerto.</summary>
    public Task<bool> EnqueueAsync(Dictionary<string, string> campos) => Canal.EnqueueAsync(Puerto, campos);
}
