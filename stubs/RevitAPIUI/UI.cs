// Sustituto en memoria de RevitAPIUI (Autodesk.Revit.UI, .UI.Events, .UI.Selection) para el
// cargador (002_Obradex) y el conector (003_Obradex). Lo que hace Revit con ellos (lanzar
// Idling, ejecutar los eventos externos pedidos) lo hace el programa anfitrión (stubs/Anfitrion)
// con LanzaIdling y EjecutaPedidos.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class UIControlledApplication
    {
        public UIControlledApplication(ControlledApplication app, IntPtr ventana)
        {
            ControlledApplication = app;
            MainWindowHandle = ventana;
        }

        public ControlledApplication ControlledApplication { get; }
        public IntPtr MainWindowHandle { get; }
        public event EventHandler<IdlingEventArgs> Idling;

        /// <summary>Lo que hace Revit al quedarse ocioso; devuelve si se pidió otra pasada sin espera.</summary>
        public bool LanzaIdling(UIApplication app)
        {
            var e = new IdlingEventArgs();
            Idling?.Invoke(app, e);
            return e.SinEspera;
        }
    }

    public class UIApplication
    {
        public UIApplication(Application app, IntPtr ventana)
        {
            Application = app;
            MainWindowHandle = ventana;
        }

        public Application Application { get; }
        public IntPtr MainWindowHandle { get; }
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document doc) { Document = doc; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
        public List<UIView> Vistas { get; } = new List<UIView>();
        public IList<UIView> GetOpenUIViews() => Vistas;
    }

    public class UIView
    {
        private readonly Rectangle rect;
        private readonly IList<XYZ> esquinas;

        public UIView(ElementId vista, Rectangle rect, IList<XYZ> esquinas)
        {
            ViewId = vista;
            this.rect = rect;
            this.esquinas = esquinas;
        }

        public ElementId ViewId { get; }
        public Rectangle GetWindowRectangle() => rect;
        public IList<XYZ> GetZoomCorners() => esquinas;
    }

    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> Todos = new List<ExternalEvent>();
        private readonly IExternalEventHandler manejador;
        private bool pedido;

        private ExternalEvent(IExternalEventHandler h) { manejador = h; }

        public static ExternalEvent Create(IExternalEventHandler h)
        {
            var e = new ExternalEvent(h);
            lock (Todos) Todos.Add(e);
            return e;
        }

        // Puede llamarse desde cualquier hilo; Revit ejecuta el manejador después en su hilo.
        public void Raise() { lock (Todos) pedido = true; }

        /// <summary>Lo que hace Revit en su hilo: ejecuta los eventos pedidos desde la última vez.</summary>
        public static void EjecutaPedidos(UIApplication app)
        {
            List<ExternalEvent> pedidos;
            lock (Todos)
            {
                pedidos = Todos.Where(e => e.pedido).ToList();
                foreach (var e in pedidos) e.pedido = false;
            }
            foreach (var e in pedidos) e.manejador.Execute(app);
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        internal bool SinEspera;
        public void SetRaiseWithoutDelay() { SinEspera = true; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> ids = new List<ElementId>();
        public void SetElementIds(ICollection<ElementId> nuevos) { ids = nuevos.ToList(); }
        public ICollection<ElementId> GetElementIds() => ids;
    }
}
