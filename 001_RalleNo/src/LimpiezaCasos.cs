namespace RalleNo;

public static class LimpiezaCasos
{
    public static int Ejecutar() => throw new NotImplementedException();
}
