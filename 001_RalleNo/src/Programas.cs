namespace RalleNo;

/// <summary>Datos del D5 Render abierto por la App.</summary>
public sealed record D5Info(int Pid, DateTime Desde, string Version, bool Elevado = false);

/// <summary>
/// Los programas 3D que la app conoce, y por cada uno sus versiones: instaladas, abiertas y con
/// el conector puesto. Las instaladas (y su conector) se guardan hasta el próximo
/// <see cref="Refrescar"/>; las abiertas se vuelven a mirar como mucho cada 3 segundos, porque
/// <see cref="Objeto"/> se pide cada segundo o así.
/// </summary>
public static class Programas
{
    public static readonly IReadOnlyList<Programa> Todos =
    [
        new("3dsmax", "3ds Max", true, ["max"]),
        new("blender", "Blender", true, ["gltf", "fbx"]),
        new("sketchup", "SketchUp", true, ["glb"]),
        new("cinema4d", "Cinema 4D", true, ["fbx", "gltf"]),
        new("maya", "Maya", true, ["fbx"]),
        new("rhino", "Rhino", true, PuenteRhino.Formatos),
        new("houdini", "Houdini", true, PuenteHoudini.Formatos),
        new("revit", "Revit", true, ["gltf", "glb"]),
        new("unreal", "Unreal Engine", true, PuenteUnreal.Formatos),
        new("unity", "Unity", true, ["fbx"]),
        // D5 y Lumion no llevan conector: D5 se maneja por su ventana y a Lumion se le arrastra.
        new("d5", "D5 Render", true, PuenteD5.Formatos, SinConector: true),
        new("lumion", "Lumion", true, ["fbx"], SinConector: true, SoloArrastre: true),
    ];

    private static readonly object Cerrojo = new();

    // Por programa: sus versiones instaladas, cada una con «tiene el conector».
    private static Dictionary<string, List<(string Version, bool Conector)>>? _instaladas;
    private static DateTime _instaladasCuando = DateTime.MinValue;

    // Por programa: las versiones abiertas ahora (procesos), más D5, Lumion y los Unity.
    private static Dictionary<string, HashSet<string>> _abiertas = new();
    private static D5Info? _d5;
    private static LumionInfo? _lumion;
    private static List<ProyectoUnity> _unity = new();
    private static DateTime _abiertasCuando = DateTime.MinValue;
    private static int _generacion;
    private static Task? _mirando;

    private static readonly TimeSpan VigenciaAbiertas = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan VigenciaInstaladas = TimeSpan.FromMinutes(1);

    public static Programa? Buscar(string? id) => Todos.FirstOrDefault(p => p.Id == id);

    public static string Nombre(string id) => Buscar(id)?.Nombre ?? id;

    /// <summary>Olvida la foto: la próxima consulta vuelve a mirar instaladas y abiertas.</summary>
    public static void Refrescar()
    {
        lock (Cerrojo)
        {
            _instaladas = null;
            _abiertasCuando = DateTime.MinValue;
            _generacion++;
        }
    }

    /// <summary>
    /// Una fila por programa conocido (instalado o no): id, nombre, estado y sus versiones con
    /// <c>instalado</c>, <c>abierto</c>, <c>conector</c> y <c>conector_viejo</c>.
    /// </summary>
    public static List<Dictionary<string, object?>> Objeto(IReadOnlyList<Conexion>? conexiones)
    {
        conexiones ??= Conexiones.Lista();
        Dictionary<string, List<(string Version, bool Conector)>> instaladas;
        Dictionary<string, HashSet<string>> abiertas;
        List<ProyectoUnity> unity;
        lock (Cerrojo)
        {
            instaladas = Instaladas();
            AbiertasAlDia();
            abiertas = _abiertas;
            unity = _unity;
        }
        var filas = new List<Dictionary<string, object?>>();
        foreach (var p in Todos)
        {
            var inst = instaladas.GetValueOrDefault(p.Id) ?? new();
            var abiertasDe = abiertas.GetValueOrDefault(p.Id) ?? new HashSet<string>();
            var deConexiones = conexiones.Where(c => c.Programa == p.Id && c.VersionCorta.Length > 0).Select(c => c.VersionCorta);
            var versiones = new List<Dictionary<string, object?>>();
            foreach (var v in inst.Select(i => i.Version).Concat(abiertasDe).Concat(deConexiones).Distinct().ToList())
            {
                bool conector = p.SinConector || inst.Any(i => i.Version == v && i.Conector);
                if (p.Id == "unity")
                {
                    // En Unity el conector va en cada proyecto abierto de esa versión.
                    var proyectos = PuenteUnity.ProyectosAbiertos(v, conexiones);
                    conector = proyectos.Count > 0 && proyectos.All(x => PuenteUnity.TieneConector(x.Ruta));
                }
                versiones.Add(new Dictionary<string, object?>
                {
                    ["version"] = v,
                    ["instalado"] = inst.Any(i => i.Version == v),
                    ["abierto"] = abiertasDe.Contains(v) || conexiones.Any(c => c.Es(p.Id, v)),
                    ["conector"] = conector,
                    ["conector_viejo"] = ConectorApp.ConectorViejo(p.Id, v, conexiones),
                });
            }
            filas.Add(new Dictionary<string, object?>
            {
                ["id"] = p.Id,
                ["nombre"] = p.Nombre,
                ["estado"] = p.Disponible ? "disponible" : "no_disponible",
                ["versiones"] = versiones,
            });
        }
        return filas;
    }

    /// <summary>Las versiones de 3ds Max (año, instalado, abierto, puente puesto).</summary>
    public static object VersionesMax(IReadOnlyList<Conexion> conexiones)
    {
        var fila = Objeto(conexiones).First(x => (string?)x["id"] == "3dsmax");
        return ((List<Dictionary<string, object?>>)fila["versiones"]!)
            .Select(v => new Dictionary<string, object?>
            {
                ["anio"] = int.TryParse((string?)v["version"], out int a) ? a : 0,
                ["instalado"] = v["instalado"],
                ["abierto"] = v["abierto"],
                ["puente"] = v["conector"],
            }).ToList();
    }

    public static D5Info? D5Abierto() { lock (Cerrojo) { AbiertasAlDia(); return _d5; } }

    public static LumionInfo? LumionAbierto() { lock (Cerrojo) { AbiertasAlDia(); return _lumion; } }

    /// <summary>
    /// Los Unity abiertos con proyecto. Solo mira procesos: PuenteUnity.Instaladas la llama, así
    /// que nunca llama a Refrescar ni a las instaladas.
    /// </summary>
    public static IReadOnlyList<ProyectoUnity> UnityAbiertos() { lock (Cerrojo) { AbiertasAlDia(); return _unity; } }

    // Bajo Cerrojo.
    private static Dictionary<string, List<(string Version, bool Conector)>> Instaladas()
    {
        if (_instaladas != null && DateTime.UtcNow - _instaladasCuando < VigenciaInstaladas) return _instaladas;
        var r = new Dictionary<string, List<(string, bool)>>();
        void Pon(string id, Func<IEnumerable<string>> versiones, Func<string, bool> conector)
        {
            try { r[id] = versiones().Select(v => (v, conector(v))).ToList(); }
            catch (Exception e) { Registro.Log($"Versiones de {Nombre(id)}: {e.Message}"); }
        }
        Pon("3dsmax", () => PuenteMax.Instaladas().Select(a => a.ToString()), v => PuenteMax.TienePuente(int.Parse(v)));
        Pon("blender", PuenteBlender.Instaladas, PuenteBlender.TieneConector);
        Pon("sketchup", PuenteSketchUp.Instaladas, PuenteSketchUp.TieneConector);
        Pon("cinema4d", PuenteCinema4D.Instaladas, v => PuenteCinema4D.Instalados(v).Count > 0);
        Pon("maya", PuenteMaya.Instaladas, PuenteMaya.TieneConector);
        Pon("rhino", PuenteRhino.Instaladas, PuenteRhino.TieneConector);
        Pon("houdini", PuenteHoudini.Instaladas, PuenteHoudini.TieneConector);
        Pon("revit", PuenteRevit.Instaladas, PuenteRevit.TieneConector);
        Pon("unreal", PuenteUnreal.Instaladas, _ => PuenteUnreal.TieneConector());
        Pon("unity", PuenteUnity.Instaladas, _ => false);
        Pon("d5", PuenteD5.Instaladas, _ => true);
        Pon("lumion", PuenteLumion.Instaladas, _ => true);
        _instaladasCuando = DateTime.UtcNow;
        return _instaladas = r;
    }

    // Bajo Cerrojo. Sin foto (o tras Refrescar) se mira ahora; una foto pasada de tiempo se
    // renueva en segundo plano, porque mirar los procesos tarda y Objeto se pide a menudo.
    private static void AbiertasAlDia()
    {
        if (_abiertasCuando == DateTime.MinValue)
        {
            Pon(MiraAbiertas(), _generacion);
            return;
        }
        if (DateTime.UtcNow - _abiertasCuando < VigenciaAbiertas || _mirando is { IsCompleted: false }) return;
        int generacion = _generacion;
        _mirando = Task.Run(() =>
        {
            var a = MiraAbiertas();
            lock (Cerrojo) Pon(a, generacion);
        });
    }

    // Bajo Cerrojo; una foto de antes del último Refrescar no se pone.
    private static void Pon((Dictionary<string, HashSet<string>>, D5Info?, LumionInfo?, List<ProyectoUnity>) a, int generacion)
    {
        if (generacion != _generacion) return;
        (_abiertas, _d5, _lumion, _unity) = a;
        _abiertasCuando = DateTime.UtcNow;
    }

    private static (Dictionary<string, HashSet<string>>, D5Info?, LumionInfo?, List<ProyectoUnity>) MiraAbiertas()
    {
        var r = new Dictionary<string, HashSet<string>>();
        void Pon(string id, Func<IEnumerable<string>> abiertas)
        {
            try { r[id] = abiertas().ToHashSet(); }
            catch (Exception e) { Registro.Log($"{Nombre(id)} abiertos: {e.Message}"); }
        }
        Pon("3dsmax", () => PuenteMax.Abiertas().Select(a => a.ToString()));
        Pon("blender", PuenteBlender.Abiertas);
        Pon("sketchup", PuenteSketchUp.Abiertas);
        Pon("cinema4d", PuenteCinema4D.Abiertas);
        Pon("maya", PuenteMaya.Abiertas);
        Pon("rhino", PuenteRhino.Abiertas);
        Pon("houdini", PuenteHoudini.Abiertas);
        Pon("revit", PuenteRevit.Abiertas);
        Pon("unreal", PuenteUnreal.Abiertas);
        List<ProyectoUnity> unity;
        try { unity = PuenteUnity.Abiertos(); } catch { unity = new(); }
        r["unity"] = unity.Select(u => u.Version).ToHashSet();
        var d5 = PuenteD5.Proceso();
        r["d5"] = d5 is { } d ? [d.Version] : [];
        var lumion = PuenteLumion.Proceso();
        r["lumion"] = lumion is { } l ? [l.Version] : [];
        return (r, d5, lumion, unity);
    }
}
