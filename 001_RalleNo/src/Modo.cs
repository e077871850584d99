namespace RalleNo;

// Modo CLIENTE: lo marca un archivo cliente.flag junto al ejecutable mismo.
public static class Modo
{
    public static readonly bool Cliente = File.Exists(
        Path.Combine(AppContext.BaseDirectory, "cliente.flag"));
}
