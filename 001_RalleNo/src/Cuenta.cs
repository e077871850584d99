using System.Text.Json;

namespace RalleNo;

public static class Cuenta
{
    public static string? Token => throw new NotImplementedException();
    public static bool Conectada => throw new NotImplementedException();
    public static string? Plan => throw new NotImplementedException();
    public static bool EnLanzamiento => throw new NotImplementedException();
    public static string? Descarga { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public static Task IniciarAsync() => throw new NotImplementedException();
    public static Task<(string? Usuario, string? Key)> EntrarAsync() => throw new NotImplementedException();
    public static void Cancelar() => throw new NotImplementedException();
    public static Task SalirAsync() => throw new NotImplementedException();
    public static void CerrarSesionLocal() => throw new NotImplementedException();
    public static void RefrescarSiVieja() => throw new NotImplementedException();
    public static Dictionary<string, object?> Objeto() => throw new NotImplementedException();
    public static void PonerCupo(JsonElement cupo) => throw new NotImplementedException();
    public static void PonerFreno(JsonElement freno) => throw new NotImplementedException();
    public static void RegistrarDescarga(string codigo, string ruta, long bytes) => throw new NotImplementedException();
    public static long MirarGasto(string codigo, string formato, string ruta) => throw new NotImplementedException();
    public static void PonerExtra(string codigo, long bytes) => throw new NotImplementedException();
    public static string Fmt(long bytes) => throw new NotImplementedException();
}
