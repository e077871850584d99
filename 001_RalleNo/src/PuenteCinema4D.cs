namespace RalleNo;

public static class PuenteCinema4D
{
    public static bool VersionValida(string? v) => throw new NotImplementedException();
    public static List<string> Instaladas() => throw new NotImplementedException();
    public static List<string> Instalados(string v) => throw new NotImplementedException();
    public static Task PonerAsync(string v, bool activo) => throw new NotImplementedException();
}
