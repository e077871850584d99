using System.Windows.Forms;

namespace RalleNo;

public static class Arrastre
{
    public static (Resuelto R, Descarga D, string Ruta) Preparar(string url, string nombre) => throw new NotImplementedException();
    public static (Resuelto R, Descarga D, string Ruta) PrepararPorId(long id) => throw new NotImplementedException();
    public static string Inject() => throw new NotImplementedException();
    public static void Iniciar(Control origen, long id) => throw new NotImplementedException();
    public static void Iniciar(Control origen, string url, string nombre) => throw new NotImplementedException();
    public static void IniciarConector(Control origen, string programa) => throw new NotImplementedException();
    public static int Autoprueba() => throw new NotImplementedException();
}
