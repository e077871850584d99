using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace RalleNo;

/// <summary>
/// Diagnóstico recogible por el usuario. En vez de obligarle a localizar e
/// inspeccionar los ficheros de log (casi nadie lo hace), se empaqueta
/// ESTADO + LOGS + ÚLTIMA OPERACIÓN en un mismo archivo comprimido que puede
/// adjuntar (o pegar) en el soporte.
///
/// Todo el texto pasa por la misma limpieza que las rutas a soporte (Limpieza).
/// </summary>
public static class Diagnostico
{
    public const int MaxLineasApp = 2000, MaxBytesApp = 512 * 1024;   // app.log puede crecer de más
    public const int MaxGz = 2 * 1024 * 1024;      // lo que deja viajar (tope del servidor: 2 MiB)
    private static bool _cierreInesperado, _cierreEntregado;

    /// Identificador estable de la instalación: un UUID aleatorio en la propia
    /// carpeta de datos, SIN guardar la ruta del usuario (que lleva su nombre en
    /// C:\Users\<nombre>) ni la máquina. Sirve para relacionar informes distintos
    /// de una misma instalación mientras los logs viven en el equipo.
    public static string IdInstalacion()
    {
        try
        {
            var fich = Config.Ruta("instalacion.id");
            if (File.Exists(fich))
            {
                var leido = File.ReadAllText(fich).Trim();
                if (leido.Length >= 16) return leido;
            }
            var nuevo = Guid.NewGuid().ToString("N");
            File.WriteAllText(fich, nuevo);
            return nuevo;
        }
        catch { return "desconocido"; }
    }

    // -- Marcador de sesión ---------------------------------------------------
    //
    // Se crea al arrancar y se borra al salir. Si al reabrir sigue existiendo,
    // la sesión anterior no cerró con normalidad.

    private static string MarcaSesion => Config.Ruta("sesion.abierta");

    public static void SesionIniciar()
    {
        try
        {
            if (File.Exists(MarcaSesion))
            {
                _cierreInesperado = true;
                Registro.Log("La sesión anterior no cerró con normalidad (cierre inesperado)");
            }
            File.WriteAllText(MarcaSesion, DateTime.UtcNow.ToString("O") + " " + Program.Version);
        }
        catch (Exception e) { Registro.Log("Marcador de sesión: " + e.Message); }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Registro.Log("EXCEPCIÓN NO CONTROLADA (el proceso se cierra): " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Registro.Log("Tarea con excepción sin observar: " + e.Exception.GetBaseException());
        AppDomain.CurrentDomain.ProcessExit += (_, _) => SesionCerrar();
    }

    public static void SesionCerrar()
    {
        try { File.Delete(MarcaSesion); } catch { }
    }

    /// <summary>Devuelve true una sola vez si la sesión anterior no cerró con normalidad.</summary>
    public static bool TomaCierreInesperado()
    {
        lock (typeof(Diagnostico))
        {
            if (!_cierreInesperado || _cierreEntregado) return false;
            _cierreEntregado = true;
            return true;
        }
    }

    // -- Empaquetado ----------------------------------------------------------

    /// <summary>Construye el paquete (Gz) ya comprimido y dentro del tope.</summary>
    public static async Task<Paquete> ConstruyeAsync(ContextoInforme? ctx,
        bool vivo = true, bool conRed = true, int maxGz = MaxGz)
    {
        var estado = await EstadoAsync(ctx, vivo, conRed);
        var texto = "";
        byte[] gz = Array.Empty<byte>();
        int lin = 0, paso;

        // Se reduce hasta caber: lo que no se lleva se dice, no se corta a ciegas.
        for (paso = 0; paso <= 8; paso++)
        {
            double f = Math.Pow(0.5, paso);    // mitad de logs en cada vuelta
            (texto, lin) = Compone(estado, f);
            gz = Comprime(texto);
            if (gz.Length <= maxGz) break;
        }
        if (gz.Length > maxGz)                 // ni el estado solo cabe: se manda resumido
        {
            texto = estado + "\n== registros omitidos: no cabían en el tope ==\n";
            gz = Comprime(texto);
        }
        return new Paquete(texto, gz, lin, paso);
    }

    /// <summary>Comprime como gzip completo.</summary>
    private static byte[] Comprime(string texto)
    {
        using var salida = new MemoryStream();
        using (var gzip = new GZipStream(salida, CompressionLevel.Optimal, leaveOpen: true))
            gzip.Write(Encoding.UTF8.GetBytes(texto));
        return salida.ToArray();
    }

    /// <summary>Monta el texto completo: estado + últimas líneas de cada log.</summary>
    private static (string texto, int lineas) Compone(string cabecera, double factor)
    {
        var sb = new StringBuilder(cabecera);
        int total = 0;

        void Bloque(string titulo, string ruta, int lineas, int bytes)
        {
            var l = Math.Max(20, (int)(lineas * factor));
            var b = Math.Max(8 * 1024, (int)(bytes * factor));
            var cola = Cola(ruta, l, b);
            if (cola is null) return;
            sb.Append("\n== ").Append(titulo).Append(" (últimas ")
              .Append(cola.Count).Append(" líneas) ==\n");
            foreach (var l2 in cola) sb.Append(Limpieza.Limpia(l2)).Append('\n');
            total += cola.Count;
        }

        // Primero lo que más ayuda a diagnosticar, luego el resto.
        Bloque("log/app.log",    Config.Ruta("log", "app.log"), MaxLineasApp, MaxBytesApp);
        Bloque("log/engine.log", Config.Ruta("log", "engine.log"), 500, 128 * 1024);

        foreach (var ruta in Directory.Exists(Config.Ruta("log"))
            ? Directory.GetFiles(Config.Ruta("log"), "*.log").OrderBy(x => x).ToArray()
            : Array.Empty<string>())
        {
            var nombre = Path.GetFileName(ruta);
            if (nombre is "app.log" or "engine.log") continue;
            Bloque("log/" + nombre, ruta, 300, 64 * 1024);
        }

        // El registro de cada conector.
        var dirDatos = Config.Datos;
        foreach (var ruta in Directory.Exists(dirDatos)
            ? Directory.GetFiles(dirDatos, "registro_*.log").OrderBy(x => x).ToArray()
            : Array.Empty<string>())
            Bloque("conector " + Path.GetFileName(ruta), ruta, 300, 64 * 1024);

        // Los envíos al programa de destino.
        var dirLog = Config.Ruta("log");
        foreach (var ruta in Directory.Exists(dirLog)
            ? Directory.GetFiles(dirLog, "merges*.jsonl").OrderBy(x => x).ToArray()
            : Array.Empty<string>())
            Bloque("envíos al programa " + Path.GetFileName(ruta), ruta, 25, 32 * 1024);

        return (sb.ToString(), total);
    }

    /// <summary>Últimas N líneas de un fichero de texto, leyendo solo su cola.</summary>
    private static List<string>? Cola(string ruta, int maxLineas, int maxBytes)
    {
        if (!File.Exists(ruta)) return null;
        try
        {
            using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            long tam = fs.Length;
            int leer = (int)Math.Min(tam, maxBytes);
            fs.Seek(-leer, SeekOrigin.End);
            var buf = new byte[leer];
            fs.ReadExactly(buf, 0, leer);

            var lineas = Encoding.UTF8.GetString(buf).Split('\n')
                .Select(l => l.TrimEnd('\r')).ToList();
            if (tam > leer && lineas.Count > 0) lineas.RemoveAt(0);   // primera incompleta
            while (lineas.Count > 0 && lineas[^1].Length == 0) lineas.RemoveAt(lineas.Count - 1);
            return lineas.Count > maxLineas ? lineas.GetRange(lineas.Count - maxLineas, maxLineas) : lineas;
        }
        catch { return null; }
    }

    /// <summary>
    /// ESTADO: lo que el soporte suele pedir el primero. Con la app viva (diálogo)
    /// añade cuenta, programas y descargas recientes; la red se sondea si se pide.
    /// </summary>
    private static async Task<string> EstadoAsync(ContextoInforme? ctx, bool vivo, bool conRed)
    {
        var sb = new StringBuilder();

        void Campo(string clave, object? valor) =>
            sb.Append(clave).Append(": ").Append(Limpieza.Limpia(valor?.ToString() ?? "")).Append('\n');

        sb.Append("callalio diagnostic package\n");
        Campo("generated_utc", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        Campo("app_version", Program.Version);
        Campo("mode", Modo.Cliente ? "client" : "local");
        Campo("install_id", IdInstalacion());
        Campo("language", Config.Actual.Ajustes.Idioma);
        Campo("theme", Config.Actual.Ajustes.Tema);
        Campo("windows", Seguro(() => System.Runtime.InteropServices.RuntimeInformation.OSDescription));
        Campo("windows_build", Seguro(() => Environment.OSVersion.Version.ToString()));
        Campo("architecture", Seguro(() => $"os={System.Runtime.InteropServices.RuntimeInformation.OSArchitecture} process={System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}"));
        Campo("dotnet", Seguro(() => System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription));
        Campo("webview2", Seguro(() => CoreWebView2Environment.GetAvailableBrowserVersionString()));
        Campo("local_server_port", Config.Actual.Puerto);
        Campo("chosen_program", string.IsNullOrEmpty(Config.Actual.ProgramaElegido)
            ? "(none)" : Config.Actual.ProgramaElegido + (Config.Actual.ProgramaAuto ? " (automático)" : ""));

        if (ctx is not null)
        {
            Campo("context_origin", Corta(ctx.Origen));
            Campo("context_code", Corta(ctx.Codigo));
            Campo("context_model", Corta(ctx.Modelo));
            Campo("context_program", Corta(ctx.Programa));
            Campo("context_error", Corta(ctx.Error, 400));
            if (string.Equals(ctx.Codigo, "SIN_DESTINO", StringComparison.OrdinalIgnoreCase))
                Campo("context_detail", Corta(Seguro(ResumenElegido), 400));
        }

        if (vivo)
        {
            Seccion(sb, "account", () =>
            {
                var cuenta = Cuenta.Objeto();
                return $"connected={cuenta["conectado"]} plan={cuenta["plan"]}";
            });
            Seccion(sb, "programs and connectors", () =>
            {
                var c = Conexiones.ObjetoConexiones(null);
                var nodo = JsonNode.Parse(Json.Texto(new
                {
                    programas = c["programas"],
                    conexiones = c["conexiones"],
                    elegido = c["elegido"],
                    destino = c["destino"],
                }))!;
                QuitaCampo(nodo, "proyecto");     // suele ser demasiado verboso para el informe
                return nodo.ToJsonString(new JsonSerializerOptions
                { WriteIndented = true, Encoder = Json.Opciones.Encoder });
            });
            Seccion(sb, "recent downloads and sends (this session)", () =>
            {
                var ds = Descargas.Lista().OrderByDescending(d => d.Codigo).Take(30).Select(d =>
                    $"{d.Codigo} [{d.Formato}] state={d.Estado} pct={d.Porcentaje} " +
                    $"program={d.Programa} error_code={d.CodigoError} error={d.Error}");
                return string.Join("\n", ds);
            });
        }

        // SIEMPRE: el estado del arrastre a 3ds Max de este equipo.
        Seccion(sb, "3ds Max", InformeMax);

        if (conRed) await SondeosAsync(sb);

        return sb.ToString();
    }

    private static string Utc(DateTime? t) => t is { } d ? d.ToString("yyyy-MM-dd HH:mm:ss") + " UTC" : "?";

    /// <summary>
    /// Estado del arrastre a 3ds Max de ESTE equipo: administrador, procesos
    /// abiertos, scripts de arranque por año e idioma, y si algún 3ds Max
    /// arrancó antes que su script y necesita reinicio.
    /// </summary>
    private static string InformeMax()
    {
        var sb = new StringBuilder();
        var abiertos = PuenteMax.ProcesosAbiertos();
        sb.Append("app administrador: ").Append(Permisos.AppElevada ? "sí" : "no").Append('\n');
        sb.Append("3dsmax abiertos: ").Append(abiertos.Count).Append('\n');
        foreach (var m in abiertos)
            sb.Append("  3ds Max ").Append(m.Anio?.ToString() ?? "(año no reconocido)")
              .Append(" · inicio: ").Append(m.InicioUtc is { } ?
                  Utc(m.InicioUtc) : "no se pudo leer (¿proceso elevado?)")
              .Append(" · administrador: ").Append(m.Elevado ? "sí" : "no")
              .Append(" · arrastre bloqueado por Windows: ")
              .Append(Permisos.BloqueaArrastre(m.Pid) ? "sí" : "no")
              .Append(" · script de arranque de ese año: ")
              .Append(m.ScriptUtc is { } ? Utc(m.ScriptUtc) : "no existe")
              .Append(m.NecesitaReinicio is { } r
                  ? " · arrancó " + (r ? "ANTES" : "DESPUÉS") + " del script · necesita reinicio: " + (r ? "sí" : "no")
                  : " · necesita reinicio: no se puede saber")
              .Append('\n');

        sb.Append("años instalados: ").Append(Seguro(() => string.Join(", ", PuenteMax.Instaladas()))
            is { Length: > 0 } a ? a : "(ninguno)").Append('\n');
        foreach (var anio in PuenteMax.Instaladas())
        {
            var idiomas = PuenteMax.IdiomasArranque(anio);
            sb.Append("  ").Append(anio).Append(": ");
            if (idiomas.Count == 0) sb.Append("sin carpetas de idioma (nunca abierto)");
            else sb.Append("idiomas ").Append(string.Join(", ", idiomas.Select(i => i.Idioma)))
                .Append(" · script de arranque: ")
                .Append(string.Join(", ", idiomas.Select(i => i.Idioma + " " +
                    (i.ScriptUtc is { } u ? "sí (" + Utc(u) + ")" : "no"))));
            sb.Append('\n');
        }

        // El engine.log es EL registro del motor: si no existe, el motor no
        // llegó a cargarse NUNCA en este equipo.
        var elog = Config.Ruta("log", "engine.log");
        if (!File.Exists(elog))
            sb.Append("engine.log: no existe (el motor nunca se ha cargado en ningún 3ds Max de este equipo)");
        else
        {
            var cola = Cola(elog, 1, 4096);
            sb.Append("engine.log: existe · modificado: ")
              .Append(Utc(File.GetLastWriteTimeUtc(elog)))
              .Append(" · última línea: ").Append(cola is { Count: > 0 } l ? Corta(l[0], 200) : "(vacío)");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Una línea con el destino elegido y si está de verdad al alcance:
    /// conectado, instalado, abierto, conector, administrador y reinicio.
    /// </summary>
    public static string ResumenElegido()
    {
        try
        {
            var eleccion = Conexiones.ProgramaElegido();
            if (eleccion is null) return ProgramaAuto.ResumenSinElegir();
            var (programa, destino) = eleccion.Value;

            var partes = new List<string> { $"elegido {programa} {destino}" };
            partes.Add("conectado: " + (Conexiones.Lista().Any(c => c.Es(programa, destino)) ? "sí" : "no"));

            if (programa == "3dsmax" && int.TryParse(destino, out var anio))
            {
                partes.Add(PuenteMax.Instaladas().Contains(anio) ? "instalado" : "no instalado");
                var abiertos = PuenteMax.ProcesosAbiertos().Where(p => p.Anio == anio).ToList();
                partes.Add(abiertos.Count > 0 ? "abierto" : "no abierto");
                partes.Add("conector instalado: " + (PuenteMax.TienePuente(anio) ? "sí" : "no"));
                if (abiertos.Count > 0)
                {
                    partes.Add("administrador: " + (abiertos.Any(m => m.Elevado) ? "sí" : "no"));
                    partes.Add("app administrador: " + (Permisos.AppElevada ? "sí" : "no"));
                    partes.Add("arrastre bloqueado por Windows: " +
                        (abiertos.Any(m => Permisos.BloqueaArrastre(m.Pid)) ? "sí" : "no"));
                    partes.Add("necesita reinicio: " + (abiertos.Any(m => m.NecesitaReinicio == true)
                        ? "sí" : abiertos.All(m => m.NecesitaReinicio == false) ? "no" : "no se puede saber"));
                }
            }
            return string.Join(", ", partes);
        }
        catch (Exception e) { return "(no disponible: " + e.GetType().Name + ")"; }
    }

    /// <summary>Una línea sin desbordar el informe.</summary>
    private static string Corta(string? s, int max = 160)
    {
        s = (s ?? "").ReplaceLineEndings(" ").Trim();
        return s.Length <= max ? s : s[..max];
    }

    private static string Seguro(Func<string> f) { try { return f() ?? ""; } catch (Exception e) { return "(" + e.GetType().Name + ")"; } }

    private static void Seccion(StringBuilder sb, string titulo, Func<string> f)
    {
        string contenido;
        try { contenido = f(); }
        catch (Exception e) { contenido = "(unavailable: " + e.GetType().Name + ")"; }
        sb.Append("\n== ").Append(titulo).Append(" ==\n").Append(Limpieza.Limpia(contenido)).Append('\n');
    }

    /// <summary>Quita un campo del JSON (la vista de "proyecto" suele ser enorme).</summary>
    private static void QuitaCampo(JsonNode? n, string campo)
    {
        if (n is JsonObject o)
        {
            o.Remove(campo);
            foreach (var par in o.ToList()) QuitaCampo(par.Value, campo);
        }
        else if (n is JsonArray arr)
            foreach (var x in arr) QuitaCampo(x, campo);
    }

    private static readonly string[] PasarelasConocidas = ["https://dl1.callalio.example/app"];

    /// <summary>
    /// Sondea servidor y pasarelas con el cliente normal y anota si el equipo
    /// alcanza cada uno, con su tiempo, versión y papel.
    /// </summary>
    private static async Task SondeosAsync(StringBuilder sb)
    {
        var urls = new List<string> { Config.Actual.ServidorUrl.TrimEnd('/') };
        urls.AddRange(PasarelasConocidas.Where(u => !urls.Contains(u)));

        var resultados = await Task.WhenAll(urls.Select(async u =>
        {
            var reloj = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                using var req = new HttpRequestMessage(HttpMethod.Get, u + "/v1/estado");
                using var resp = await ServidorRemoto.Http.SendAsync(req, cts.Token);
                var cuerpo = await resp.Content.ReadAsStringAsync(cts.Token);
                string version = "", papel = "";
                try
                {
                    using var d = JsonDocument.Parse(cuerpo);
                    if (d.RootElement.TryGetProperty("version", out var v)) version = v.ToString();
                    if (d.RootElement.TryGetProperty("papel", out var p)) papel = p.ToString();
                }
                catch (JsonException) { }
                return $"{new Uri(u).Host}{new Uri(u).AbsolutePath}: http={(int)resp.StatusCode} " +
                       $"ms={reloj.ElapsedMilliseconds} version={version} role={papel}";
            }
            catch (Exception e)
            {
                return $"{new Uri(u).Host}{new Uri(u).AbsolutePath}: ERROR {e.GetType().Name} ms={reloj.ElapsedMilliseconds}";
            }
        }).ToList());

        sb.Append("\n== servers and download gateways ==\n");
        foreach (var r in resultados) sb.Append(Limpieza.Limpia(r)).Append('\n');
    }

    // -- Comprobación -----------------------------------------------------------
    //
    //   callalio.exe --diagnostico limpieza       casos de la limpieza
    //   callalio.exe --diagnostico ventana        autoprueba del arrastre
    //   callalio.exe --diagnostico paquete D [tope_gz]  escribe diagnostico.txt|.gz
    //   callalio.exe --diagnostico ejemplo D      paquete de ejemplo con red
    //   callalio.exe --diagnostico sindestino D   ejemplo con fallo de envío
    //
    // La salida estándar se reabre en UTF-8 sin BOM.

    public static int Autoprueba(string[] args, int pos)
    {
        var flujo = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        { AutoFlush = true };
        Console.SetOut(flujo);

        var modo = pos + 1 < args.Length ? args[pos + 1] : "limpieza";
        if (modo == "limpieza") return LimpiezaCasos.Ejecutar();

        if (modo == "ventana")
            return Arrastre.Autoprueba();

        if (modo is "paquete" or "ejemplo" or "sindestino")
        {
            var dir = pos + 2 < args.Length ? args[pos + 2] : Config.Ruta("diagnostico_prueba");
            Directory.CreateDirectory(dir);
            bool vivo = modo is "ejemplo" or "sindestino";
            int tope = pos + 3 < args.Length && int.TryParse(args[pos + 3], out var t) ? t : MaxGz;
            var paquete = ConstruyeAsync(
                modo == "sindestino"
                    ? new ContextoInforme("send_error", "SIN_DESTINO", "MVC8RJN", "3ds Max 2024", "No program to send to")
                    : new ContextoInforme("download_error", "LIMITE_DIA", "MVC8RJN", "3ds Max 2021", "Daily limit reached"),
                vivo, modo == "ejemplo", tope).GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(dir, "diagnostico.txt"), paquete.Texto);
            File.WriteAllBytes(Path.Combine(dir, "diagnostico.txt.gz"), paquete.Gz);
            Console.Out.WriteLine($"texto={Encoding.UTF8.GetByteCount(paquete.Texto)} " +
                $"gz={paquete.Gz.Length} lineas={paquete.Lineas} reducciones={paquete.Reducciones} tope={tope}");
            return paquete.Gz.Length > tope ? 1 : 0;
        }

        Console.Error.WriteLine("modos: limpieza | paquete <salida> [tope_gz] | " +
            "ejemplo <salida> | sindestino <salida> | ventana");
        return 2;
    }
}
