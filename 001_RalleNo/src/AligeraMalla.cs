namespace RalleNo;

public static class AligeraMalla
{
    public sealed record Perfil(string Nombre, int Tope, double Proporcion, bool SoloSobreTope)
    {
        public string Subcarpeta => throw new NotImplementedException();
    }

    public sealed record Resultado(bool Aligerado, string Motivo, long Originales, long Finales, double PrecisionUsada, bool TopeAplicado, long Ms);

    public static bool Disponible => throw new NotImplementedException();
    public static bool Activo => throw new NotImplementedException();
    public static void SincronizaAjuste() => throw new NotImplementedException();
    public static bool MarcadorVigente(string dirModelo) => throw new NotImplementedException();
    public static Resultado Aligerar(string gltf, Action<string>? log = null, CancellationToken ct = default,
        Perfil? perfil = null, Action<int>? progreso = null) => throw new NotImplementedException();
}
