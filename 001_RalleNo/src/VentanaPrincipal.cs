using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalleNo;

/// <summary>
/// La única ventana de la aplicación. Dentro, el panel de la web (WebView2 apunta al
/// servidor local); debajo, la barra de estado con lo que dice el 3D Max y la última acción.
/// El Registro publica en ella entre hilos con nada más BeginInvoke, sin tipo de panel.
/// </summary>
public sealed class VentanaPrincipal : Form
{
    private readonly WebView2 _web;
    private readonly ToolStripStatusLabel _max;
    private readonly ToolStripStatusLabel _accion;

    /// <summary>La ventana viva del programa, para que la abra la bandeja o la reutilización.</summary>
    private static VentanaPrincipal? _actual;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    public VentanaPrincipal()
    {
        _web = new WebView2 { Dock = DockStyle.Fill };
        _max = new ToolStripStatusLabel("Programa 3D no conectado") { BorderSides = ToolStripStatusLabelBorderSides.Right };
        _accion = new ToolStripStatusLabel("Listo") { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };

        Text = "callalio";

        // La misma ventana que en el instalador, para que aquí también lleve la imagen.
        try
        {
            string ico = Path.Combine(AppContext.BaseDirectory, "icono.ico");
            if (File.Exists(ico)) Icon = new System.Drawing.Icon(ico);
        }
        catch (Exception ex) { Registro.Log("Icono de la ventana: " + ex.Message); }
        ClientSize = new System.Drawing.Size(1500, 950);
        StartPosition = FormStartPosition.CenterScreen;
        RestauraPosicion();

        _actual = this;
        FormClosing += (_, _) => GuardaPosicionAhora();
        Activated += (_, _) => Cuenta.RefrescarSiVieja();

        // Menú: lo justo para recargar y dejar los mensajes a mano.
        var menu = new MenuStrip();
        var beta = new ToolStripMenuItem("Beta");
        beta.DropDownItems.Add("Abrir carpeta de modelos", null, (_, _) => AbrirCarpeta(Config.DirModelos));
        beta.DropDownItems.Add("Abrir carpeta de registros", null, (_, _) => AbrirCarpeta(Config.Ruta("log")));
        beta.DropDownItems.Add("Recargar", null, (_, _) => _web.CoreWebView2?.Reload());
        menu.Items.Add(beta);

        var pie = new StatusStrip();
        pie.Items.Add(_max);
        pie.Items.Add(_accion);

        Controls.Add(_web);
        Controls.Add(pie);
        Controls.Add(menu);
        MainMenuStrip = menu;

        // Cliente: sin menú ni barra de estado; la página ocupa toda la ventana (el menú
        // aquí solo estorbaba y repetía lo que ya hace callalio.com).
        if (Modo.Cliente)
        {
            menu.Visible = false;
            pie.Visible = false;
        }

        _max.Text = ClienteMax.TextoEstado;
        ClienteMax.EstadoCambiado += t => EnUi(() => _max.Text = t);
        Registro.Accion += t => EnUi(() => _accion.Text = t);

        // La web arranca tras mostrarse la ventana: WebView2 necesita un hilo de interfaz con bombeo de mensajes.
        Load += (_, _) => IniciarWeb();
    }

    /// <summary>Saca la ventana al frente desde otro hilo del proceso (la bandeja); no crea otra ventana.</summary>
    public static void Mostrar()
    {
        var v = _actual;
        if (v == null) return;
        v.EnUi(() =>
        {
            // Minimizada no obedece a un simple Show: hay que restaurarla.
            if (v.WindowState == FormWindowState.Minimized) v.WindowState = FormWindowState.Normal;
            v.Show();
            v.TopMost = true;   // el giro habitual para traerla delante de verdad sin clavarla siempre arriba
            v.TopMost = false;
            v.Activate();
            // Forzado por Windows: Activate() a veces solo hace parpadear la barra de tareas
            // sin traer la ventana delante.
            try { SetForegroundWindow(v.Handle); } catch { }
        });
    }

    /// <summary>Lleva al hilo de la interfaz lo que venga del proceso en 2º plano. Si la
    /// interfaz ya está liberada (salida en marcha) lo descarta; un mensaje perdido al cerrar no merece un susto.</summary>
    private void EnUi(Action a)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(a); } catch { }
    }

    private async void IniciarWeb()
    {
        try
        {
            // Carpeta de datos nuestra, aparte de los perfiles de otros programas.
            string args = "--disable-features=LocalNetworkAccessChecks,BlockInsecurePrivateNetworkRequests";
            // El depurador solo cuando se pide: variable de entorno, o puerto en config.json.
            int depura = int.TryParse(Environment.GetEnvironmentVariable("VELBEREX_BETA_DEPURACION"), out int p)
                ? p : Config.Actual.DepuracionPuerto;
            if (depura > 0)
                args += $" --remote-debugging-port={depura} --remote-debugging-address=127.0.0.1";
            var opciones = new CoreWebView2EnvironmentOptions(args);
            var env = await CoreWebView2Environment.CreateAsync(null, Config.Ruta("webview"), opciones);
            await _web.EnsureCoreWebView2Async(env);
            // Soltar ficheros sobre el contenedor hace que arranque solo el 3D Max.
            try { _web.AllowExternalDrop = true; } catch { }
            // WebView2 atrapa las pulsaciones: Escape no burbujea hasta la ventana.
            _web.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Escape) return;
                try { _web.ExecuteScriptAsync("window.dispatchEvent(new Event('skb-escape'))"); } catch { }
            };

            // En los packs empotrados de la plataforma se oculta el aviso "sin medición",
            // que aquí no contesta nadie.
            await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "(function(){try{if(window.parent===window||location.hostname!=='callalio.com'||!new RegExp('/packs/[^/]+/embed/?$').test(location.pathname))return;var pon=function(){if(document.getElementById('skb-sin-aviso'))return;var s=document.createElement('style');s.id='skb-sin-aviso';s.textContent='[role=dialog]:has(#medicion-no){display:none!important}';(document.head||document.documentElement).appendChild(s);};if(document.documentElement)pon();document.addEventListener('DOMContentLoaded',pon);}catch(e){}})();");

            // Las ventanas nuevas nunca se abren en el contenedor: las permitidas van al
            // navegador del sistema, el resto se bloquea y queda anotado.
            _web.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (Abrir.UrlPermitida(e.Uri)) Abrir.Url(e.Uri);
                else Registro.Log("Ventana nueva bloqueada: " + Recorta(e.Uri));
            };

            // Los modelos nunca se abren en el contenedor: se bloquea la navegación a file:.
            _web.CoreWebView2.NavigationStarting += (_, e) =>
            {
                if (e.Uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    Registro.Log("Navegación a fichero bloqueada: " + Recorta(e.Uri));
                }
            };

            // Permisos pedidos por la web: la plataforma y el servidor local se conceden; nada más.
            _web.CoreWebView2.PermissionRequested += (_, e) =>
            {
                bool permitir =
                    Config.Actual.OrigenesPermitidos.Any(o => e.Uri.StartsWith(o, StringComparison.OrdinalIgnoreCase))
                    || e.Uri.StartsWith($"http://127.0.0.1:{Config.Actual.Puerto}/", StringComparison.OrdinalIgnoreCase);
                Registro.Log($"Permiso pedido por la web: {e.PermissionKind} ({(permitir ? "concedido" : "sin tocar")})");
                if (permitir) e.State = CoreWebView2PermissionState.Allow;
            };

            // El contenedor solo inyecta su parte del arrastre en la interfaz antigua; con el servidor local la página ya la trae dentro.
            bool local = ServidorLocal.UiDisponible;
            if (Config.Actual.Arrastre)
            {
                if (!local) await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(Arrastre.Inject());
                _web.CoreWebView2.WebMessageReceived += AlRecibirMensaje;
            }

            // Con el servidor local se añade el script de pase de la página.
            if (local)
                await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(Origen.ScriptPase(Config.Actual.Puerto));

            // Con el servidor local abre su puerto; si no, Config.Url.
            string ir = local ? $"http://127.0.0.1:{Config.Actual.Puerto}/" : Config.Actual.Url;
            _web.CoreWebView2.Navigate(ir);
            Registro.Log("WebView2 listo, cargando " + ir);
        }
        catch (Exception ex) { Registro.Estado("No se pudo iniciar WebView2: " + ex.Message, true); }
    }

    // =========================================================================
    //   POSICIÓN EN PANTALLA
    // =========================================================================

    private static string RutaVentana => Config.Ruta("ventana.json");

    /// <summary>Vuelve a poner la ventana donde la dejó el usuario: su posición exacta y si
    /// estaba maximizada. Lo guardado pudo salir de una pantalla desenchufada: solo vale si
    /// sigue asomando por alguna pantalla de hoy.</summary>
    private void RestauraPosicion()
    {
        try
        {
            if (!File.Exists(RutaVentana)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(RutaVentana));
            var r = doc.RootElement;
            var zona = new System.Drawing.Rectangle(r.GetProperty("x").GetInt32(), r.GetProperty("y").GetInt32(),
                                                    r.GetProperty("w").GetInt32(), r.GetProperty("h").GetInt32());
            if (zona.Width < 700 || zona.Height < 450) return;
            if (!Screen.AllScreens.Any(p =>
            {
                var v = System.Drawing.Rectangle.Intersect(p.WorkingArea, zona);
                return v.Width >= 200 && v.Height >= 150;
            })) return;
            StartPosition = FormStartPosition.Manual;
            Bounds = zona;
            if (r.TryGetProperty("max", out var m) && m.ValueKind == JsonValueKind.True)
                WindowState = FormWindowState.Maximized;
        }
        catch (Exception ex) { Registro.Log("Posición de la ventana: " + ex.Message); }
    }

    /// <summary>Guarda la posición y el tamaño normales de la ventana y si está maximizada.</summary>
    private void GuardaPosicionAhora()
    {
        try
        {
            var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            if (r.Width < 700 || r.Height < 450) return;
            string json = JsonSerializer.Serialize(new { x = r.X, y = r.Y, w = r.Width, h = r.Height,
                                                         max = WindowState == FormWindowState.Maximized });
            File.WriteAllText(RutaVentana, json);
        }
        catch { }
    }

    /// <summary>Llamada pública: guarda la posición de la ventana viva desde cualquier hilo.</summary>
    public static void GuardaPosicion()
    {
        var v = _actual;
        if (v == null || v.IsDisposed) return;
        try
        {
            if (v.InvokeRequired) v.Invoke(v.GuardaPosicionAhora);
            else v.GuardaPosicionAhora();
        }
        catch { }
    }

    private static string Recorta(string? s) => string.IsNullOrEmpty(s) ? "" : (s.Length > 120 ? s[..120] + "…" : s);

    // =========================================================================
    //   BOTÓN DE ARRASTRE
    // =========================================================================

    /// <summary>Recibe de la página los mensajes de arrastre y los pasa al 3D Max.</summary>
    private void AlRecibirMensaje(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Solo atiende a la plataforma y al servidor local; cualquier otra página se ignora.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var de) || !ServidorLocal.OrigenPermitido(de.GetLeftPart(UriPartial.Authority)))
                return;
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            // El conector: la página avisa de que el modelo se suelta sobre el conector.
            // Va por tipo porque ya no es un botón de la página como el viejo #skb-arrastre.
            if (doc.RootElement.TryGetProperty("tipo", out var tip) &&
                tip.ValueKind == JsonValueKind.String &&
                tip.GetString() == "arrastre-conector")
            {
                string programa = doc.RootElement.TryGetProperty("programa", out var pr) && pr.ValueKind == JsonValueKind.String
                    ? pr.GetString() ?? "" : "";
                Arrastre.IniciarConector(this, programa);
                return;
            }
            // Arrastre clásico.
            if (!doc.RootElement.TryGetProperty("tipo", out var tipo) || tipo.GetString() != "arrastre")
                return;

            // Con id de modelo basta el id.
            if (doc.RootElement.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number &&
                idEl.TryGetInt64(out long modelId) && modelId > 0)
            {
                Arrastre.Iniciar(this, modelId);
                return;
            }

            // Interfaz antigua: la URL pública del fichero y su nombre, que es todo lo que el 3D Max acepta.
            string url = doc.RootElement.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() ?? "" : "";
            string nombre = doc.RootElement.TryGetProperty("nombre", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
            if (url.Length == 0) return;
            Arrastre.Iniciar(this, url, nombre);
        }
        catch (Exception ex) { Registro.Log("Mensaje de la web no válido: " + ex.Message); }
    }

    private static void AbrirCarpeta(string carpeta) => Abrir.Carpeta(carpeta);
}
