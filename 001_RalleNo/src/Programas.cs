namespace RalleNo;

public sealed record D5Info(int Pid, DateTime Desde, string Version, bool Elevado = false);

public static class Programas
{
    public static Programa? Buscar(string? id) => throw new NotImplementedException();
    public static string Nombre(string id) => throw new NotImplementedException();
    public static void Refrescar() => throw new NotImplementedException();
    public static List<Dictionary<string, object?>> Objeto(IReadOnlyList<Conexion>? conexiones) => throw new NotImplementedException();
    public static object VersionesMax(IReadOnlyList<Conexion> conexiones) => throw new NotImplementedException();
    public static D5Info? D5Abierto() => throw new NotImplementedException();
    public static LumionInfo? LumionAbierto() => throw new NotImplementedException();
    public static IReadOnlyList<ProyectoUnity> UnityAbiertos() => throw new NotImplementedException();
}
