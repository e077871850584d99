using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalleNo;

/// <summary>config.json de la app, en la carpeta de datos del usuario.</summary>
public sealed class Config
{
    [JsonPropertyName("url")] public string Url { get; set; } = "https://library.callalio.com";
    [JsonPropertyName("puerto_web")] public int PuertoWeb { get; set; } = PuertoPorDefecto;
    [JsonPropertyName("puerto_max")] public int PuertoMax { get; set; } = 47824;
    [JsonPropertyName("motor_preferido")] public string MotorPreferido { get; set; } = "auto";
    [JsonPropertyName("arrastre")] public bool Arrastre { get; set; } = true;
    [JsonPropertyName("origenes_permitidos")] public List<string> OrigenesPermitidos { get; set; } = new()
    {
        "https://library.callalio.com", "https://callalio.com", "https://www.callalio.com",
        "http://localhost:3000", "http://localhost:3001",
    };
    [JsonPropertyName("origenes_dev")] public List<string> OrigenesDev { get; set; } = new() { "http://localhost:5173" };
    [JsonPropertyName("api_clave_fichero")] public string ApiClaveFichero { get; set; } = "";
    [JsonPropertyName("api_clave_variable")] public string ApiClaveVariable { get; set; } = "THREEDSKYHUB_API_KEY";
    [JsonPropertyName("api_base")] public string ApiBase { get; set; } = "https://api.callalio.com/v1";
    [JsonPropertyName("api_proxy")] public string ApiProxy { get; set; } = "https://chat.callalio.com/apiproxy/v1";
    [JsonPropertyName("web_base")] public string WebBase { get; set; } = "https://callalio.com";
    /// <summary>Carpeta local de modelos 3D. Vacía → la carpeta modelos de datos.</summary>
    [JsonPropertyName("carpeta_modelos")] public string CarpetaModelos { get; set; } = "";
    /// <summary>URL del servidor único de sesiones + chat. Vacía = el de defecto; la variable de entorno
    /// VELBEREX_BETA_SERVIDOR tiene prioridad.</summary>
    [JsonPropertyName("servidor")] public string Servidor { get; set; } = "https://chat.callalio.com/app";
    /// <summary>Programa 3D recordado entre lanzamientos (id, p. ej. «rhino8»).</summary>
    [JsonPropertyName("programa_elegido")] public string ProgramaElegido { get; set; } = "";
    [JsonPropertyName("ajustes")] public Ajustes Ajustes { get; set; } = new Ajustes();
    [JsonPropertyName("depuracion_puerto")] public int DepuracionPuerto { get; set; }
    [JsonPropertyName("sin_cuenta")] public bool SinCuenta { get; set; }
    [JsonPropertyName("programa_auto")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ProgramaAuto { get; set; }
    [JsonPropertyName("previews_tope_mb")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PreviewsTopeMb { get; set; }
    [JsonPropertyName("mini_tope_mb")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MiniTopeMb { get; set; }
    [JsonPropertyName("previews_base")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string PreviewsBase { get; set; }

    // ----- estado de la sesión actual (NO se escribe en config.json) -----

    /// <summary>Puerto de la sesión actual. Lo fija Program al subir el server.</summary>
    public static void PonPuertoAbierto(int puerto) => _puertoAbierto = puerto;

    /// <summary>Override manual del puerto por entorno: VELBEREX_BETA_PUERTO.</summary>
    public static int PuertoForzado
    {
        get
        {
            string? v = Environment.GetEnvironmentVariable("VELBEREX_BETA_PUERTO");
            return !string.IsNullOrEmpty(v) && int.TryParse(v, out int n) && n > 0 && n < 65536 ? n : 0;
        }
    }

    /// <summary>Puerto real al que se ha enlazado el server de la sesión actual.</summary>
    [JsonIgnore] public int Puerto
    {
        get
        {
            int forzado = PuertoForzado;
            if (forzado > 0) return forzado;
            return _puertoAbierto > 0 ? _puertoAbierto : PuertoWeb;
        }
    }

    /// <summary>URL del servidor único: VELBEREX_BETA_SERVIDOR o config.json/"servidor" o el de defecto. Sin barra final.</summary>
    [JsonIgnore] public string ServidorUrl
    {
        get
        {
            string? env = Environment.GetEnvironmentVariable("VELBEREX_BETA_SERVIDOR");
            string url = !string.IsNullOrEmpty(env) ? env : string.IsNullOrWhiteSpace(Servidor)
                ? "https://chat.callalio.com/app" : Servidor;
            return url.TrimEnd('/');
        }
    }

    /// <summary>«continuar sin cuenta» vigente: marcado Y sin cliente decidido.</summary>
    [JsonIgnore] public bool SinCuentaEfectivo => SinCuenta && !Modo.Cliente;

    // ----- rutas -----

    /// <summary>Ruta dentro de la carpeta de datos del usuario.</summary>
    public static string Ruta(params string[] partes)
    {
        string[] todas = new[] { Datos }.Concat(partes).ToArray();
        return Path.Combine(todas);
    }

    /// <summary>Carpeta maestra de modelos 3D. Por defecto la de datos de la app; si el cliente pone
    /// «carpeta_modelos» en config.json, esa.</summary>
    public static string DirModelos
    {
        get
        {
            string c = Actual.CarpetaModelos;
            return string.IsNullOrWhiteSpace(c) ? Ruta("modelos") : c;
        }
    }

    // ----- puertos -----

    /// <summary>Puerto por defecto de la app. Un config.json guardado con el valor por defecto
    /// antiguo se migra solo a éste al cargar.</summary>
    public const int PuertoPorDefecto = 48731;

    /// <summary>Puerto por defecto antiguo: el que migra solo al cargar si aparece en config.json.</summary>
    public const int PuertoAntiguo = 48231;

    // ----- estado estático -----

    /// <summary>Carpeta de datos: VELBEREX_BETA_DATOS si tiene valor (pruebas y copias aparte).</summary>
    public static readonly string Datos = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VELBEREX_BETA_DATOS"))
        ? Environment.GetEnvironmentVariable("VELBEREX_BETA_DATOS")! : Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "callaLioBeta");

    public static Config Actual { get; private set; } = new();

    private static readonly object CerrojoEscritura = new();
    private static volatile int _puertoAbierto;

    // ----- métodos -----

    /// <summary>Carga config.json, crealo si no existe.</summary>
    public static void Cargar()
    {
        foreach (string c in new[] { "", "modelos", "drops", "engine", "log", "webview", "mini" })
            Directory.CreateDirectory(Ruta(c));

        string cfg = Ruta("config.json");
        if (!File.Exists(cfg))
        {
            Actual = new Config();
            Guardar();
            return;
        }
        try
        {
            Actual = JsonSerializer.Deserialize<Config>(File.ReadAllText(cfg)) ?? new Config();
            // 48231 era el valor POR DEFECTO antiguo: se migra en silencio al puerto por defecto nuevo.
            if (Actual.PuertoWeb == PuertoAntiguo)
            {
                Actual.PuertoWeb = PuertoPorDefecto;
                Registro.Log($"config.json: puerto_web {PuertoAntiguo} (valor por defecto antiguo, es el de la app antigua) pasa a {PuertoPorDefecto}");
                try { Guardar(); } catch (Exception exSave) { Registro.Log("config.json no se pudo actualizar: " + exSave.Message); }
            }
        }
        catch (Exception ex)
        {
            Actual = new Config();
            Registro.Log("config.json no se pudo leer, uso valores por defecto: " + ex.Message);
        }
    }

    /// <summary>Guarda config.json de forma atómica, detrás de un cerrojo.</summary>
    public static void Guardar()
    {
        lock (CerrojoEscritura)
            EscribirAtomico(Ruta("config.json"), JsonSerializer.Serialize(Actual, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Escribe <paramref name="texto"/> en <paramref name="ruta"/> de forma atómica: a un
    /// .tmp del mismo directorio y renombre sobre el destino (un corte a media escritura no deja el
    /// fichero vacío/roto).</summary>
    public static void EscribirAtomico(string ruta, string texto)
    {
        string tmp = ruta + ".tmp";
        File.WriteAllText(tmp, texto);
        File.Move(tmp, ruta, overwrite: true);
    }
}
