/*
 * Routes the local app's requests, each given as a method, path, query map, raw body text and
 * origin, and returns an HTTP status with an object to serialize. ManejarAsync is the only public
 * entry point and wraps EnrutarAsync. EnrutarAsync first tries the model-path regex and then a
 * fixed switch of paths. Each branch checks the method with Exigir, parses the body with Cuerpo,
 * validates its fields and calls the static services. Any validation failure is thrown as
 * ErrorLocal and turned into an {ok=false, error, codigo} answer, so no branch has to build error
 * responses itself. Choosing a program and installing its connector share one chain: Definicion,
 * then VersionDe, then InstalarConectorAsync or ElegirProgramaAsync.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalleNo;

/// Todos los pedidos de la app local (la vista y la extensión del navegador),
/// resueltos en un solo sitio e igual para los dos.
public static class ApiLocal
{
    /// <summary>
    /// Group 1 is the model id and group 2 the optional sub-resource. For example,
    /// "/api/modelo/42/packs" gives "42" and "packs", and "/api/modelo/42" leaves group 2 empty.
    /// The id is capped at 12 digits, so long.Parse below cannot overflow.
    /// </summary>
    private static readonly Regex RutaModelo =
        new("^/api/modelo/(\\d{1,12})(?:/(similares|packs|imagenes))?$", RegexOptions.Compiled);

    /// <summary>
    /// Catches every exception, so the caller always gets a (status, body) pair. The origin is
    /// passed through to Descargar and Enviar, and only the value "local" triggers
    /// Origen.AvisaSinPase.
    /// </summary>
    public static async Task<(int estado, object cuerpo)> ManejarAsync(
        string metodo, string ruta, IReadOnlyDictionary<string, string> qs, string? cuerpo,
        string origen = "local")
    {
        try
        {
            return await EnrutarAsync(metodo, ruta, qs, cuerpo, origen);
        }
        catch (ErrorLocal e)
        {
            // The ErrorLocal message is sent to the client as it is, next to its machine-readable
            // code.
            return Error(e.Estado, e.Codigo, e.Message);
        }
        catch (Exception e)
        {
            // Unexpected exceptions are logged whole (type and stack) but answered with only their
            // message under a generic 500 code.
            Registro.Log($"Error en {metodo} {ruta}: {e}");
            return Error(500, "ERROR_INTERNO", "Error interno: " + e.Message);
        }
    }

    private static async Task<(int, object)> EnrutarAsync(
        string metodo, string ruta, IReadOnlyDictionary<string, string> qs, string? cuerpo,
        string origen)
    {
        // Trailing slashes are stripped, so "/api/estado/" matches "/api/estado". Paths of five
        // characters or fewer are left untouched.
        if (ruta.Length > 5) ruta = ruta.TrimEnd('/');

        var m = RutaModelo.Match(ruta);
        if (m.Success)
        {
            // The method is checked before the id is parsed or anything is warmed, so a wrong
            // method has no side effects.
            Exigir(metodo, "GET");
            long id = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            // Abrir la página de un modelo lo calienta antes de que llegue
            // el clic en Descargar.
            if (m.Groups[2].Value == "") Precalentar.Modelo(id);

            // The bare model path copies Consultas.Modelo's dictionary with "ok" = true added
            // through Con. The sub-resources return the service results unchanged.
            return m.Groups[2].Value switch
            {
                "packs" => (200, await Consultas.PacksAsync(id)),
                "similares" => (200, await Consultas.SimilaresAsync(id)),
                "imagenes" => (200, await Consultas.ImagenesAsync(id)),
                _ => (200, Con(Consultas.Modelo(id), "ok", true)),
            };
        }

        // Every case calls Exigir first, so a wrong method yields 405 before the body is parsed or
        // any service is touched.
        switch (ruta)
        {
            case "/api/estado":
                Exigir(metodo, "GET");
                return (200, Estado());

            case "/api/enlace":
                Exigir(metodo, "GET");
                return (200, new { ok = true, id = EnlaceApp.TomaPendiente() });

            case "/api/arbol":
                Exigir(metodo, "GET");
                return (200, Consultas.Arbol());

            case "/api/packs":
                Exigir(metodo, "GET");
                return (200, await Packs.ListaAsync());

            case "/api/lista":
                Exigir(metodo, "GET");
                return (200, Consultas.Lista(qs));

            case "/api/sugerencias":
                Exigir(metodo, "GET");
                return (200, Consultas.Sugerencias(qs));

            case "/api/descargar":
                Exigir(metodo, "POST");
                // The origin notice runs before the body is validated, so it fires even when the
                // request then fails with 400.
                if (origen == "local") Origen.AvisaSinPase(metodo, ruta);
                // Cuerpo fails with JSON_NO_VALIDO and Id fails with PARAMETRO when "id" is
                // missing, not a number or not positive.
                Acciones.Descargar(Id(Cuerpo(cuerpo)), origen);
                return (200, new { ok = true });

            case "/api/preparar":
                Exigir(metodo, "POST");
                Precalentar.Modelo(Id(Cuerpo(cuerpo)));
                return (200, new { ok = true });

            case "/api/cancelar":
                Exigir(metodo, "POST");
                {
                    // Basico returns a nullable five-part tuple, and only its fourth element is
                    // needed to cancel. An unknown id becomes 404. "parado" reports whatever
                    // Descargas.Cancelar returned.
                    var (_, _, _, ric, _) = Consultas.Basico(Id(Cuerpo(cuerpo)))
                        ?? throw new ErrorLocal(404, "NO_ENCONTRADO", "el modelo no existe en el catálogo");
                    return (200, new { ok = true, parado = Descargas.Cancelar(ric) });
                }

            case "/api/actualizacion/comprobar":
                Exigir(metodo, "POST");
                // The check is awaited, so the "actualizacion" object in the reply already
                // reflects its result.
                await Actualizaciones.ComprobarAhoraAsync();
                return (200, new { ok = true, actualizacion = Actualizaciones.Objeto() });

            case "/api/actualizar":
                Exigir(metodo, "POST");
                // Aplicar returning false means nothing is ready, and that is answered as 409
                // rather than as a silent success.
                if (!Actualizaciones.Aplicar())
                    throw new ErrorLocal(409, "SIN_ACTUALIZACION", "No hay ninguna actualización lista para aplicar");
                return (200, new { ok = true });

            case "/api/enviar":
                Exigir(metodo, "POST");
                if (origen == "local") Origen.AvisaSinPase(metodo, ruta);
                // The body is parsed once and reused for both "id" and "punto".
                var env = Cuerpo(cuerpo);
                // Sin programa elegido ni destino, se intenta lanzar el
                // programa antes de enviar.
                if (Conexiones.ProgramaElegido() == null && Conexiones.Destino == null)
                    await ProgramaAuto.IntentarAhoraAsync();
                // Punto returns null when no point was sent, and throws 400 when the point's shape
                // is wrong.
                Acciones.Enviar(Id(env), Punto(env), origen);
                return (200, new { ok = true });

            case "/api/favorito":
                Exigir(metodo, "POST");
                var fav = Cuerpo(cuerpo);
                // The id is validated before "valor", so a body with both wrong reports the id
                // error.
                long fid = Id(fav);
                if (!fav.TryGetProperty("valor", out var fval) ||
                    fval.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new ErrorLocal(400, "PARAMETRO", "falta «valor» (true o false)");
                // The existence check comes before Usuario.Poner, so an unknown id never gets
                // stored. Poner's int result is returned as "favoritos".
                if (Consultas.Basico(fid) == null)
                    throw new ErrorLocal(404, "NO_ENCONTRADO", "el modelo no existe en el catálogo");
                int favoritos = Usuario.Poner(fid, fval.GetBoolean());
                // Counters are emitted only after the change has been written.
                Biblioteca.EmitirContadores();
                return (200, new { ok = true, favoritos });

            case "/api/ajustes":
                Exigir(metodo, "POST");
                return (200, new { ok = true, ajustes = CambiarAjustes(Cuerpo(cuerpo)) });

            case "/api/catalogo/comprobar":
                Exigir(metodo, "POST");
                // Fire-and-forget: the reply is sent at once, and exceptions from the task never
                // reach ManejarAsync's catch.
                _ = Task.Run(() => Catalogo.ComprobarAsync(true));
                return (200, new { ok = true });

            case "/api/catalogo/reconstruir":
                Exigir(metodo, "POST");
                // Same pattern as the check above: the full catalogue load runs in the background,
                // and the reply does not wait for it.
                _ = Task.Run(() => Catalogo.CargaCompletaAsync());
                return (200, new { ok = true });

            case "/api/max/puente":
                Exigir(metodo, "POST");
                var max = Cuerpo(cuerpo);
                // "anio" must be a JSON number whose Int32 value lies in 2000–2100. For example,
                // 2021 passes, while "2021" as a string is rejected with PARAMETRO.
                int anio = max.TryGetProperty("anio", out var anop) && anop.ValueKind == JsonValueKind.Number
                    && anop.GetInt32() is var anv && anv >= 2000 && anv <= 2100
                    ? anv
                    : throw new ErrorLocal(400, "PARAMETRO", "falta «anio»");
                // This path goes straight to the string overload with "3dsmax", without
                // Definicion's availability check or VersionDe.
                await InstalarConectorAsync("3dsmax", anio, Activo(max));
                return (200, new { ok = true });

            case "/api/conectores/instalar":
                Exigir(metodo, "POST");
                var cua = Cuerpo(cuerpo);
                // Definicion rejects unknown or unavailable programs before the version or
                // "activo" are read.
                Programa conDef = Definicion(cua);
                await InstalarConectorAsync(conDef, VersionDe(conDef, cua), Activo(cua));
                return (200, new { ok = true });

            case "/api/programa":
                Exigir(metodo, "POST");
                var pro = Cuerpo(cuerpo);
                Programa progDef = Definicion(pro);
                string progVer = VersionDe(progDef, pro);
                // auto is false here because the user chose the program. Only yaPuesto is used,
                // and seInstala tells the interface that a connector install happened.
                bool yaPuesto = (await ElegirProgramaAsync(progDef, progVer, false)).yaPuesto;
                return (200, new
                {
                    ok = true,
                    elegido = new { programa = progDef.Id, version = progVer },
                    seInstala = !yaPuesto,  // la interfaz avisa si esto va a tardar
                });

            case "/api/destino":
                Exigir(metodo, "POST");
                // "id" must be present and be either a string or JSON null. Null is passed on to
                // Conexiones.Elegir as a C# null.
                if (!Cuerpo(cuerpo).TryGetProperty("id", out var des) ||
                    des.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                    throw new ErrorLocal(400, "PARAMETRO", "falta «id» (texto o null)");
                // Only the two listed result codes become errors. Any other value from Elegir
                // counts as success.
                switch (Conexiones.Elegir(des.ValueKind == JsonValueKind.Null ? null : des.GetString()))
                {
                    case "SIN_CONEXION": throw new ErrorLocal(404, "SIN_CONEXION", "That connection does not exist");
                    case "NO_DISPONIBLE": throw new ErrorLocal(409, "NO_DISPONIBLE", "That software is not available yet");
                }
                // The snapshot is taken after Elegir, so "destino" and "auto" show the new state.
                var foto = Conexiones.Instantanea();
                return (200, new { ok = true, destino = foto.Destino?.Id, auto = foto.Elegido });

            case "/api/abrir":
                Exigir(metodo, "POST");
                AbrirAlgo(Cuerpo(cuerpo));
                return (200, new { ok = true });

            case "/api/cuenta/entrar":
                Exigir(metodo, "POST");
                // Waits for the sign-in flow and returns both the user and the key it produced.
                var (u, k) = await Cuenta.EntrarAsync();
                return (200, new { ok = true, usuario = u, key = k });

            case "/api/cuenta/cancelar":
                Exigir(metodo, "POST");
                Cuenta.Cancelar();
                return (200, new { ok = true });

            case "/api/cuenta/salir":
                Exigir(metodo, "POST");
                await Cuenta.SalirAsync();
                return (200, new { ok = true });

            case "/api/informe":
                Exigir(metodo, "POST");
                return (200, await Informes.EnviarAsync(Cuerpo(cuerpo)));

            // El diálogo «Reportar un problema»: la vista del informe con
            // los datos con que se abrió.
            case "/api/informe/vista":
                Exigir(metodo, "POST");
                var con = Cuerpo(cuerpo);
                // When "contexto" is absent or not an object, it stays a default JsonElement.
                // Campo checks for Object first because TryGetProperty throws on a default
                // element. Missing or non-string fields become "".
                var contexto = con.TryGetProperty("contexto", out var conCtx) && conCtx.ValueKind == JsonValueKind.Object
                    ? conCtx : default;
                string Campo(string clave) => contexto.ValueKind == JsonValueKind.Object && contexto.TryGetProperty(clave, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString() ?? "" : "";
                var ctx = new ContextoInforme(Campo("origen"), Campo("codigo"), Campo("modelo"), Campo("programa"), Campo("error"));
                return (200, await Informes.VistaAsync(ctx));

            // Si la sesión anterior terminó con la app caída, la interfaz
            // recibe ese cierre inesperado.
            case "/api/informe/cierre":
                Exigir(metodo, "GET");
                // Both values are read fresh on each call and sent together with ok = true.
                return (200, new { ok = true, caida = Diagnostico.TomaCierreInesperado(), pendientes = Informes.Pendientes() });

            default:
                // An unknown route is returned directly, in the same error shape that the catch
                // blocks produce.
                return Error(404, "NO_ENCONTRADO", "ruta desconocida");
        }
    }

    /// Elige el programa principal y, si falta, le pone su conector: lo que
    /// hacen a la vez la interfaz, la extensión y el guardado de ajustes.
    /// Devuelve si ya estaba puesto y si el objetivo quedó elegido.
    public static async Task<(bool yaPuesto, bool seFija)> ElegirProgramaAsync(Programa def, string version, bool auto)
    {
        // The program list is refreshed first, so the "conector" flag read below is current.
        Programas.Refrescar();
        // Finds the program's row by id, then its "versiones" list (treated as empty if absent or
        // not a list), then the entry whose "version" equals the given string. No match gives 404
        // SIN_VERSION.
        var fila = (Programas.Objeto(null)
            .First(x => (string?)x["id"] == def.Id)["versiones"] as List<Dictionary<string, object?>>
                ?? new List<Dictionary<string, object?>>())
            .FirstOrDefault(x => (string?)x["version"] == version)
            ?? throw new ErrorLocal(404, "SIN_VERSION", def.Nombre + " " + version + " was not found");
        // Only a boxed true counts as installed. A missing value, null or false all lead to an
        // install.
        bool yaPuesto = fila["conector"] is true;
        // An install triggered by a selection always leaves the connector active.
        if (!yaPuesto) await InstalarConectorAsync(def, version, true);
        // The program is chosen whether or not an install happened. Connectors are refreshed in
        // the background only when the choice took hold.
        bool seFija = Conexiones.ElegirPrograma(def.Id, version, auto);
        if (seFija) RefrescaConectores.EnSegundoPlano();
        return (yaPuesto, seFija);
    }

    /// <summary>
    /// "activo" must be a JSON boolean. Strings such as "true", or numbers, are rejected with
    /// PARAMETRO.
    /// </summary>
    private static bool Activo(JsonElement b) =>
        b.TryGetProperty("activo", out var a) && a.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? a.GetBoolean()
            : throw new ErrorLocal(400, "PARAMETRO", "falta «activo» (true o false)");

    /// Del cuerpo el programa: el id de la lista y que de verdad se pueda
    /// usar (del resto no se instala ni se cambia nada).
    private static Programa Definicion(JsonElement b)
    {
        // A missing or non-string "programa" becomes null, and the error message then ends with an
        // empty name.
        string? id = b.TryGetProperty("programa", out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;
        var def = Programas.Buscar(id) ?? throw new ErrorLocal(404, "PROGRAMA_DESCONOCIDO", "programa desconocido: " + id);
        // A known but unavailable program is a 409 rather than a 404, so the interface can tell
        // the two cases apart.
        if (!def.Disponible) throw new ErrorLocal(409, "NO_DISPONIBLE", def.Nombre + " is not available yet");
        return def;
    }

    /// De ese programa la «version»: el valor de versiones[] (p. ej. «2026»,
    /// «5.2», «2.11» o «2024»; en Max el año, p. ej. «2021»), verificada
    /// por el puente de cada programa.
    private static string VersionDe(Programa def, JsonElement b)
    {
        // The version is accepted as a string or a number. A number keeps its raw JSON text, so
        // 5.2 becomes "5.2" and 2024 becomes "2024". Any other kind becomes null and fails
        // validation below.
        string? v = b.TryGetProperty("version", out var p)
            ? p.ValueKind == JsonValueKind.String ? p.GetString()
            : p.ValueKind == JsonValueKind.Number ? p.GetRawText() : null
            : null;
        // Each program with its own bridge delegates to that bridge's VersionValida and returns
        // the text unchanged, so the bridge decides which formats count.
        if (def.Id == "blender") return PuenteBlender.VersionValida(v)
            ? v!
            : throw new ErrorLocal(400, "PARAMETRO", "falta «version» (p. ej. \"5.2\")");
        if (def.Id == "d5") return PuenteD5.VersionValida(v)
            ? v!
            : throw new ErrorLocal(400, "PARAMETRO", "falta «version» (p. ej. \"2.11\")");
        if (def.Id == "cinema4d") return PuenteCinema4D.VersionValida(v)
            ? v!
            : throw new ErrorLocal(400, "PARAMETRO", "falta «version» (p. ej. \"2024\", 2023 o posterior)");
        if (def.Id == "maya") return PuenteMaya.VersionValida(v)
            ? v!
            : throw new ErrorLocal(400, "PARAMETRO", "falta «version» (p. ej. \"2026\", 2022 o posterior)");
        if (def.Id == "rhino") return PuenteRhino.VersionValida(v)
            ? v!
            : throw new ErrorLocal(400, "PARAMETRO", "falta «version» (p. ej. \"9\"; solo la 9)");
        if (def.Id == "houdini") return PuenteHoudini.VersionValida(v)
            ? v!
            : throw new ErrorLocal(400, "PARAMETRO", "falta «version» (p. ej. \"22.0\", 20.5 o posterior)");
        if (def.Id == "revit") return PuenteRevit.VersionValida(v)
            ? v!
            : throw new ErrorLocal(400, "PARAMETRO", "falta «version» (p. ej. \"2027\"; solo la 2027)");
        if (def.Id == "unreal") return PuenteUnreal.VersionValida(v)
            ? v!
            : throw new ErrorLocal(400, "PARAMETRO", "falta «version» (p. ej. \"5.8\", 5.5 o posterior)");
        if (def.Id == "unity") return PuenteUnity.VersionValida(v)
            ? v!
            : throw new ErrorLocal(400, "PARAMETRO", "falta «version» (p. ej. \"6.6\" o \"2022.3\", 2021.3 o posterior)");
        if (def.Id == "sketchup") return PuenteSketchUp.VersionValida(v)
            ? v!
            : throw new ErrorLocal(400, "PARAMETRO", "falta «version» (p. ej. \"2025\", 2024 o posterior)");
        // Fallback for every other program id. The value must be a plain integer in 2000–2100,
        // with no sign, spaces or decimals under NumberStyles.None, and it is returned normalized,
        // so "02021" gives "2021".
        return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out int a) && a is >= 2000 and <= 2100
            ? a.ToString(CultureInfo.InvariantCulture)
            : throw new ErrorLocal(400, "PARAMETRO", "falta «version» (p. ej. \"2021\")");
    }

    private static async Task InstalarConectorAsync(Programa def, string version, bool activo)
    {
        // Each bridge install is followed by ClienteMax.RefrescarVersiones, so the known versions
        // update right after any connector change.
        if (def.Id == "blender") { await PuenteBlender.PonerAsync(version, activo); ClienteMax.RefrescarVersiones(); }
        else if (def.Id == "sketchup") { await PuenteSketchUp.PonerAsync(version, activo); ClienteMax.RefrescarVersiones(); }
        else if (def.Id == "cinema4d") { await PuenteCinema4D.PonerAsync(version, activo); ClienteMax.RefrescarVersiones(); }
        else if (def.Id == "maya") { await PuenteMaya.PonerAsync(version, activo); ClienteMax.RefrescarVersiones(); }
        else if (def.Id == "rhino") { await PuenteRhino.PonerAsync(version, activo); ClienteMax.RefrescarVersiones(); }
        else if (def.Id == "houdini") { await PuenteHoudini.PonerAsync(version, activo); ClienteMax.RefrescarVersiones(); }
        else if (def.Id == "revit") { await PuenteRevit.PonerAsync(version, activo); ClienteMax.RefrescarVersiones(); }
        else if (def.Id == "unreal") { await PuenteUnreal.PonerAsync(version, activo); ClienteMax.RefrescarVersiones(); }
        else if (def.Id == "unity") { await PuenteUnity.PonerAsync(version, activo); ClienteMax.RefrescarVersiones(); }
        else
        {
            // Programs marked SinConector are refused with 409 before any install is tried.
            if (def.SinConector)
                throw new ErrorLocal(409, "SIN_CONECTOR_QUE_INSTALAR", def.Nombre + " has no connector to install or remove");
            // Here the version is the integer text from VersionDe's fallback. For example, "2021"
            // is parsed back to 2021 for the 3ds Max overload.
            await InstalarConectorAsync(def.Id, int.Parse(version, CultureInfo.InvariantCulture), activo);
        }
    }

    private static async Task InstalarConectorAsync(string programa, int version, bool activo)
    {
        // Only "3dsmax" is handled by this overload. Any other id reaching it is answered as not
        // available.
        if (programa != "3dsmax") throw new ErrorLocal(409, "NO_DISPONIBLE", "That software is not available yet");
        await PuenteMax.PonerAsync(version, activo);
        ClienteMax.RefrescarVersiones();
    }

    /// <summary>
    /// Builds a new dictionary with k set first and then copies d over it, so a key k already in d
    /// wins. d itself is not modified.
    /// </summary>
    private static Dictionary<string, object?> Con(Dictionary<string, object?> d, string k, object? v)
    { var r = new Dictionary<string, object?> { [k] = v }; foreach (var kv in d) r[kv.Key] = kv.Value; return r; }

    /// <summary>
    /// Gives 405 with the expected method in the message.
    /// </summary>
    private static void Exigir(string metodo, string esperado)
    { if (metodo != esperado) throw new ErrorLocal(405, "METODO_NO_PERMITIDO", "esta ruta es " + esperado); }

    /// El cuerpo JSON ya con la forma que toca.
    private static JsonElement Cuerpo(string? texto)
    {
        try
        {
            // An empty or whitespace body counts as "{}", so a missing body leads to field errors
            // rather than a JSON error.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(texto) ? "{}" : texto);
            // Non-object roots such as arrays or numbers are rejected. Clone is needed because the
            // document is disposed when the using ends, and an element of a disposed document can
            // no longer be read.
            return doc.RootElement.ValueKind != JsonValueKind.Object
                ? throw new ErrorLocal(400, "JSON_NO_VALIDO", "el cuerpo debe ser un objeto JSON")
                : doc.RootElement.Clone();
        }
        catch (JsonException) { throw new ErrorLocal(400, "JSON_NO_VALIDO", "JSON no válido"); }
    }

    /// <summary>
    /// "id" must be a JSON number that fits in Int64 and is above 0. So 0, -3, 1.5 and the string
    /// "5" all give PARAMETRO.
    /// </summary>
    private static long Id(JsonElement b) =>
        b.TryGetProperty("id", out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetInt64(out long id) && id > 0
            ? id
            : throw new ErrorLocal(400, "PARAMETRO", "falta «id» (número)");

    private static string? Punto(JsonElement b)
    {
        // An absent or null "punto" means no point, which is different from a malformed one.
        if (!b.TryGetProperty("punto", out var p) || p.ValueKind == JsonValueKind.Null) return null;
        double[]? v = null;
        // Accepts either an array of exactly three numbers or an object with numeric x, y and z.
        // Extra keys on the object are ignored.
        if (p.ValueKind == JsonValueKind.Array && p.GetArrayLength() == 3
            && p.EnumerateArray().All(x => x.ValueKind == JsonValueKind.Number))
            v = [.. p.EnumerateArray().Select(x => x.GetDouble())];
        else if (p.ValueKind == JsonValueKind.Object
            && new[] { "x", "y", "z" }.All(k => p.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number))
            v = [p.GetProperty("x").GetDouble(), p.GetProperty("y").GetDouble(), p.GetProperty("z").GetDouble()];
        // Each coordinate is written invariantly with at most four decimals. For example,
        // [1.23456, 2, -0.5] becomes "1.2346,2,-0.5".
        return v == null
            ? throw new ErrorLocal(400, "PARAMETRO", "«punto» debe ser [x,y,z], {x,y,z} o null")
            : string.Join(",", v.Select(x => x.ToString("0.####", CultureInfo.InvariantCulture)));
    }

    /// Aplica el cuerpo de «ajustes» a Config y devuelve los ajustes ya
    /// en limpio y guardados: lo que comparten la interfaz y la extensión
    /// del navegador.
    private static Ajustes CambiarAjustes(JsonElement b)
    {
        // String values are trimmed before validation. A non-string value fails with the setting's
        // name in the message.
        string Texto(JsonProperty p) => p.Value.ValueKind == JsonValueKind.String
            ? p.Value.GetString()!.Trim()
            : throw new ErrorLocal(400, "AJUSTE_NO_VALIDO", "«" + p.Name + "» debe ser texto");
        // This is the live settings object. It is only written after every field has passed
        // validation.
        var ajustes = Config.Actual.Ajustes;
        string? carpeta = null, tema = null, idioma = null, motor = null, orden = null;
        int? paso = null;
        bool? skLigero = null;
        int? skTex = null;
        // First pass: every property is validated into locals, so one bad or unknown key anywhere
        // leaves all settings unchanged. If a key repeats, its last value wins.
        foreach (var p in b.EnumerateObject())
            switch (p.Name)
            {
                case "tema":
                    if ((tema = Texto(p)) is not ("claro" or "oscuro" or "sistema"))
                        throw new ErrorLocal(400, "AJUSTE_NO_VALIDO", "tema: claro, oscuro o sistema");
                    break;
                case "idioma":
                    // Accepts a two-letter code with an optional 2–4 letter suffix, for example
                    // "es", "pt-BR" or "zh-Hant".
                    if (!Regex.IsMatch(idioma = Texto(p), "^[a-z]{2}(-[A-Za-z]{2,4})?$"))
                        throw new ErrorLocal(400, "AJUSTE_NO_VALIDO", "idioma: código de 2 letras (en, es, …)");
                    break;
                case "motor":
                    if ((motor = Texto(p)) is not ("corona" or "vray"))
                        throw new ErrorLocal(400, "AJUSTE_NO_VALIDO", "motor: corona o vray");
                    break;
                case "orden":
                    if ((orden = Texto(p)) is not ("nuevos" or "antiguos" or "recientes" or "az" or "za"))
                        throw new ErrorLocal(400, "AJUSTE_NO_VALIDO", "orden: nuevos, antiguos, recientes, az o za");
                    break;
                case "paso":
                    // Must be a JSON integer from 0 to 8. So 3.5, "3" and 9 are rejected.
                    if (p.Value.ValueKind != JsonValueKind.Number || !p.Value.TryGetInt32(out int pasoV) || pasoV is < 0 or > 8)
                        throw new ErrorLocal(400, "AJUSTE_NO_VALIDO", "paso: entero de 0 a 8");
                    paso = pasoV;
                    break;
                case "sketchup_texturas":
                    // Only sizes listed in ReduceTexturas.LadosValidos are accepted.
                    if (p.Value.ValueKind != JsonValueKind.Number || !p.Value.TryGetInt32(out int texV) || Array.IndexOf(ReduceTexturas.LadosValidos, texV) < 0)
                        throw new ErrorLocal(400, "AJUSTE_NO_VALIDO", "sketchup_texturas: 1024, 2048 o 4096");
                    skTex = texV;
                    break;
                case "sketchup_ligero":
                    if (p.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        throw new ErrorLocal(400, "AJUSTE_NO_VALIDO", "sketchup_ligero: true o false");
                    skLigero = p.Value.ValueKind == JsonValueKind.True;
                    break;
                case "carpeta":
                    // Relative paths are refused. The folder itself is created below, before
                    // anything is saved.
                    if (string.IsNullOrEmpty(carpeta = Texto(p)) || !Path.IsPathFullyQualified(carpeta))
                        throw new ErrorLocal(400, "AJUSTE_NO_VALIDO", "carpeta: ruta absoluta");
                    break;
                default:
                    throw new ErrorLocal(400, "AJUSTE_DESCONOCIDO", "ajuste desconocido: " + p.Name);
            }
        // The folder is created before any setting is written, so a folder that cannot be used
        // aborts the whole request with nothing changed.
        if (carpeta != null)
            try { Directory.CreateDirectory(carpeta); }
            catch (Exception e) { throw new ErrorLocal(400, "AJUSTE_NO_VALIDO", "no se puede usar esa carpeta: " + e.Message); }
        if (tema != null) ajustes.Tema = tema;
        if (idioma != null) ajustes.Idioma = idioma;
        if (motor != null) ajustes.Motor = motor;
        if (orden != null) ajustes.Orden = orden;
        if (paso != null) ajustes.Paso = (int)paso;
        if (skLigero != null) ajustes.SketchupLigero = (bool)skLigero;
        if (skTex != null) ajustes.SketchupTexturas = (int)skTex;
        if (carpeta != null) Config.Actual.CarpetaModelos = carpeta;
        // Settings are saved before the side effects, so mesh sync and the library scan see the
        // new values.
        Config.Guardar();
        if (skLigero != null) AligeraMalla.SincronizaAjuste();
        if (carpeta != null) Biblioteca.Escanear();
        return ajustes;
    }

    /// «abrir»: la carpeta de modelos (o la del modelo), una página web de
    /// callalio o la comparativa de un pack. La interfaz también la usa
    /// para sus enlaces exteriores.
    private static void AbrirAlgo(JsonElement b)
    {
        // A missing or non-string "que" falls through to the 400 default.
        string? que = b.TryGetProperty("que", out var q) && q.ValueKind == JsonValueKind.String ? q.GetString() : null;
        // The trailing slash is trimmed so that joining "/pricing" or "/account" gives exactly one
        // slash.
        string web = Config.Actual.WebBase.TrimEnd('/');
        switch (que)
        {
            case "carpeta": Abrir.Carpeta(Config.DirModelos); return;
            case "modelo":
                // Preparar resolves the model from the body id. Its code and title decide the
                // folder.
                var modelo = Acciones.Preparar(Id(b)).R;
                string dir = Resolver.DirModelo(modelo.Codigo, modelo.Titulo);
                // Only a folder that already exists is opened. Otherwise the reply is 404
                // NO_DESCARGADO.
                if (!Directory.Exists(dir)) throw new ErrorLocal(404, "NO_DESCARGADO", "This model is not on this computer yet");
                string maxpack = Path.Combine(dir, "max");   // la versión de 3ds Max, si la hay
                // The "max" subfolder is preferred when it exists. Otherwise the model folder is
                // opened.
                Abrir.Carpeta(Directory.Exists(maxpack) ? maxpack : dir);
                return;
            case "planes": Abrir.Url(web + "/pricing"); return;
            case "perfil": Abrir.Url(web + "/account"); return;
            case "pack":  // solo si de verdad es una URL de callalio
                string? url = b.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
                // The URL is checked with Abrir.UrlPermitida before opening. A missing URL or one
                // it rejects is a 400.
                if (!Abrir.UrlPermitida(url)) throw new ErrorLocal(400, "URL_NO_PERMITIDA", "Solo se abren URLs https://callalio.com/…");
                Abrir.Url(url!);
                return;
            default: throw new ErrorLocal(400, "PARAMETRO", "«que» debe ser carpeta, modelo, planes, perfil o pack");
        }
    }

    /// <summary>
    /// Builds the full state object that the interface reads, drawing on connections, account,
    /// catalogue, library, settings, updates and chat.
    /// </summary>
    public static object Estado()
    {
        // Programas, conexiones y destino de la misma fotografía.
        Foto foto = Conexiones.Instantanea();
        // The snake_case keys of the connections dictionary are copied into camelCase properties
        // of the reply.
        var c = Conexiones.ObjetoConexiones(foto);
        return new
        {
            ok = true, version = Program.Version, cuenta = Cuenta.Objeto(),
            conexionesMax = Conexiones.ObjetoMax(foto),
            programas = c["programas"], conexiones = c["conexiones"], destino = c["destino"],
            destinoElegido = c["destino_elegido"], elegido = c["elegido"], elegidoAuto = c["elegido_auto"],
            catalogo = Catalogo.ObjetoEstado(),
            biblioteca = Biblioteca.Objeto(),
            contadores = Biblioteca.Contadores(),
            ajustes = Config.Actual.Ajustes,
            actualizacion = Actualizaciones.Objeto(),
            chat = Chat.Objeto(),
        };
    }

    /// <summary>
    /// Every error shares this shape: ok = false, the readable message under "error" and the code
    /// under "codigo".
    /// </summary>
    private static (int, object) Error(int estado, string codigo, string mensaje) =>
        (estado, new { ok = false, error = mensaje, codigo });
}
