namespace RalleNo;

public static class PuenteBlender
{
    public static bool VersionValida(string? v) => throw new NotImplementedException();
    public static List<string> Instaladas() => throw new NotImplementedException();
    public static bool TieneConector(string v) => throw new NotImplementedException();
    public static string DirArranque(string v) => throw new NotImplementedException();
    public static Task PonerAsync(string v, bool activo) => throw new NotImplementedException();
}
