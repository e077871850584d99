// Servidor sustituto: hace las veces de los servidores remotos que la app llama y que aquí no existen
// (remote-api.md): el servidor de sesiones y descargas (base S, /v1/...), la web (base W: /api/packs,
// /api/plugin/report, /login) y la red de previews (base P: /previews/...), todo en un solo proceso que
// escucha solo en 127.0.0.1. Sirve sus propios datos (carpeta datos/): un puñado de modelos pequeños con
// sus ficheros (md5 y tamaños calculados de los ficheros), el catálogo SQLite construido de semilla.json,
// los packs, las previews, las miniaturas y los logos de marca. Su inicio de sesión es un simple sustituto: entrega una llave
// al azar en cuanto la app la pide, sin comprobar identidad; el plan es siempre «free».
//
// Uso: mono ServidorSustituto.exe [--puerto N] [--datos DIR] [--trabajo DIR] [--padre PID]
// Escribe «ESCUCHANDO http://127.0.0.1:N» en la salida estándar. Por la entrada estándar atiende órdenes
// de una línea para las pruebas (ver Servidor.Orden).
using System.Net;
using System.Net.Sockets;

namespace ServidorSustituto;

internal static class Program
{
    private static int Main(string[] args)
    {
        string? Arg(string nombre)
        {
            int i = Array.IndexOf(args, nombre);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
        string datos = Arg("--datos") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos");
        string trabajo = Arg("--trabajo") ?? Path.Combine(Path.GetTempPath(), "servidor-sustituto-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        int puerto = int.TryParse(Arg("--puerto"), out var p) ? p : 0;
        Directory.CreateDirectory(trabajo);

        var servidor = new Servidor(new Datos(datos, trabajo));
        HttpListener? oyente = null;
        for (int intento = 0; oyente == null; intento++)
        {
            int n = puerto > 0 ? puerto : PuertoLibre();
            try
            {
                var o = new HttpListener();
                o.Prefixes.Add($"http://127.0.0.1:{n}/");
                o.Start();
                oyente = o;
                servidor.Base = $"http://127.0.0.1:{n}";
            }
            catch (Exception e) when (puerto == 0 && intento < 5) { Console.Error.WriteLine("puerto " + n + ": " + e.Message); }
        }
        servidor.Datos.Cargar(Path.Combine(datos, "semilla.json"), servidor.Base);
        new Thread(() => { while (true) { var ctx = oyente.GetContext(); ThreadPool.QueueUserWorkItem(_ => servidor.Atender(ctx)); } }) { IsBackground = true }.Start();
        Console.WriteLine("ESCUCHANDO " + servidor.Base);

        if (int.TryParse(Arg("--padre"), out int padre))
            new Thread(() =>
            {
                // Sin el proceso que lo arrancó (las pruebas), se acaba.
                while (true)
                {
                    Thread.Sleep(2000);
                    try { if (System.Diagnostics.Process.GetProcessById(padre).HasExited) Environment.Exit(0); }
                    catch (ArgumentException) { Environment.Exit(0); }
                }
            }) { IsBackground = true }.Start();

        string? linea;
        while ((linea = Console.ReadLine()) != null)
            if (linea.Trim().Length > 0) Console.WriteLine(servidor.Orden(linea.Trim()));
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static int PuertoLibre()
    {
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int n = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return n;
    }
}
