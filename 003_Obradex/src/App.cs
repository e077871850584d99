using System;
using System.Threading;
using Autodesk.Revit.UI;

namespace Obradex
{
    public sealed class App : IExternalApplication
    {
        private static Connector con;
        private static ExternalEvent evento;
        private static System.Windows.Forms.Timer temporizador;
        private static bool parado;
        /// <summary>
        /// Set to 1 on each raise; nothing shown reads it back.
        /// </summary>
        private static int pidiendo;

        // Una pasada de trabajo, dentro del contexto de la API de Revit
        // (evento externo o idling).
        private static void Trabaja(UIApplication app)
        {
            try
            {
                Programa.Actualiza(app, false);
                if (con != null) con.EjecutaPendiente(app);
            }
            catch (Exception e) { Registro.Log("trabaja: " + e); }
        }

        private static void Pide()
        {
            // Raise may be called from the connector's own thread; Revit then runs
            // Manejador.Execute in API context.
            try { Interlocked.Exchange(ref pidiendo, 1); if (evento != null) evento.Raise(); }
            catch (Exception e) { Registro.Log("raise: " + e.Message); }
        }

        // Al quedarse Revit ocioso: si hay trabajo, se hace y se pide el
        // siguiente idling sin espera (SetRaiseWithoutDelay); si no, solo se
        // actualiza el estado del programa.
        private static void AlIdle(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            try
            {
                UIApplication app = sender as UIApplication;
                if (app == null || con == null) return;
                if (con.HayTrabajo)
                {
                    Trabaja(app);
                    // Asks for another idling pass at once so a queue drains without waiting for
                    // user input.
                    e.SetRaiseWithoutDelay();
                }
                else
                {
                    Programa.Actualiza(app, false);
                }
            }
            catch (Exception ex) { Registro.Log("idling: " + ex.Message); }
        }

        public Result OnStartup(UIControlledApplication a)
        {
            try
            {
                // La versión y la compilación de Revit, y su ventana principal.
                try { Programa.Version = a.ControlledApplication.VersionNumber ?? ""; } catch { }
                try { Programa.Compilacion = a.ControlledApplication.VersionBuild ?? ""; } catch { }
                try { Programa.Ventana = a.MainWindowHandle; } catch { }

                Connector inst = new Connector();
                // If the connector cannot start, startup still reports success so Revit loads
                // without the add-in's events.
                if (!inst.Arranca()) return Result.Succeeded;
                con = inst;

                // El conector pide contexto de Revit disparando el evento externo.
                inst.PideContexto = Pide;

                // El evento externo tiene que crearse durante OnStartup.
                evento = ExternalEvent.Create(new Manejador());
                a.Idling += AlIdle;

                // El pulso del conector va por un temporizador de Windows Forms;
                // el idling queda como refuerzo.
                temporizador = new System.Windows.Forms.Timer();
                // 200 ms pulse on the UI thread; Tick runs outside Revit API context, so it must
                // not touch the model.
                temporizador.Interval = 200;
                temporizador.Tick += (s, ev) =>
                {
                    // parado stops ticks queued after shutdown begins from reaching a connector
                    // being stopped.
                    try { if (con != null && !parado) con.Tick(); }
                    catch (Exception e) { Registro.Log("tick: " + e); }
                };
                temporizador.Start();
            }
            catch (Exception e) { try { Registro.Log("arranque: " + e); } catch { } }
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication a)
        {
            try
            {
                // Set first so a pending tick sees shutdown before the timer and connector are
                // torn down.
                parado = true;
                try { a.Idling -= AlIdle; } catch { }
                if (temporizador != null) { temporizador.Stop(); temporizador.Dispose(); temporizador = null; }
                if (con != null) { con.Para(); con = null; }
            }
            catch (Exception e) { try { Registro.Log("parada: " + e.Message); } catch { } }
            return Result.Succeeded;
        }

        private sealed class Manejador : IExternalEventHandler
        {
            public void Execute(UIApplication app) { App.Trabaja(app); }
            public string GetName() { return "3dskyhub"; }
        }
    }

}
