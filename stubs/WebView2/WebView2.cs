// Sustituto de WebView2 (Microsoft.Web.WebView2.WinForms / .Core): el motor del navegador no corre
// bajo Mono. Es un control WinForms sin motor: no pinta páginas ni ejecuta scripts; muestra la
// dirección a la que se le manda. Solo los miembros que usa VentanaPrincipal.cs y Diagnostico.cs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public bool AllowExternalDrop { get; set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? env = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.Navegado += () => { if (IsHandleCreated) BeginInvoke(new Action(Invalidate)); else Invalidate(); };
            }
            return Task.CompletedTask;
        }

        // Sin motor no hay script que ejecutar: el resultado de JavaScript vacío es "null".
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string texto = "Vista web sustituta (sin navegador)\n" + (CoreWebView2?.Source ?? "")
                + (CoreWebView2?.Cargas > 1 ? $"\ncargada {CoreWebView2.Cargas} veces" : "");
            TextRenderer.DrawText(e.Graphics, texto, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly List<string> _scripts = new();

        internal event Action? Navegado;

        /// <summary>Última dirección a la que se navegó.</summary>
        public string Source { get; private set; } = "about:blank";

        /// <summary>Navegaciones hechas (Recargar cuenta otra): la ventana lo muestra.</summary>
        internal int Cargas { get; private set; }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            _scripts.Add(script);
            return Task.FromResult("script" + _scripts.Count);
        }

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            Source = uri;
            Cargas++;
            Navegado?.Invoke();
        }

        public void Reload() => Navigate(Source);
    }

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
            => Task.FromResult(new CoreWebView2Environment());

        public static string GetAvailableBrowserVersionString() => "sustituto";
    }

    public sealed class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
            => AdditionalBrowserArguments = additionalBrowserArguments;

        public string? AdditionalBrowserArguments { get; }
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind)
        {
            Uri = uri;
            PermissionKind = kind;
        }
        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json, string source) { WebMessageAsJson = json; Source = source; }
        public string WebMessageAsJson { get; }
        /// <summary>La dirección del documento que mandó el mensaje.</summary>
        public string Source { get; }
    }
}
