using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace RalleNo.Tests;

/// <summary>
/// El servidor sustituto (stubs/ServidorSustituto) para todas las pruebas: <see cref="Asegurar"/> lo arranca una
/// vez por proceso de pruebas desde su salida de build, en un puerto libre de 127.0.0.1, apunta la app a él
/// (VELBEREX_BETA_SERVIDOR, VELBEREX_BETA_PREVIEWS_BASE, VELBEREX_BETA_MARCAS_BASE, web_base) y lo para al salir. <see cref="Orden"/> le
/// manda una orden de prueba (fallos forzados, recuento de peticiones, versión del catálogo: Servidor.Orden).
/// </summary>
public static class ServidorPrueba
{
    private static readonly object Cerrojo = new();
    private static readonly BlockingCollection<string> Lineas = new();
    private static Process _proceso;

    /// <summary>La base del servidor, p. ej. http://127.0.0.1:40123 (bases S y W; P = Url + "/previews").</summary>
    public static string Url { get; private set; }

    public static string Asegurar()
    {
        lock (Cerrojo)
        {
            if (_proceso is { HasExited: false })
            {
                // Otra prueba pudo recargar config.json sin web_base.
                if (Config.Actual.WebBase != Url) { Config.Actual.WebBase = Url; Config.Guardar(); }
                return Url;
            }
            string raiz = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string tfm = Path.GetFileName(raiz), configuracion = Path.GetFileName(Path.GetDirectoryName(raiz));
            while (!Directory.Exists(Path.Combine(raiz, "stubs", "ServidorSustituto"))) raiz = Path.GetDirectoryName(raiz);
            string exe = Path.Combine(raiz, "stubs", "ServidorSustituto", "bin", configuracion, tfm, "ServidorSustituto.exe");
            string argumentos = $"--trabajo \"{Path.Combine(Entorno.Datos, "servidor")}\" --padre {Process.GetCurrentProcess().Id}";
            bool windows = Path.DirectorySeparatorChar == '\\';
            _proceso = new Process
            {
                StartInfo = new ProcessStartInfo(windows ? exe : "mono", windows ? argumentos : $"\"{exe}\" {argumentos}")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                },
            };
            _proceso.OutputDataReceived += (_, e) => { if (e.Data != null) Lineas.Add(e.Data); };
            _proceso.ErrorDataReceived += (_, _) => { };
            _proceso.Start();
            _proceso.BeginOutputReadLine();
            _proceso.BeginErrorReadLine();
            var p = _proceso;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { p.Kill(); } catch { } };
            if (!Lineas.TryTake(out var primera, TimeSpan.FromSeconds(60)) || !primera.StartsWith("ESCUCHANDO "))
                throw new InvalidOperationException("el servidor sustituto no arrancó: " + primera);
            Url = primera.Substring("ESCUCHANDO ".Length).Trim();
            using (var http = new HttpClient())
                http.GetStringAsync(Url + "/v1/estado").GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("VELBEREX_BETA_SERVIDOR", Url);
            Environment.SetEnvironmentVariable("VELBEREX_BETA_PREVIEWS_BASE", Url + "/previews");
            Environment.SetEnvironmentVariable("VELBEREX_BETA_MARCAS_BASE", Url + "/sidebar_svg");
            Config.Actual.WebBase = Url;
            Config.Guardar();
            return Url;
        }
    }

    /// <summary>Una orden de prueba al servidor; devuelve su respuesta («ok …»).</summary>
    public static string Orden(string linea)
    {
        Asegurar();
        lock (Cerrojo)
        {
            _proceso.StandardInput.WriteLine(linea);
            _proceso.StandardInput.Flush();
            if (!Lineas.TryTake(out var r, TimeSpan.FromSeconds(30)) || !r.StartsWith("ok"))
                throw new InvalidOperationException($"orden «{linea}»: {r}");
            return r;
        }
    }

    /// <summary>Cuántas peticiones «MÉTODO ruta» que contienen <paramref name="patron"/> ha visto el servidor.</summary>
    public static int Vistos(string patron) => int.Parse(Orden("visto " + patron).Substring(3));

    /// <summary>Un pedido a la API local; el cuerpo de la respuesta como JSON.</summary>
    public static async Task<(int Estado, JsonElement Cuerpo)> Api(string metodo, string ruta, string cuerpo = null)
    {
        var (estado, respuesta) = await ApiLocal.ManejarAsync(metodo, ruta, new Dictionary<string, string>(), cuerpo);
        return (estado, JsonSerializer.SerializeToElement(respuesta, respuesta.GetType()));
    }

    /// <summary>Inicia sesión como lo hace la interfaz (POST /api/cuenta/entrar); devuelve la llave.</summary>
    public static async Task<string> Entrar()
    {
        Asegurar();
        if (Cuenta.Conectada) return Cuenta.Token;
        var (estado, cuerpo) = await Api("POST", "/api/cuenta/entrar", "{}");
        if (estado != 200) throw new InvalidOperationException("no se pudo entrar: " + cuerpo);
        return cuerpo.GetProperty("key").GetString();
    }
}
