namespace RalleNo;

/// <summary>
/// Una sola copia abierta por carpeta de datos: la primera bloquea un fichero de la carpeta
/// mientras viva (el bloqueo vale entre procesos, también en Mono, donde Mutex con nombre no).
/// Una copia más deja el enlace del modelo con EnlaceApp.Entregar y la señal de mostrar la
/// ventana, y sale; la primera vigila las dos cosas.
/// </summary>
public static class InstanciaUnica
{
    private static FileStream? _bloqueo;

    private static string FicheroMostrar => Config.Ruta("mostrar.senal");

    public static bool Adquirir(long? modelo, bool abrir)
    {
        try
        {
            var fs = new FileStream(Config.Ruta("instancia.bloqueo"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            try { fs.Lock(0, 1); }
            catch { fs.Dispose(); throw; }
            _bloqueo = fs;
        }
        catch (IOException)
        {
            if (modelo is { } id) EnlaceApp.Entregar(id);
            try { File.WriteAllText(FicheroMostrar, ""); }
            catch (Exception ex) { Registro.Log("No se pudo avisar a la otra copia: " + ex.Message); }
            return false;
        }

        try { File.Delete(FicheroMostrar); } catch { }
        new Thread(Vigilar) { IsBackground = true, Name = "InstanciaUnica" }.Start();
        return true;
    }

    private static void Vigilar()
    {
        while (true)
        {
            Thread.Sleep(300);
            try
            {
                if (EnlaceApp.HayEntregaPendiente() && EnlaceApp.RecogeEntregado() is { } id)
                    EnlaceApp.AbrirModelo(id);
                if (File.Exists(FicheroMostrar))
                {
                    File.Delete(FicheroMostrar);
                    VentanaPrincipal.Mostrar();
                }
            }
            catch (Exception ex) { Registro.Log("Vigilancia de otras copias: " + ex.Message); }
        }
    }
}
