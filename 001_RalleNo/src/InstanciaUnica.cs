namespace RalleNo;

public static class InstanciaUnica
{
    public static bool Adquirir(long? modelo, bool abrir) => throw new NotImplementedException();
}
