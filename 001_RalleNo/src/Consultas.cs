namespace RalleNo;

public static class Consultas
{
    public static (long Id, string? Slug, string? Title, string? Ric, bool TierFree)? Basico(long id) => throw new NotImplementedException();
    public static Dictionary<string, object?> Modelo(long id) => throw new NotImplementedException();
    public static Task<object> PacksAsync(long id) => throw new NotImplementedException();
    public static Task<object> SimilaresAsync(long id) => throw new NotImplementedException();
    public static Task<object> ImagenesAsync(long id) => throw new NotImplementedException();
    public static object Arbol() => throw new NotImplementedException();
    public static object Lista(IReadOnlyDictionary<string, string> qs) => throw new NotImplementedException();
    public static object Sugerencias(IReadOnlyDictionary<string, string> qs) => throw new NotImplementedException();
    public static string? RicDe(long id) => throw new NotImplementedException();
    public static string? UrlMini(long id) => throw new NotImplementedException();
}
