namespace RalleNo;

public static class Limpieza
{
    public static string Limpia(string texto) => throw new NotImplementedException();
}
