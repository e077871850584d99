using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ServidorSustituto;

/// <summary>Las rutas de las bases S, W y P (remote-api.md §2 filas 1,3,4,5,7,8,9,10,11 y §3 P1, P2) y los logos de marca (/sidebar_svg/).</summary>
internal sealed class Servidor
{
    public readonly Datos Datos;
    public string Base = "";
    private readonly object _cerrojo = new();
    private readonly HashSet<string> _sesiones = new();
    private readonly HashSet<string> _llaves = new();
    private readonly Dictionary<string, int> _usadas = new();
    private readonly List<string> _vistos = new();
    private readonly List<Fallo> _fallos = new();
    private readonly Dictionary<string, int> _md5Mal = new();
    private int _informes;
    private const int LimiteDia = 100;

    /// <summary>Fallo forzado por una prueba: las próximas <c>Veces</c> peticiones cuya ruta contenga
    /// <c>Patron</c> esperan <c>PausaMs</c> y, si <c>Estado</c> no es -1, responden ese estado (0 = cortar).</summary>
    private sealed class Fallo
    {
        public string Patron = "";
        public int Estado = -1, Veces, PausaMs;
        public string? Codigo, Aviso;
    }

    private static readonly Regex RxModelo = new(@"^/v1/modelo/(\d+)/(enlaces|prepara)$");
    private static readonly Regex RxSesion = new(@"^/v1/sesion/([0-9a-f]+)$");
    private static readonly Regex RxIndice = new(@"^/previews/indice/([0-9a-f]{2})\.json$");
    private static readonly Regex RxPreview = new(@"^/previews/([0-9A-Za-z_-]+)/([0-9a-f]{8})/(\d+)\.jpg$");
    private static readonly Regex RxMini = new(@"^/mini/\d+/(\d+)\.jpg$");
    private static readonly Regex RxMarca = new(@"^/sidebar_svg/([0-9A-Za-z_-]+)\.svg$");

    public Servidor(Datos datos) => Datos = datos;

    /// <summary>
    /// Órdenes de prueba (una línea por la entrada estándar; la app no llega a ellas):
    /// <c>fallo PATRON ESTADO VECES [CODIGO [AVISO…]]</c> (ESTADO 0 corta la conexión; en un fichero, tras la mitad),
    /// <c>pausa PATRON MS VECES</c>, <c>md5mal CODIGO VECES</c> (enlaces con un md5 equivocado),
    /// <c>visto PATRON</c> (cuántas peticiones «MÉTODO ruta [Range]» lo contienen), <c>catalogo [SEMILLA]</c>
    /// (vuelve a leer la semilla y sube la versión) y <c>limpiar</c> (quita los fallos pendientes).
    /// </summary>
    public string Orden(string linea)
    {
        var p = linea.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            lock (_cerrojo)
                switch (p[0])
                {
                    case "fallo":
                        _fallos.Add(new Fallo { Patron = p[1], Estado = int.Parse(p[2]), Veces = int.Parse(p[3]),
                            Codigo = p.Length > 4 ? p[4] : null, Aviso = p.Length > 5 ? string.Join(" ", p.Skip(5)) : null });
                        return "ok";
                    case "pausa":
                        _fallos.Add(new Fallo { Patron = p[1], PausaMs = int.Parse(p[2]), Veces = int.Parse(p[3]) });
                        return "ok";
                    case "md5mal":
                        _md5Mal[p[1]] = int.Parse(p[2]);
                        return "ok";
                    case "visto":
                        return "ok " + _vistos.Count(v => v.Contains(linea.Substring(6)));
                    case "limpiar":
                        _fallos.Clear();
                        _md5Mal.Clear();
                        return "ok";
                    case "catalogo":
                        Datos.Cargar(p.Length > 1 ? p[1] : Path.Combine(Datos.Carpeta, "semilla.json"), Base);
                        return "ok " + Datos.Version;
                }
            return "error orden desconocida";
        }
        catch (Exception e) { return "error " + e.Message.Replace('\n', ' '); }
    }

    public void Atender(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string metodo = req.HttpMethod, ruta = req.Url!.AbsolutePath;
        try
        {
            Fallo? fallo;
            lock (_cerrojo)
            {
                _vistos.Add(metodo + " " + ruta + (req.Headers["Range"] is { } r ? " " + r : ""));
                fallo = _fallos.FirstOrDefault(f => f.Veces > 0 && ruta.Contains(f.Patron));
                if (fallo != null) fallo.Veces--;
            }
            if (fallo != null)
            {
                if (fallo.PausaMs > 0) Thread.Sleep(fallo.PausaMs);
                if (fallo.Estado == 0 && metodo == "GET" && ruta.StartsWith("/ficheros/"))
                {
                    Fichero(ctx, ruta.Substring("/ficheros/".Length), cortar: true);
                    return;
                }
                if (fallo.Estado == 0)
                {
                    // Corte a media respuesta: se anuncia más de lo que se manda y se cierra.
                    ctx.Response.ContentLength64 = 1000;
                    ctx.Response.OutputStream.Write(new byte[10], 0, 10);
                    ctx.Response.Abort();
                    return;
                }
                if (fallo.Estado > 0)
                {
                    ctx.Response.AddHeader("Retry-After", "0");
                    Json(ctx, fallo.Estado, new { codigo = fallo.Codigo, aviso = fallo.Aviso });
                    return;
                }
            }
            Enrutar(ctx, metodo, ruta);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{metodo} {ruta}: {e}");
            try { Json(ctx, 500, new { codigo = "ERROR" }); } catch { }
        }
    }

    private void Enrutar(HttpListenerContext ctx, string metodo, string ruta)
    {
        Match m;
        if (metodo == "GET" && ruta == "/v1/estado") { Texto(ctx, 200, "application/json", File.ReadAllText(Path.Combine(Datos.Carpeta, "estado.json"))); return; }
        if (metodo == "GET" && ruta == "/v1/catalogo/version")
        {
            Json(ctx, 200, new { version = Datos.Version, bytes = new FileInfo(Datos.RutaCatalogo).Length, sha256 = Datos.Sha256 });
            return;
        }
        if (metodo == "GET" && ruta == "/v1/catalogo") { Bytes(ctx, 200, "application/vnd.sqlite3", File.ReadAllBytes(Datos.RutaCatalogo)); return; }
        if (metodo == "POST" && ruta == "/v1/sesion")
        {
            string codigo = Azar(8);
            lock (_cerrojo) _sesiones.Add(codigo);
            Json(ctx, 200, new { codigo, url = Base + "/login?codigo=" + codigo, intervalo = 1 });
            return;
        }
        if (metodo == "GET" && (m = RxSesion.Match(ruta)).Success)
        {
            // Sustituto del inicio de sesión: la sesión se aprueba en cuanto se pregunta por ella.
            string key = Azar(16);
            lock (_cerrojo)
            {
                if (!_sesiones.Remove(m.Groups[1].Value)) { Json(ctx, 404, new { codigo = "SESION" }); return; }
                _llaves.Add(key);
            }
            Json(ctx, 200, new { usuario = "usuario-sustituto", key });
            return;
        }
        if (metodo == "GET" && ruta == "/login")
        {
            Texto(ctx, 200, "text/html; charset=utf-8", "<!doctype html><title>Acceso</title><p>Servidor sustituto: la sesión se aprueba sola; vuelve a la app.</p>");
            return;
        }
        if (metodo == "GET" && ruta.StartsWith("/ficheros/")) { Fichero(ctx, ruta.Substring("/ficheros/".Length)); return; }
        if (metodo == "GET" && ruta == "/api/packs")
        {
            Texto(ctx, 200, "application/json", File.ReadAllText(Path.Combine(Datos.Carpeta, "packs.json")).Replace("{base}", Base));
            return;
        }
        if (metodo == "GET" && (m = RxIndice.Match(ruta)).Success) { Json(ctx, 200, Datos.Indice(m.Groups[1].Value)); return; }
        if (metodo == "GET" && (m = RxPreview.Match(ruta)).Success)
        {
            Imagen(ctx, Path.Combine(Datos.Carpeta, "previews", m.Groups[1].Value, m.Groups[3].Value + ".jpg"));
            return;
        }
        if (metodo == "GET" && (m = RxMini.Match(ruta)).Success) { Imagen(ctx, Path.Combine(Datos.Carpeta, "mini", m.Groups[1].Value + ".jpg")); return; }
        if (metodo == "GET" && (m = RxMarca.Match(ruta)).Success)
        {
            Imagen(ctx, Path.Combine(Datos.Carpeta, "sidebar_svg", m.Groups[1].Value + ".svg"), "image/svg+xml");
            return;
        }

        // Lo que sigue pide la llave de una sesión.
        string? llave = ctx.Request.Headers["Authorization"] is { } a && a.StartsWith("Bearer ") ? a.Substring(7).Trim() : null;
        bool valida;
        lock (_cerrojo) valida = llave != null && _llaves.Contains(llave);
        bool protegida = ruta == "/v1/cuenta" || ruta == "/v1/sesion" || ruta == "/api/plugin/report" || RxModelo.IsMatch(ruta);
        if (protegida && !valida) { Json(ctx, 401, new { codigo = "SIN_CUENTA" }); return; }

        if (metodo == "GET" && ruta == "/v1/cuenta")
        {
            Json(ctx, 200, new { usuario = "usuario-sustituto", plan = "free", lanzamiento = false, cupo = Cupo(llave!), freno = (object?)null });
            return;
        }
        if (metodo == "DELETE" && ruta == "/v1/sesion")
        {
            lock (_cerrojo) _llaves.Remove(llave!);
            Json(ctx, 200, new { ok = true });
            return;
        }
        if (metodo == "POST" && ruta == "/api/plugin/report")
        {
            int n = Interlocked.Increment(ref _informes);
            string dir = Path.Combine(Datos.Trabajo, "informes");
            Directory.CreateDirectory(dir);
            using (var f = File.Create(Path.Combine(dir, n + ".txt"))) ctx.Request.InputStream.CopyTo(f);
            Json(ctx, 200, new { reference = "SUS-" + n });
            return;
        }
        if (metodo == "POST" && (m = RxModelo.Match(ruta)).Success)
        {
            Datos.Modelos.TryGetValue(long.Parse(m.Groups[1].Value), out var modelo);
            if (modelo == null) { Json(ctx, 404, new { codigo = "SIN_FUENTE" }); return; }
            if (m.Groups[2].Value == "prepara") { Bytes(ctx, 200, "application/json", new byte[0]); return; }
            Enlaces(ctx, modelo, llave!);
            return;
        }
        Json(ctx, 404, new { codigo = "NO_ENCONTRADO" });
    }

    /// <summary>POST /v1/modelo/{id}/enlaces: los ficheros reales del formato pedido, con enlaces a este servidor.</summary>
    private void Enlaces(HttpListenerContext ctx, Modelo modelo, string llave)
    {
        if (!modelo.TierFree)
        {
            Json(ctx, 403, new { codigo = "PLAN", aviso = "Your plan does not include this model" });
            return;
        }
        string cuerpo = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        string formato = "max";
        using (var doc = JsonDocument.Parse(cuerpo.Length > 0 ? cuerpo : "{}"))
            if (doc.RootElement.TryGetProperty("formato", out var f) && f.ValueKind == JsonValueKind.String) formato = f.GetString()!;
        var ficheros = formato is "max" or "gltf" or "fbx" ? modelo.De(formato) : new();
        if (ficheros.Count == 0) { Json(ctx, 404, new { codigo = "SIN_FORMATO" }); return; }
        bool md5Mal;
        lock (_cerrojo)
        {
            md5Mal = _md5Mal.TryGetValue(modelo.Codigo, out int veces) && veces > 0;
            if (md5Mal) _md5Mal[modelo.Codigo] = veces - 1;
            _usadas[llave] = (_usadas.TryGetValue(llave, out int u) ? u : 0) + 1;
        }
        string? principal = formato == "max" ? null
            : ficheros.Select(x => x.Ruta).FirstOrDefault(r => r.EndsWith("." + formato, StringComparison.OrdinalIgnoreCase));
        Json(ctx, 200, new
        {
            ficheros = ficheros.Select(x => new
            {
                ruta = x.Ruta,
                url = Base + "/ficheros/" + modelo.Codigo + "/" + string.Join("/", x.Ruta.Split('/').Select(Uri.EscapeDataString)),
                md5 = md5Mal ? new string('0', 32) : x.Md5,
                bytes = x.Bytes,
            }),
            formato = formato == "max" ? null : formato,
            principal,
            cupo = Cupo(llave),
        });
    }

    private object Cupo(string llave)
    {
        lock (_cerrojo) return new { usadas = _usadas.TryGetValue(llave, out int u) ? u : 0, limite = LimiteDia };
    }

    /// <summary>GET /ficheros/{codigo}/{ruta}: el fichero entero (200) o el rango pedido (206 con Content-Range).</summary>
    private void Fichero(HttpListenerContext ctx, string resto, bool cortar = false)
    {
        string raiz = Path.GetFullPath(Datos.DirModelos) + Path.DirectorySeparatorChar;
        string ruta = Path.GetFullPath(Path.Combine(raiz, Uri.UnescapeDataString(resto).Replace('/', Path.DirectorySeparatorChar)));
        if (!ruta.StartsWith(raiz) || !File.Exists(ruta)) { Json(ctx, 404, new { codigo = "NO_ENCONTRADO" }); return; }
        long largo = new FileInfo(ruta).Length, desde = 0, hasta = largo - 1;
        var rango = Regex.Match(ctx.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d*)$");
        var rsp = ctx.Response;
        if (rango.Success)
        {
            desde = long.Parse(rango.Groups[1].Value);
            if (rango.Groups[2].Value.Length > 0) hasta = Math.Min(hasta, long.Parse(rango.Groups[2].Value));
            if (desde >= largo || desde > hasta)
            {
                rsp.AddHeader("Content-Range", "bytes */" + largo);
                Bytes(ctx, 416, "text/plain", new byte[0]);
                return;
            }
            rsp.StatusCode = 206;
            rsp.AddHeader("Content-Range", $"bytes {desde}-{hasta}/{largo}");
        }
        rsp.AddHeader("Accept-Ranges", "bytes");
        rsp.ContentType = "application/octet-stream";
        rsp.ContentLength64 = hasta - desde + 1;
        using (var f = File.OpenRead(ruta))
        {
            f.Position = desde;
            var buf = new byte[81920];
            // Con «cortar», la conexión se cierra a mitad del cuerpo.
            long total = hasta - desde + 1, enviar = cortar ? total / 2 : total;
            for (long hecho = 0; hecho < enviar;)
            {
                int n = f.Read(buf, 0, (int)Math.Min(buf.Length, enviar - hecho));
                if (n <= 0) break;
                rsp.OutputStream.Write(buf, 0, n);
                hecho += n;
            }
        }
        if (cortar) { rsp.OutputStream.Flush(); rsp.Abort(); return; }
        rsp.Close();
    }

    private static void Imagen(HttpListenerContext ctx, string ruta, string tipo = "image/jpeg")
    {
        if (File.Exists(ruta)) Bytes(ctx, 200, tipo, File.ReadAllBytes(ruta));
        else Json(ctx, 404, new { codigo = "NO_ENCONTRADO" });
    }

    private static string Azar(int bytes)
    {
        var b = new byte[bytes];
        using (var g = System.Security.Cryptography.RandomNumberGenerator.Create()) g.GetBytes(b);
        return Datos.Hex(b);
    }

    private static void Json(HttpListenerContext ctx, int estado, object valor) =>
        Texto(ctx, estado, "application/json", JsonSerializer.Serialize(valor));

    private static void Texto(HttpListenerContext ctx, int estado, string tipo, string texto) =>
        Bytes(ctx, estado, tipo, Encoding.UTF8.GetBytes(texto));

    private static void Bytes(HttpListenerContext ctx, int estado, string tipo, byte[] datos)
    {
        var rsp = ctx.Response;
        rsp.StatusCode = estado;
        rsp.ContentType = tipo;
        rsp.ContentLength64 = datos.Length;
        rsp.OutputStream.Write(datos, 0, datos.Length);
        rsp.Close();
    }
}
