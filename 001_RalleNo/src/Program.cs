/*
 * Startup entry point: Velopack's hooks run first, then each test or diagnostic flag runs its
 * check, sets the exit code and returns before any service starts. Otherwise a link is read from
 * the arguments and the single-instance lock is claimed, and the subsystems and background tasks
 * are started. If the local server fails to start, the error is kept rather than aborting. The
 * process then either blocks with no window or runs the main window until it closes.
 */
using System.Windows.Forms;
using Velopack;

namespace RalleNo;

public static class Program
{
    public static readonly string Version;
    private static readonly ServidorLocal Servidor;

    static Program()
    {
        var v = typeof(Program).Assembly.GetName().Version;
        Version = v != null ? v.Major + "." + v.Minor + "." + v.Build : "0.0.0";
        Servidor = new ServidorLocal();
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack's Run is called before anything else so its install and uninstall hooks can act
        // and exit early; before uninstalling, the link registration is removed.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => EnlaceApp.Quitar())
            .Run();

        var sinVentana = args.Any(a => a == "--sin-ventana" || a == "--headless");
        Config.Cargar();

        // These flags are checked before the single-instance lock, so they run even while another
        // copy is open.
        var iD5 = Array.IndexOf(args, "--probar-d5");
        if (iD5 >= 0)
        {
            Environment.ExitCode = ProbarD5.Ejecutar(args, iD5);
            return;
        }
        if (Array.IndexOf(args, "--probar-cache") >= 0)
        {
            Environment.ExitCode = CachesDisco.Autoprueba();
            return;
        }
        var iDiagnostico = Array.IndexOf(args, "--probar-diagnostico");
        if (iDiagnostico >= 0)
        {
            Environment.ExitCode = Diagnostico.Autoprueba(args, iDiagnostico);
            return;
        }
        var iEnlace = Array.IndexOf(args, "--probar-enlace");
        // The flag needs a following argument; the exit code is the numeric value of the parsed
        // link type.
        if (iEnlace >= 0 && iEnlace + 1 < args.Length)
        {
            var (tipo, id) = EnlaceApp.Analiza(args[iEnlace + 1]);
            Console.WriteLine($"{tipo} {id} [{EnlaceApp.Sanea(args[iEnlace + 1])}]");
            Environment.ExitCode = (int)tipo;
            return;
        }
        if (Array.IndexOf(args, "--protocolo-quitar") >= 0
            && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VELBEREX_BETA_PROTOCOLO_CLAVE")))
        {
            EnlaceApp.Quitar();
            return;
        }

        var enlace = EnlaceApp.DeArgumentos(args);
        long? modelo = enlace.tipo == EnlaceApp.Tipo.Modelo ? enlace.id : null;
        // Only a Modelo link passes its id, and the second argument says whether the link was an
        // Abrir one; if the lock is not obtained, this copy returns at once.
        if (!InstanciaUnica.Adquirir(modelo, enlace.tipo == EnlaceApp.Tipo.Abrir))
        {
            Registro.Log("Ya hay otra callalio abierta con estos datos: se le avisa y esta copia sale");
            return;
        }

        Registro.Log($"Arranque v{Version} modo {(Modo.Cliente ? "cliente" : "local")} {(sinVentana ? "(sin ventana)" : "")}");
        Diagnostico.SesionIniciar();
        EnlaceApp.Registrar();
        if (enlace.tipo == EnlaceApp.Tipo.Modelo) EnlaceApp.AbrirModelo(enlace.id);
        Motor.Instalar();
        AligeraMalla.SincronizaAjuste();

        // A port failure does not stop startup; the message is kept to show later or to end a
        // headless run.
        string? errorServidor = null;
        try
        {
            Servidor.Iniciar();
        }
        catch (Exception ex)
        {
            errorServidor = $"No se pudo abrir el puerto {Config.Actual.Puerto}: {ex.Message}";
            Registro.Log(errorServidor);
        }

        ClienteMax.Iniciar();
        Chat.Iniciar();
        PreviewsNuevas.PrecargaIndice();
        CachesDisco.Iniciar();

        if (Environment.GetEnvironmentVariable("VELBEREX_BETA_DIAG") == "1")
        {
            new Thread(() =>
            {
                while (true)
                {
                    ThreadPool.GetAvailableThreads(out var libres, out var io);
                    // The pool's in-use count is the maximum minus the available worker threads;
                    // the I/O counts are read but never logged.
                    ThreadPool.GetMaxThreads(out var maximo, out io);
                    Registro.Log($"[diag] hilos del pool en uso={maximo - libres} pendientes={ThreadPool.PendingWorkItemCount} total={ThreadPool.ThreadCount}");
                    Thread.Sleep(3000);
                }
            }) { IsBackground = true }.Start();
        }

        Acciones.Iniciar();
        RefrescaConectores.EnSegundoPlano();
        Task.Run(() => Biblioteca.Escanear());
        Task.Run(() => Cuenta.IniciarAsync());
        Task.Run(() => Informes.ReintentarAsync("arranque"));
        Catalogo.Iniciar();
        Actualizaciones.Iniciar();

        var iDrop = Array.IndexOf(args, "--preparar-drop");
        if (iDrop >= 0 && iDrop + 1 < args.Length)
        {
            try
            {
                Registro.Log("preparar-drop: " + Arrastre.Preparar(args[iDrop + 1], "").Ruta);
            }
            catch (Exception ex)
            {
                Registro.Log("preparar-drop falló: " + ex.Message);
            }
        }

        var iDropId = Array.IndexOf(args, "--preparar-drop-id");
        if (iDropId >= 0 && iDropId + 1 < args.Length && long.TryParse(args[iDropId + 1], out var idAsset))
        {
            Task.Run(() =>
            {
                try
                {
                    // Waits at most 200 × 100 ms = 20 s for a destination and a connected account,
                    // then tries anyway.
                    for (var intento = 0; intento < 200 && (Conexiones.Destino == null || !Cuenta.Conectada); intento++)
                        Thread.Sleep(100);
                    Registro.Log("preparar-drop-id: " + Arrastre.PrepararPorId(idAsset).Ruta);
                }
                catch (Exception ex)
                {
                    Registro.Log("preparar-drop-id falló: " + ex.Message);
                }
            });
        }

        if (sinVentana)
        {
            // Headless with a failed server ends here; otherwise the main thread sleeps forever so
            // the background work keeps running.
            if (errorServidor != null) return;
            Thread.Sleep(Timeout.Infinite);
            return;
        }

        ApplicationConfiguration.Initialize();
        var ventana = new VentanaPrincipal();
        if (errorServidor != null)
            ventana.Shown += (_, _) => Registro.Estado(errorServidor, true);
        Application.Run(ventana);
    }
}
