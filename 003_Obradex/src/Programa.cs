// Estado del documento abierto que el plugin pasa al lanzador.

using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Obradex
{
    /// <summary>
    /// Keeps a static snapshot of Revit for the launcher: project title, active view type, how many
    /// shapes this plugin placed, the main window handle and the active view's window rectangle.
    /// Actualiza refreshes these fields at most once every 1.5 seconds unless forced, and any
    /// failure during a refresh is swallowed.
    /// </summary>
    internal static class Programa
    {
        /// <summary>
        /// Importador stamps this value into each placed DirectShape's ApplicationId, and Actualiza
        /// counts shapes by it.
        /// </summary>
        public const string IdApp = "3dskyhub";
        public static string Version = "", Compilacion = "";
        public static string Proyecto = "", Vista = "";
        public static int Objetos = 0;
        public static IntPtr Ventana = IntPtr.Zero;
        public static System.Drawing.Rectangle RectVista = System.Drawing.Rectangle.Empty;

        /// <summary>
        /// MinValue guarantees that the first call is never throttled.
        /// </summary>
        static DateTime ultima = DateTime.MinValue;

        /// <summary>
        /// Título, documento y área del viewport de Revit para el lanzador.
        /// Como mucho una vez cada 1,5 s; <paramref name="fuerza"/> se salta
        /// ese estrangulado cuando conviene refrescar ya.
        /// </summary>
        public static void Actualiza(UIApplication app, bool fuerza = false)
        {
            if (!fuerza && (DateTime.UtcNow - ultima).TotalSeconds < 1.5) return;
            // The timestamp is set before the work, so a refresh that throws still counts against
            // the throttle.
            ultima = DateTime.UtcNow;
            try
            {
                // The window handle is read once and then kept.
                if (Ventana == IntPtr.Zero) Ventana = app.MainWindowHandle;
                UIDocument u = app.ActiveUIDocument;
                Document doc = u == null ? null : u.Document;
                if (doc == null)
                {
                    // With no document, the snapshot is cleared.
                    Proyecto = ""; Vista = ""; Objetos = 0;
                    RectVista = System.Drawing.Rectangle.Empty;
                    return;
                }
                Proyecto = Registro.Limpia(doc.Title ?? "");
                View vw = doc.ActiveView;
                Vista = vw == null ? "" : vw.ViewType.ToString();
                int n = 0;
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)))
                {
                    DirectShape d = e as DirectShape;
                    if (d != null && d.ApplicationId == IdApp) n++;
                }
                Objetos = n;
                // Reset first, so if the active view is not among the open UI views the rectangle
                // stays empty.
                RectVista = System.Drawing.Rectangle.Empty;
                if (vw != null)
                    foreach (UIView uv in u.GetOpenUIViews())
                    {
                        if (uv.ViewId != vw.Id) continue;
                        Autodesk.Revit.DB.Rectangle re = uv.GetWindowRectangle();
                        RectVista = System.Drawing.Rectangle.FromLTRB(re.Left, re.Top, re.Right, re.Bottom);
                        break;
                    }
            }
            catch
            {
            }
        }
    }
}
