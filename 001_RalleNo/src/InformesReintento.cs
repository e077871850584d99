namespace RalleNo;

public static partial class Informes
{
    public static Task ReintentarAsync(string motivo) => throw new NotImplementedException();
}
