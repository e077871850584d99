namespace RalleNo;

public static class Usuario
{
    public static int Poner(long id, bool valor) => throw new NotImplementedException();
    public static int ContarFavoritos() => throw new NotImplementedException();
}
