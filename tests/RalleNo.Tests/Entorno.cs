using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalleNo.Tests;

// Antes de tocar Config: una carpeta de datos propia para este proceso de pruebas.
internal static class Entorno
{
    public static readonly string Datos = Path.Combine(Path.GetTempPath(), "ralleno-pruebas-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Preparar()
    {
        Directory.CreateDirectory(Datos);
        Environment.SetEnvironmentVariable("VELBEREX_BETA_DATOS", Datos);
        Environment.SetEnvironmentVariable("VELBEREX_BETA_NO_ABRIR", "1");
        Config.Cargar();
    }
}
