/*
 * Discovers the 3D programs that are running, keeps the live connections to them and decides which
 * one is the current destination. Iniciar starts two endless background loops. Every 3 seconds
 * BucleAsync reads the connection files, pings each port through Canal.PingAsync, adds D5 Render
 * and Lumion when they are detected and rebuilds Vivas under Cerrojo. Every second
 * PrimerPlanoAsync stamps PrimerPlano on the connections whose process owns the foreground window.
 * Instantanea takes one Foto snapshot, and the destination, the status text and the event objects
 * are built from it. ActualizarTexto and EmitirSiCambia compare against what they last sent, so
 * listeners are notified only when something actually changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace RalleNo;

/// <summary>Las conexiones con los programas 3D.
///
/// Cómo se encuentran: cada programa conectado deja un fichero en la carpeta «conexiones»
/// con su puerto, su proceso y lo que es. Cada 3 segundos este programa lee los ficheros
/// (el de un proceso muerto se borra), hace PING a su puerto y guarda las que contestan;
/// D5 Render y Lumion se detectan abiertos sin fichero. Una conexión que deja de
/// refrescarse caduca a los 10 segundos.
/// Para el destino se usa la conexión elegida a mano, o — si no se ha elegido ninguna — la
/// última que estuvo en primer plano; y en último extremo la última en conectarse.</summary>
public static class Conexiones
{
    /// <summary>Guarda las conexiones vivas y la elegida a mano.</summary>
    private static readonly object Cerrojo = new();

    /// <summary>
    /// Keyed by connection id and rebuilt on every poll; it is read and written only while Cerrojo
    /// is held.
    /// </summary>
    private static readonly Dictionary<string, Conexion> Vivas = new();
    /// <summary>
    /// Last status text that was announced; while it is empty, TextoEstado reports SinDestino.
    /// </summary>
    private static string _texto = "";
    /// <summary>
    /// Serialized JSON of the last "max" and "conexiones" events, compared under CerrojoEmision so
    /// identical payloads are not emitted again.
    /// </summary>
    private static string _ultimoMax = "";
    private static string _ultimoConexiones = "";
    /// <summary>
    /// AvisaUnaVez suppresses only an immediate repeat, so two messages that alternate are both
    /// logged every time.
    /// </summary>
    private static string _ultimoAviso = "";
    /// <summary>
    /// Serializes EmitirSiCambia, which is called from both loops and from Elegir, so the
    /// compare-and-store of _ultimoMax and _ultimoConexiones cannot interleave.
    /// </summary>
    private static readonly object CerrojoEmision = new();
    /// <summary>
    /// Id of the connection chosen by hand through Elegir, or null. SondearAsync re-points it when
    /// a connection changes id but was matched to the same port.
    /// </summary>
    private static string? _elegido;

    /// <summary>Una conexión que contesta OCUPADA se mantiene mientras no pase este tiempo
    /// desde su última respuesta buena.</summary>
    private static readonly TimeSpan GraciaOcupado = TimeSpan.FromMinutes(15);

    /// <summary>Tras este tiempo sin refrescarse una conexión ya no sale en la lista.</summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromSeconds(10);

    /// <summary>
    /// When the folder holds more than 32 files, the enumeration order decides which ones are read
    /// on a given poll.
    /// </summary>
    private const int MaxFicheros = 32;
    /// <summary>
    /// Files over 64 KiB are skipped without being read or parsed.
    /// </summary>
    private const long MaxBytesFichero = 65536;

    /// <summary>
    /// Win32 imports that PrimerPlanoAsync uses to map the foreground window to a process id.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint ventana, out uint pid);

    /// <summary>Se avisa con el texto nuevo del destino cuando cambia.</summary>
    public static event Action<string>? EstadoCambiado;

    public const string SinDestino = "Programa 3D no conectado";

    /// <summary>
    /// Before the first ActualizarTexto, _texto is empty, so this property falls back to
    /// SinDestino.
    /// </summary>
    public static string TextoEstado => _texto.Length > 0 ? _texto : SinDestino;

    /// <summary>
    /// Resolved through Config.Ruta on every access.
    /// </summary>
    public static string Carpeta => Config.Ruta("conexiones");

    /// <summary>Un fichero de conexión leído, o el puerto de respaldo de 3ds Max.</summary>
    private record Candidato(string Id, string Programa, int Puerto, int Pid,
        string? Fichero, string Version, string Conector, DateTime Desde);

    /// <summary>
    /// A failure to create the folder is only logged, because LeerFicheros treats a missing folder
    /// as an empty list. Each call starts another pair of loops that never end.
    /// </summary>
    public static void Iniciar()
    {
        try
        {
            Directory.CreateDirectory(Carpeta);
        }
        catch (Exception e)
        {
            Registro.Log("Carpeta de conexiones: " + e.Message);
        }
        Task.Run(BucleAsync);
        Task.Run(PrimerPlanoAsync);
    }

    private static void AvisaUnaVez(string mensaje)
    {
        if (mensaje == _ultimoAviso) return;
        _ultimoAviso = mensaje;
        Registro.Log(mensaje);
    }

    /// <summary>Las conexiones vigentes, por orden de llegada y luego por id.</summary>
    public static List<Conexion> Lista()
    {
        // Entries stay in Vivas but drop out of the list once Cuando is 10 seconds old; for
        // example, a connection refreshed 11 seconds ago is left out. Connections with equal Desde
        // are ordered by id.
        lock (Cerrojo)
        {
            return Vivas.Values
                .Where(c => DateTime.UtcNow - c.Cuando < Vigencia)
                .OrderBy(c => c.Desde)
                .ThenBy(c => c.Id, StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>
    /// Only searches the current list, so an expired connection returns null.
    /// </summary>
    public static Conexion? Buscar(string id) => Lista().FirstOrDefault(c => c.Id == id);

    /// <summary>El programa elegido («programa:versión» en la configuración); null si no hay.</summary>
    public static (string, string)? ProgramaElegido()
    {
        // Splits the value at its first colon, so "3dsmax:2024" gives ("3dsmax", "2024"). The
        // colon must be neither the first nor the last character, so null, ":2024" and "3dsmax:"
        // all give null. The version part may contain further colons.
        string? valor = Config.Actual.ProgramaElegido;
        int dosPuntos = valor?.IndexOf(':') ?? -1;
        if (dosPuntos <= 0 || dosPuntos >= valor!.Length - 1) return null;
        return (valor.Substring(0, dosPuntos), valor.Substring(dosPuntos + 1));
    }

    /// <summary>
    /// Priority order: first the hand-chosen id; then the most recently foregrounded connection
    /// among those ever stamped; then the latest Desde. The final First() throws on an empty list,
    /// so callers must pass at least one candidate.
    /// </summary>
    private static Conexion Escoge(List<Conexion> candidatas, string? idElegido)
    {
        return candidatas.FirstOrDefault(c => c.Id == idElegido)
            ?? candidatas.Where(c => c.PrimerPlano > DateTime.MinValue)
                .OrderByDescending(c => c.PrimerPlano).FirstOrDefault()
            ?? candidatas.OrderByDescending(c => c.Desde).First();
    }

    public static Foto Instantanea()
    {
        // The list and _elegido are read under separate locks. The snapshot can therefore name a
        // hand-chosen id that has already left the list, and Escoge then falls through to the next
        // rule.
        List<Conexion> lista = Lista();
        string? elegido;
        lock (Cerrojo)
        {
            elegido = _elegido;
        }
        (string, string)? programa = ProgramaElegido();
        List<Conexion> posibles = lista.Where(c => c.PuedeSerDestino).ToList();
        // With a program chosen, only connections for which Es matches that program and version
        // can be the destination. The destination is null when none match, even if other programs
        // are connected.
        if (programa is { } p)
        {
            List<Conexion> delPrograma = posibles.Where(c => c.Es(p.Item1, p.Item2)).ToList();
            return new Foto(lista, delPrograma.Count == 0 ? null : Escoge(delPrograma, elegido), true, programa);
        }
        // With no program chosen, _elegido is not consulted: the most recently foregrounded
        // connection wins, and otherwise the newest one.
        if (posibles.Count == 0) return new Foto(lista, null, false, null);
        Conexion destino = posibles.Where(c => c.PrimerPlano > DateTime.MinValue)
                .OrderByDescending(c => c.PrimerPlano).FirstOrDefault()
            ?? posibles.OrderByDescending(c => c.Desde).First();
        return new Foto(lista, destino, false, null);
    }

    /// <summary>
    /// Every read builds a full snapshot.
    /// </summary>
    public static Conexion? Destino => Instantanea().Destino;

    /// <summary>La conexión de 3ds Max: el destino si lo es; si no, la primera de 3ds Max.</summary>
    public static Conexion? ConexionMax(Foto f)
    {
        // Falls back to the first 3ds Max connection in Lista order when the destination is
        // missing or belongs to another program.
        Conexion? destino = f.Destino;
        if (destino == null || destino.Programa != "3dsmax")
            return f.Lista.FirstOrDefault(c => c.Programa == "3dsmax");
        return destino;
    }

    public static Conexion? ConexionMax() => ConexionMax(Instantanea());

    /// <summary>
    /// Does nothing when both the value and the auto flag are unchanged. If saving fails, it
    /// restores both in-memory values so memory matches what was last saved, then throws ErrorLocal
    /// 500.
    /// </summary>
    private static void GuardaPrograma(string valor, bool auto = false)
    {
        string? anterior = Config.Actual.ProgramaElegido;
        bool anteriorAuto = Config.Actual.ProgramaAuto;
        if (anterior == valor && anteriorAuto == auto) return;
        Config.Actual.ProgramaElegido = valor;
        Config.Actual.ProgramaAuto = auto;
        try
        {
            Config.Guardar();
        }
        catch (Exception e)
        {
            Config.Actual.ProgramaElegido = anterior;
            Config.Actual.ProgramaAuto = anteriorAuto;
            throw new ErrorLocal(500, "NO_GUARDADO", "Could not save the chosen program: " + e.Message);
        }
    }

    /// <summary>
    /// With auto set, it returns false and changes nothing if a program is already chosen.
    /// Otherwise it saves the program and clears the hand-chosen connection, because that
    /// connection may belong to another program.
    /// </summary>
    public static bool ElegirPrograma(string programa, string version, bool auto = false)
    {
        lock (Cerrojo)
        {
            if (auto && ProgramaElegido().HasValue) return false;
            GuardaPrograma(programa + ":" + version, auto);
            _elegido = null;
        }
        Registro.Log("Programa elegido: " + programa + " " + version);
        // The text and events are refreshed outside Cerrojo.
        ActualizarTexto();
        EmitirSiCambia();
        return true;
    }

    /// <summary>Elige una conexión como destino (null quita la elección). Devuelve el código
    /// de error o null si fue bien.</summary>
    public static string? Elegir(string? id)
    {
        // The id must be in the current list and PuedeSerDestino must be true. Choosing a
        // connection also saves its program and short version as a manual choice, so Instantanea
        // then filters by that program. A null id clears only the hand-chosen connection and
        // leaves the chosen program in place.
        if (id != null)
        {
            Conexion? conexion = Buscar(id);
            if (conexion == null) return "SIN_CONEXION";
            if (!conexion.PuedeSerDestino) return "NO_DISPONIBLE";
            lock (Cerrojo)
            {
                GuardaPrograma(conexion.Programa + ":" + conexion.VersionCorta, false);
                _elegido = id;
            }
        }
        else
        {
            lock (Cerrojo)
            {
                _elegido = null;
            }
        }
        ActualizarTexto();
        EmitirSiCambia();
        return null;
    }

    /// <summary>Sin programa elegido, se elige solo el del destino actual.</summary>
    private static void AutoElegir()
    {
        // The check is repeated under Cerrojo because ElegirPrograma or Elegir may save a program
        // between the first check and taking the lock. With no program chosen, the destination
        // here is the foregrounded or newest connection.
        if (ProgramaElegido().HasValue) return;
        Conexion? destino = Instantanea().Destino;
        if (destino == null) return;
        lock (Cerrojo)
        {
            if (ProgramaElegido().HasValue) return;
            GuardaPrograma(destino.Programa + ":" + destino.VersionCorta, true);
        }
        Registro.Log("Programa elegido (el primero que se conectó): " + destino.Software);
    }

    /// <summary>
    /// Each step has its own try, so a failure in one does not skip the steps after it.
    /// </summary>
    private static async Task BucleAsync()
    {
        while (true)
        {
            try
            {
                await SondearAsync();
            }
            catch (Exception e)
            {
                AvisaUnaVez("Conexiones: " + e.Message);
            }
            try
            {
                AutoElegir();
            }
            catch (Exception e)
            {
                AvisaUnaVez("Conexiones (programa elegido): " + e.Message);
            }
            PuenteUnity.AutoInstalar();
            try
            {
                ActualizarTexto();
                EmitirSiCambia();
            }
            catch (Exception e)
            {
                AvisaUnaVez("Conexiones (aviso): " + e.Message);
            }
            // Vivas is rebuilt on every round, so Vigencia only hides entries once rounds stop
            // completing.
            await Task.Delay(3000);
        }
    }

    private static bool ProcesoVivo(int pid)
    {
        // Pid 0 is what the 3ds Max fallback candidate carries.
        if (pid <= 0) return false;
        try
        {
            using Process proceso = Process.GetProcessById(pid);
            // GetProcessById throws ArgumentException when no such process exists. Any other
            // failure counts the process as alive, so its file is not deleted.
            return !proceso.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch
        {
            // Sin permiso para mirarlo: se da por vivo.
            return true;
        }
    }

    private static void BorrarFichero(string f, string motivo)
    {
        try
        {
            // A failed delete is only logged; the same file is met again on the next poll.
            File.Delete(f);
            Registro.Log("Conexión caducada (" + motivo + "): borrado " + Path.GetFileName(f));
        }
        catch (Exception e)
        {
            Registro.Log("No se pudo borrar " + Path.GetFileName(f) + ": " + e.Message);
        }
    }

    private static List<Candidato> LeerFicheros()
    {
        var candidatos = new List<Candidato>();
        List<string> ficheros;
        try
        {
            ficheros = Directory.Exists(Carpeta)
                ? Directory.EnumerateFiles(Carpeta, "*.json").Take(MaxFicheros).ToList()
                : new List<string>();
        }
        catch (Exception e)
        {
            AvisaUnaVez("No se puede listar la carpeta de conexiones: " + e.Message);
            return candidatos;
        }
        foreach (string f in ficheros)
        {
            try
            {
                // The size is checked before the file is read.
                if (new FileInfo(f).Length > MaxBytesFichero) continue;
                using JsonDocument documento = JsonDocument.Parse(File.ReadAllText(f));
                JsonElement raiz = documento.RootElement;
                if (raiz.ValueKind != JsonValueKind.Object) continue;

                // A missing or non-string property gives an empty string.
                string Texto(string clave) =>
                    raiz.TryGetProperty(clave, out JsonElement v) && v.ValueKind == JsonValueKind.String
                        ? v.GetString() ?? ""
                        : "";

                // The value must be a JSON number that fits in Int32; 3.5 or 70000000000 both
                // fail.
                bool Entero(string clave, out int n)
                {
                    n = 0;
                    return raiz.TryGetProperty(clave, out JsonElement v)
                        && v.ValueKind == JsonValueKind.Number
                        && v.TryGetInt32(out n);
                }

                // An empty or missing "program" means 3ds Max.
                string programa = Texto("program").Length > 0 ? Texto("program") : "3dsmax";
                // A file with a missing or out-of-range pid or port is skipped but kept on disk.
                if (!Entero("pid", out int pid) || !Entero("port", out int puerto)
                    || pid <= 0 || puerto <= 0 || puerto > 65535)
                    continue;
                if (!ProcesoVivo(pid))
                {
                    BorrarFichero(f, "proceso muerto");
                    continue;
                }
                DateTime desde = DateTime.UtcNow;
                // "started" is parsed with the invariant culture; a value without a zone is taken
                // as local time and converted to UTC. If it does not parse, the time of reading is
                // used.
                if (DateTime.TryParse(Texto("started"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal, out DateTime inicio))
                    desde = inicio.ToUniversalTime();
                // The id joins program and pid, for example "3dsmax-4120", so a restarted program
                // gets a new id.
                candidatos.Add(new Candidato($"{programa}-{pid}", programa, puerto, pid, f,
                    Texto("version"), Texto("connector"), desde));
            }
            catch (Exception)
            {
                // Un fichero ilegible se salta.
            }
        }
        return candidatos;
    }

    private static async Task SondearAsync()
    {
        List<Candidato> candidatos;
        try
        {
            // Any exception from LeerFicheros is only logged, and the poll continues with an empty
            // list.
            candidatos = LeerFicheros();
        }
        catch (Exception e)
        {
            AvisaUnaVez("Ficheros de conexiones: " + e.Message);
            candidatos = new List<Candidato>();
        }
        // The configured 3ds Max port is also probed, with pid 0, no file and Desde MinValue,
        // unless some file already claims that port.
        int respaldo = Config.Actual.PuertoMax;
        if (!candidatos.Any(c => c.Puerto == respaldo))
            candidatos.Add(new Candidato($"3dsmax-puerto{respaldo}", "3dsmax", respaldo, 0, null, "", "", DateTime.MinValue));
        // Deduplicates by port and keeps the first entry. File candidates come before the
        // fallback, and of two files sharing a port only the one enumerated first survives.
        candidatos = candidatos.GroupBy(c => c.Puerto).Select(g => g.First()).ToList();

        Dictionary<string, Conexion> previas;
        lock (Cerrojo)
        {
            // A copy is taken so the pings can run without holding the lock.
            previas = new Dictionary<string, Conexion>(Vivas);
        }

        (string Id, string? Previo, Conexion? Nueva)[] resultados = await Task.WhenAll(
            candidatos.Select<Candidato, Task<(string Id, string? Previo, Conexion? Nueva)>>(async c =>
            {
                // All candidates are pinged concurrently. Each returns its id, the id of the
                // earlier connection it replaces, and the new connection, or null to drop it.
                try
                {
                    var (respuesta, ocupado) = await Canal.PingAsync(c.Puerto);
                    // Matching by port as well as id lets a connection keep Desde, PrimerPlano and
                    // the hand choice when its id changes, for example from the fallback id to a
                    // file id.
                    Conexion? anterior = previas.GetValueOrDefault(c.Id)
                        ?? previas.Values.FirstOrDefault(p => p.Puerto == c.Puerto);
                    DateTime ahora = DateTime.UtcNow;
                    if (respuesta is JsonElement r)
                    {
                        string? Texto(string clave) =>
                            r.TryGetProperty(clave, out JsonElement v) && v.ValueKind == JsonValueKind.String
                                ? v.GetString()
                                : null;

                        int? Entero(string clave) =>
                            r.TryGetProperty(clave, out JsonElement v) && v.ValueKind == JsonValueKind.Number
                                && v.TryGetInt32(out int n)
                                ? n
                                : null;

                        // A ping reporting a different pid than the file means the file is stale
                        // and another process answers on that port, so the file is deleted and the
                        // candidate dropped.
                        if (c.Fichero != null && Entero("pid") is int pidPing && pidPing != c.Pid)
                        {
                            BorrarFichero(c.Fichero, $"pid del PING {pidPing} distinto del fichero {c.Pid}");
                            return (c.Id, null, null);
                        }
                        // Data from the ping overrides data from the file; the version comes from
                        // programVersion, then maxYear, then the file.
                        string programa = Texto("program") ?? c.Programa;
                        string version = Texto("programVersion") ?? Entero("maxYear")?.ToString() ?? c.Version;
                        int pid = Entero("pid") ?? c.Pid;
                        // Keeping the earlier Desde keeps the order of Lista stable across polls.
                        DateTime desde = anterior?.Desde ?? (c.Desde > DateTime.MinValue ? c.Desde : ahora);
                        return (c.Id, anterior?.Id, new Conexion(c.Id, programa, version, c.Puerto, pid, c.Fichero,
                            c.Conector, desde, r, ahora, ahora, false, anterior?.PrimerPlano ?? DateTime.MinValue));
                    }
                    // A busy reply keeps the earlier connection for up to 15 minutes after its
                    // last good reply. CuandoOk is not refreshed, so the grace counts from that
                    // reply: 14 minutes ago is kept, 16 minutes ago is dropped. Cuando is
                    // refreshed so the connection stays in Lista.
                    if (ocupado && anterior != null && ahora - anterior.CuandoOk < GraciaOcupado)
                    {
                        return (c.Id, anterior.Id, anterior with
                        {
                            Id = c.Id,
                            Fichero = c.Fichero,
                            Pid = c.Pid != 0 ? c.Pid : anterior.Pid,
                            ConectorFichero = c.Conector.Length > 0 ? c.Conector : anterior.ConectorFichero,
                            Cuando = ahora,
                            Ocupado = true
                        });
                    }
                    // With no reply and no grace, the connection disappears on this poll.
                    return (c.Id, null, null);
                }
                catch (Exception e)
                {
                    AvisaUnaVez($"Sondeo del puerto {c.Puerto}: {e.Message}");
                    return (c.Id, null, null);
                }
            }));

        // Detection of D5 Render and Lumion runs outside the lock.
        Conexion? d5 = ConexionD5();
        Conexion? lumion = ConexionLumion();
        lock (Cerrojo)
        {
            // Vivas may have gained PrimerPlano stamps from PrimerPlanoAsync while the pings were
            // running. The later stamp is kept so those stamps are not lost.
            var antes = new Dictionary<string, Conexion>(Vivas);
            Vivas.Clear();
            foreach (var (id, previo, nueva) in resultados)
            {
                if (nueva == null) continue;
                Conexion conexion = nueva;
                if (antes.TryGetValue(id, out Conexion? vieja) && vieja.PrimerPlano > conexion.PrimerPlano)
                    conexion = conexion with { PrimerPlano = vieja.PrimerPlano };
                Vivas[id] = conexion;
                // Moves the hand choice along when a connection's id changed.
                if (previo != null && previo != id && _elegido == previo)
                    _elegido = id;
            }
            // D5 Render and Lumion go in after the ping results and replace any entry with the
            // same id. They have port 0.
            if (d5 != null)
            {
                if (antes.TryGetValue(d5.Id, out Conexion? vieja) && vieja.PrimerPlano > d5.PrimerPlano)
                    d5 = d5 with { PrimerPlano = vieja.PrimerPlano };
                Vivas[d5.Id] = d5;
            }
            if (lumion != null)
            {
                if (antes.TryGetValue(lumion.Id, out Conexion? vieja) && vieja.PrimerPlano > lumion.PrimerPlano)
                    lumion = lumion with { PrimerPlano = vieja.PrimerPlano };
                Vivas[lumion.Id] = lumion;
            }
        }
    }

    private static Conexion? ConexionD5()
    {
        try
        {
            D5Info? d5 = Programas.D5Abierto();
            if (d5 == null) return null;
            // Builds the same fields a ping reply carries, so Conexion reads them the same way.
            // Clone detaches the element from its JsonDocument.
            string json = Json.Texto(new Dictionary<string, object>
            {
                ["program"] = "d5",
                ["programVersion"] = d5.Version,
                ["pid"] = d5.Pid,
                ["formats"] = PuenteD5.Formatos,
                ["renderer"] = "D5 Render"
            });
            JsonElement datos = JsonDocument.Parse(json).RootElement.Clone();
            DateTime ahora = DateTime.UtcNow;
            // The busy flag comes from PuenteD5.Importando.
            return new Conexion($"d5-{d5.Pid}", "d5", d5.Version, 0, d5.Pid, null, "", d5.Desde,
                datos, ahora, ahora, PuenteD5.Importando, DateTime.MinValue);
        }
        catch (Exception e)
        {
            AvisaUnaVez("Conexión de D5 Render: " + e.Message);
            return null;
        }
    }

    private static Conexion? ConexionLumion()
    {
        try
        {
            LumionInfo? lumion = Programas.LumionAbierto();
            if (lumion == null) return null;
            // Same shape as the D5 Render reply plus "elevated". The busy flag is always false.
            string json = Json.Texto(new Dictionary<string, object>
            {
                ["program"] = "lumion",
                ["programVersion"] = lumion.Version,
                ["pid"] = lumion.Pid,
                ["formats"] = PuenteLumion.Formatos,
                ["renderer"] = "Lumion",
                ["elevated"] = lumion.Elevado
            });
            JsonElement datos = JsonDocument.Parse(json).RootElement.Clone();
            DateTime ahora = DateTime.UtcNow;
            return new Conexion($"lumion-{lumion.Pid}", "lumion", lumion.Version, 0, lumion.Pid, null, "", lumion.Desde,
                datos, ahora, ahora, false, DateTime.MinValue);
        }
        catch (Exception e)
        {
            AvisaUnaVez("Conexión de Lumion: " + e.Message);
            return null;
        }
    }

    /// <summary>Cada segundo se mira la ventana que hay delante y se anota como
    /// <c>PrimerPlano</c> en las conexiones de su proceso.</summary>
    private static async Task PrimerPlanoAsync()
    {
        // Tracks the destination id so that a change caused by switching windows refreshes the
        // text and events without waiting for the 3-second poll.
        string? ultimoDestino = null;
        while (true)
        {
            try
            {
                nint ventana = GetForegroundWindow();
                // GetWindowThreadProcessId returns 0 on failure. A pid of 0 is also rejected,
                // which keeps fallback connections with pid 0 from ever being stamped.
                if (ventana != IntPtr.Zero && GetWindowThreadProcessId(ventana, out uint pid) != 0 && pid != 0)
                {
                    lock (Cerrojo)
                    {
                        // ToList copies the matches before the dictionary is modified. Every
                        // connection with that pid is stamped.
                        foreach (Conexion c in Vivas.Values.Where(x => x.Pid == (int)pid).ToList())
                            Vivas[c.Id] = c with { PrimerPlano = DateTime.UtcNow };
                    }
                }
                string? destino = Destino?.Id;
                if (destino != ultimoDestino)
                {
                    ultimoDestino = destino;
                    ActualizarTexto();
                    EmitirSiCambia();
                }
            }
            catch (Exception e)
            {
                Registro.Log("Primer plano: " + e.Message);
            }
            await Task.Delay(1000);
        }
    }

    private static void ActualizarTexto()
    {
        Conexion? destino = Destino;
        string texto;
        if (destino == null)
            texto = SinDestino;
        else if (destino.Programa == "3dsmax")
            texto = "3ds Max " + (destino.Anio?.ToString() ?? "?") + " · " + (destino.Renderer ?? "?");
        else if (destino.Programa == "d5" || destino.Programa == "lumion")
            texto = destino.Software;
        else
            texto = destino.Software + " · " + (destino.Renderer ?? "?");
        // The event fires only when the text really changes.
        if (texto == _texto) return;
        _texto = texto;
        Registro.Log("Destino: " + texto);
        EstadoCambiado?.Invoke(texto);
    }

    private static Dictionary<string, object?> Objeto(Conexion c, string? destino)
    {
        // Defaults used when Programas.Buscar finds nothing: drag allowed, no "without connector"
        // flag, not drag-only. For 3ds Max, "elevado" is computed from the pid through
        // Permisos.BloqueaArrastre.
        return new Dictionary<string, object?>
        {
            ["id"] = c.Id,
            ["programa"] = c.Programa,
            ["nombre"] = c.Nombre,
            ["version"] = c.Version,
            ["proyecto"] = c.Proyecto,
            ["motores"] = c.Motores,
            ["renderer"] = c.Renderer,
            ["ocupado"] = c.EstaOcupado,
            ["conector"] = c.Conector,
            ["conector_app"] = ConectorApp.Version(c.Programa),
            ["destino"] = c.Id == destino,
            ["disponible"] = c.Disponible,
            ["sin_conector"] = Programas.Buscar(c.Programa)?.SinConector ?? false,
            ["arrastre"] = Programas.Buscar(c.Programa)?.AceptaArrastre ?? true,
            ["solo_arrastre"] = Programas.Buscar(c.Programa)?.SoloArrastre ?? false,
            ["elevado"] = c.Programa == "3dsmax" ? Permisos.BloqueaArrastre(c.Pid) : c.Elevado
        };
    }

    /// <summary>Las conexiones con sus datos, el destino y el programa elegido.</summary>
    public static Dictionary<string, object?> ObjetoConexiones(Foto? f = null)
    {
        // Accepting a Foto lets callers build several objects from one consistent snapshot.
        f ??= Instantanea();
        string? destino = f.Destino?.Id;
        var objeto = new Dictionary<string, object?>
        {
            ["programas"] = Programas.Objeto(f.Lista),
            ["conexiones"] = f.Lista.Select(c => Objeto(c, destino)).ToList(),
            ["destino"] = destino,
            ["destino_elegido"] = f.Elegido
        };
        objeto["elegido"] = f.Programa is { } p
            ? new Dictionary<string, object?> { ["programa"] = p.Item1, ["version"] = p.Item2 }
            : null;
        // True only when a program is chosen and it was chosen automatically.
        objeto["elegido_auto"] = f.Programa.HasValue && Config.Actual.ProgramaAuto;
        return objeto;
    }

    /// <summary>El bloque de 3ds Max: si está conectado, su año, motores y ocupación.</summary>
    public static Dictionary<string, object?> ObjetoMax(Foto? f = null)
    {
        // "anio", "renderer" and the busy flag are taken from ConexionMax, not necessarily from
        // the destination.
        f ??= Instantanea();
        Conexion? max = ConexionMax(f);
        return new Dictionary<string, object?>
        {
            ["conectado"] = max != null,
            ["anio"] = max?.Anio,
            ["motores"] = max?.Motores ?? new List<string>(),
            ["renderer"] = max?.Renderer,
            ["ocupado"] = max?.EstaOcupado ?? false,
            ["versiones"] = Programas.VersionesMax(f.Lista)
        };
    }

    /// <summary>Emite los sucesos "max" y "conexiones" solo cuando su contenido cambia.</summary>
    public static void EmitirSiCambia()
    {
        try
        {
            object? programas = null;
            lock (CerrojoEmision)
            {
                // Both events come from one snapshot. Each is serialized before "tipo" is added,
                // so the stored text never includes "tipo".
                Foto foto = Instantanea();
                Dictionary<string, object?> max = ObjetoMax(foto);
                string textoMax = Json.Texto(max);
                if (textoMax != _ultimoMax)
                {
                    _ultimoMax = textoMax;
                    max["tipo"] = "max";
                    Sucesos.Emitir(max);
                }
                Dictionary<string, object?> conexiones = ObjetoConexiones(foto);
                // The program list is kept only when no program is chosen. ProgramaAuto.Considera
                // then runs outside CerrojoEmision, and only when that value is a List of
                // Dictionary<string, object>.
                if (!foto.Programa.HasValue)
                    programas = conexiones["programas"];
                string textoConexiones = Json.Texto(conexiones);
                if (textoConexiones != _ultimoConexiones)
                {
                    _ultimoConexiones = textoConexiones;
                    conexiones["tipo"] = "conexiones";
                    Sucesos.Emitir(conexiones);
                }
            }
            if (programas is List<Dictionary<string, object>> lista)
                ProgramaAuto.Considera(lista);
        }
        catch (Exception e)
        {
            Registro.Log("Estado de conexiones: " + e.Message);
        }
    }
}
