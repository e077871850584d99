using Microsoft.Data.Sqlite;

namespace RalleNo;

public static class Catalogo
{
    public static long Version => throw new NotImplementedException();
    public static T Con<T>(Func<SqliteConnection, T> f) => throw new NotImplementedException();
    public static void Iniciar() => throw new NotImplementedException();
    public static Task ComprobarAsync(bool forzado) => throw new NotImplementedException();
    public static Task CargaCompletaAsync() => throw new NotImplementedException();
    public static object ObjetoEstado() => throw new NotImplementedException();
}
