namespace RalleNo;

public static class Sucesos
{
    public static int Conexiones => throw new NotImplementedException();
    public static void Emitir(object suceso) => throw new NotImplementedException();
}
