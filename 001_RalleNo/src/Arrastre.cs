using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RalleNo;

/// <summary>
/// Arrastrar un modelo de la ventana al programa 3D. Se prepara la descarga y el fichero que lleva el arrastre, en
/// la carpeta «drops»: para 3ds Max un .ms hecho con «drop_template.ms» y los campos del ENQUEUE; para Rhino una
/// orden «.3dskyhub» (la lee su conector); para los demás (Lumion) el fichero del modelo ya descargado.
/// Preparar y PrepararPorId no tocan la interfaz: también se usan desde la línea de órdenes.
/// </summary>
public static class Arrastre
{
    /// <summary>Interfaz antigua: el modelo por la URL pública del fichero y su nombre; siempre el .max. El RIC que
    /// da el índice se busca en el catálogo y sigue como PrepararPorId (plan y fuente de Acciones.Preparar).</summary>
    public static (Resuelto R, Descarga D, string Ruta) Preparar(string url, string nombre)
    {
        var ric = Resolver.Buscar(nombre, null, url, ClienteMax.Renderer).Ric;
        var (idAsset, r, legible) = Acciones.Preparar(Acciones.IdsPorRic(ric).FirstOrDefault());
        if (nombre.Length == 0) nombre = legible;
        var d = Descargas.Iniciar(r, nombre, "max", Conexiones.Destino?.Nombre, origen: Origen.Arrastre);
        return (r, d, Deja(r, nombre, d, "max", null, idAsset));
    }

    /// <summary>Un modelo del catálogo, en el formato del destino actual (sin destino, el .max).</summary>
    public static (Resuelto R, Descarga D, string Ruta) PrepararPorId(long id)
    {
        var (idAsset, r, nombre) = Acciones.Preparar(id);
        var destino = Conexiones.Destino;
        var formato = Acciones.FormatoSiHay(destino, r.Ric) ?? "max";
        var d = Descargas.Iniciar(r, nombre, formato, destino?.Nombre, Acciones.ExtrasSketchUp(destino), Origen.Arrastre);
        return (r, d, Deja(r, nombre, d, formato, destino?.Programa, idAsset));
    }

    /// <summary>Escribe el fichero que lleva el arrastre y devuelve su ruta.</summary>
    internal static string Deja(Resuelto r, string nombre, Descarga d, string formato, string? programa, long idAsset,
        string? carpeta = null)
    {
        carpeta ??= Config.Ruta("drops");
        var dir = Resolver.DirModelo(r.Codigo, r.Titulo);
        var (thumb, progress) = Acciones.Extras(idAsset, dir);
        Dictionary<string, string> campos;
        if (formato == "max")
            campos = new()
            {
                ["id"] = r.Codigo, ["maxfile"] = Resolver.RutaMax(r), ["assetdir"] = dir, ["name"] = nombre,
                ["ready"] = Path.Combine(dir, "_LISTO"), ["error"] = Path.Combine(dir, "_ERROR"), ["via"] = Origen.Arrastre,
                ["progress"] = progress, ["format"] = "max", ["file"] = Resolver.RutaMax(r),
            };
        else
        {
            // Se espera a saber el fichero principal; si la descarga falla antes, no hay nada que soltar.
            var principal = d.PrincipalListo.GetAwaiter().GetResult()
                ?? throw new ErrorLocal(502, d.CodigoError.Length > 0 ? d.CodigoError : "DESCARGA", d.Error.Length > 0 ? d.Error : "The download failed");
            campos = Acciones.CamposOtroFormato(r, nombre, dir, formato, principal, progress, Origen.Arrastre);
        }
        if (thumb.Length > 0) campos["thumb"] = thumb;
        Directory.CreateDirectory(carpeta);

        if (formato == "max")
        {
            var plantilla = new[] { Config.Ruta("engine", "drop_template.ms"), Path.Combine(AppContext.BaseDirectory, "max", "drop_template.ms") }
                .FirstOrDefault(File.Exists) ?? throw new ErrorLocal(500, "SIN_SCRIPT", "Falta max\\drop_template.ms junto a la app");
            campos["engine"] = Motor.RutaCargador;
            campos["log"] = Config.Ruta("log", "engine.log");
            // {{CLAVE}} → el valor del campo tal cual (la plantilla lo pone en una cadena @"…", como el script de
            // arranque de PuenteMax); lo que no tenga valor queda vacío.
            var texto = Regex.Replace(File.ReadAllText(plantilla), @"\{\{(\w+)\}\}", m =>
                campos.TryGetValue(m.Groups[1].Value.ToLowerInvariant(), out var v) ? v : "");
            return Escribe(Path.Combine(carpeta, r.Codigo + ".ms"), texto, new UTF8Encoding(true));
        }
        if (programa == "rhino")
        {
            var orden = new StringBuilder("VELBEREX 1 ENQUEUE\n");
            foreach (var (k, v) in campos) orden.Append(k).Append('=').Append(v.ReplaceLineEndings(" ")).Append('\n');
            return Escribe(Path.Combine(carpeta, r.Codigo + ".3dskyhub"), orden.Append("END\n").ToString(), new UTF8Encoding(false));
        }
        // Lumion y los demás importan el fichero soltado: tiene que estar entero.
        try { d.Tarea.GetAwaiter().GetResult(); } catch { }
        if (d.Estado != "listo")
            throw new ErrorLocal(502, d.CodigoError.Length > 0 ? d.CodigoError : "DESCARGA", d.Error.Length > 0 ? d.Error : "The download failed");
        return campos["file"];
    }

    private static string Escribe(string ruta, string texto, Encoding codificacion)
    {
        File.WriteAllText(ruta + ".tmp", texto, codificacion);
        File.Move(ruta + ".tmp", ruta, true);
        return ruta;
    }

    /// <summary>Script para la página remota antigua: al empezar a arrastrar un modelo o un conector avisa a la
    /// ventana, que hace el arrastre de verdad.</summary>
    public static string Inject() => """
        (() => {
          if (window.__skbArrastre || !window.chrome || !window.chrome.webview) return;
          window.__skbArrastre = true;
          const enviar = m => window.chrome.webview.postMessage(m);
          document.addEventListener('dragstart', e => {
            const el = e.target && e.target.closest && e.target.closest('[data-skb-conector],[data-skb-id],[data-skb-url],#skb-arrastre');
            if (!el) return;
            e.preventDefault();
            const d = el.dataset;
            if (d.skbConector !== undefined) enviar({ tipo: 'arrastre-conector', programa: d.skbConector });
            else if (Number(d.skbId) > 0) enviar({ tipo: 'arrastre', id: Number(d.skbId) });
            else enviar({ tipo: 'arrastre', url: d.skbUrl || el.href || '', nombre: d.skbNombre || (el.textContent || '').trim() });
          }, true);
        })();
        """;

    public static void Iniciar(Control origen, long id) =>
        Arrastra(origen, id, () => PrepararPorId(id));

    public static void Iniciar(Control origen, string url, string nombre) =>
        Arrastra(origen, 0, () => Preparar(url, nombre));

    private static void Arrastra(Control origen, long id, Func<(Resuelto R, Descarga D, string Ruta)> preparar)
    {
        try
        {
            var desde = DateTime.Now;
            var (r, d, ruta) = preparar();
            Soltar(origen, ruta);
            Acciones.SeguirArrastre(id > 0 ? id : r.IdAsset, r, d, desde);
        }
        catch (Exception ex) { Fallo(id, ex); }
    }

    /// <summary>El conector del programa, arrastrado a él: para 3ds Max el script de arranque con sus rutas; para
    /// los demás el fichero del conector que viene con la app (el .rhp de Rhino se instala al soltarlo).</summary>
    public static void IniciarConector(Control origen, string programa)
    {
        try
        {
            string ruta;
            if (programa is "" or "3dsmax")
            {
                var fuente = Path.Combine(AppContext.BaseDirectory, "max", "velberex_beta_startup.ms");
                if (!File.Exists(fuente)) throw new ErrorLocal(500, "SIN_SCRIPT", "Falta max\\velberex_beta_startup.ms junto a la app");
                ruta = Escribe(Config.Ruta("drops", "velberex_beta_startup.ms"), File.ReadAllText(fuente)
                    .Replace("{{ENGINE}}", Motor.RutaCargador).Replace("{{LOG}}", Config.Ruta("log", "engine.log")), new UTF8Encoding(true));
            }
            else
                ruta = Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "conectores", programa), "velberex_connector.*", SearchOption.AllDirectories)
                    .OrderBy(f => f.EndsWith(".rhp", StringComparison.OrdinalIgnoreCase) ? 0 : 1).FirstOrDefault()
                    ?? throw new ErrorLocal(500, "SIN_CONECTOR", "No connector for " + programa + " next to the app");
            Soltar(origen, ruta);
        }
        catch (Exception ex) { Fallo(0, ex); }
    }

    private static void Soltar(Control origen, string ruta)
    {
        // Un programa elevado no acepta lo que se suelta desde una app sin elevar: se avisa, y se intenta igual.
        if (Conexiones.Destino is { } c && Permisos.BloqueaArrastre(c.Pid))
            Registro.Estado(c.Nombre + " runs as administrator: Windows blocks the drop. Use Send instead", true);
        Registro.Log("Arrastre: " + ruta);
        origen.DoDragDrop(Datos(ruta), DragDropEffects.Copy);
    }

    internal static DataObject Datos(string ruta) => new(DataFormats.FileDrop, new[] { ruta });

    private static void Fallo(long id, Exception ex)
    {
        Registro.Log("Arrastre: " + ex.Message);
        Registro.Estado("Could not drag the model: " + ex.Message, true);
        if (id > 0)
            Sucesos.Emitir(new { evento = "envio", id, estado = "error", msg = ex.Message, codigo = (ex as ErrorLocal)?.Codigo });
    }

    /// <summary>«--probar-diagnostico ventana»: todo lo del arrastre que no necesita un programa donde soltar.
    /// Sale 0 si todo va bien.</summary>
    public static int Autoprueba()
    {
        var fallos = 0;
        void E(bool c, string t) { Console.WriteLine((c ? "OK    " : "FALLO ") + t); if (!c) fallos++; }
        var js = Inject();
        E(js.Contains("tipo: 'arrastre-conector', programa") && js.Contains("tipo: 'arrastre', id") && js.Contains("tipo: 'arrastre', url"),
            "el script de la página manda los tres mensajes");

        var carpeta = Config.Ruta("drops", "autoprueba");
        var r = new Resuelto("AUTOPRUEBA", "", "Autoprueba", "", "autoprueba.max", "corona");
        var d = new Descarga();
        d.FijaPrincipal("gltf/autoprueba.gltf");
        string orden = "";
        try
        {
            orden = Deja(r, "Autoprueba", d, "gltf", "rhino", 0, carpeta);
            var lineas = File.ReadAllLines(orden);
            E(lineas[0] == "VELBEREX 1 ENQUEUE" && lineas.Last() == "END"
              && lineas.Contains("file=" + Descargas.RutaPrincipal(Resolver.DirModelo(r.Codigo, r.Titulo), d.Principal)),
                "la orden .3dskyhub para Rhino lleva los campos del ENQUEUE");
        }
        catch (Exception ex) { E(false, "orden .3dskyhub: " + ex.Message); }
        try
        {
            var ms = File.ReadAllText(Deja(r, "Autoprueba", d, "max", null, 0, carpeta));
            E(!ms.Contains("{{") && ms.Contains(Resolver.RutaMax(r)), "el .ms para 3ds Max lleva la ruta del .max");
        }
        catch (ErrorLocal ex) when (ex.Codigo == "SIN_SCRIPT") { Console.WriteLine("--    sin drop_template.ms: no se prueba el .ms"); }
        catch (Exception ex) { E(false, ".ms para 3ds Max: " + ex.Message); }

        // La ventana de la que sale el arrastre y lo que este lleva; soltarlo necesita un programa que lo reciba.
        try
        {
            using var ventana = new Form { ShowInTaskbar = false, Width = 320, Height = 200, Text = "Autoprueba del arrastre" };
            ventana.Show();
            Application.DoEvents();
            E(ventana.Visible && Datos(orden).GetData(DataFormats.FileDrop) is string[] { Length: 1 } f && f[0] == orden,
                "la ventana se abre y el arrastre lleva el fichero");
            ventana.Close();
        }
        catch (Exception ex) { E(false, "ventana: " + ex.Message); }

        Console.WriteLine($"RESUMEN fallos={fallos}");
        return fallos == 0 ? 0 : 1;
    }
}
