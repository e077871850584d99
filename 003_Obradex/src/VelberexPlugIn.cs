using System;
using Rhino;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace Obradex
{
    /// <summary>
    /// Pluggin de Rhino para 3dskyhub. Al cargar Rhino arranca el conector, que
    /// se atiende en cada Tick de un temporizador, y recibe las ordenes
    /// soltadas o importadas para meterlas en su cola.
    /// </summary>
    public sealed class VelberexPlugIn : FileImportPlugIn
    {
        public static VelberexPlugIn Instance { get; private set; }

        /// <summary>
        /// Set only when Arranca succeeds and cleared by Para, so a null here means the connector
        /// never started or has already stopped.
        /// </summary>
        internal Connector Conector;
        private System.Windows.Forms.Timer temporizador;
        private bool parado;

        public VelberexPlugIn() { Instance = this; }

        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        // Tipo de fichero propio (.3dskyhub), para que el plugin reciba las ordenes soltadas.
        protected override FileTypeList AddFileTypes(FileReadOptions options)
        {
            var tipos = new FileTypeList();
            tipos.AddFileType("3dskyhub order (*.3dskyhub)", "3dskyhub");
            return tipos;
        }

        // Llega la ruta de la orden (Archivo > Importar o arrastrada a la ventana
        // de Rhino) y se mete en la cola del conector.
        protected override bool ReadFile(string filename, int index, RhinoDoc doc, FileReadOptions options)
        {
            try
            {
                // Read once into a local so a Para running between the check and the call cannot
                // leave a null reference.
                var c = Conector;
                if (c == null)
                {
                    Registro.Log("orden soltada rechazada: conector parado");
                    // Returning false makes Rhino treat the import as failed instead of opening an
                    // empty document.
                    return false;
                }
                var error = c.EncolaOrden(filename);
                if (error != null)
                {
                    Registro.Log("orden soltada rechazada: " + error);
                    RhinoApp.WriteLine("3dskyhub: the dropped order was rejected (" + error + ")");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Registro.Log("error con la orden soltada: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Always reports Success even when the connector fails to start, so the plug-in stays
        /// loaded and ReadFile rejects orders.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                var arranque = new Connector();
                if (arranque.Arranca())
                {
                    Conector = arranque;
                    temporizador = new System.Windows.Forms.Timer { Interval = 200 };
                    // The Windows Forms timer raises Tick on the UI thread, so Connector.Tick
                    // never overlaps ReadFile or Para.
                    temporizador.Tick += (s, e) =>
                    {
                        // An exception is logged and swallowed so one failing Tick does not stop
                        // the later ones.
                        try { if (Conector != null) Conector.Tick(); }
                        catch (Exception ex) { Registro.Log("tick: " + ex); }
                    };
                    temporizador.Start();
                    // Closing, ProcessExit and OnShutdown can each call Para, so Para must
                    // tolerate repeat calls.
                    RhinoApp.Closing += (s, e) => Para(); // cierre normal de Rhino
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => Para();
                }
            }
            catch (Exception ex) { Registro.Log("error al arrancar: " + ex); }

            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            Para();
            base.OnShutdown();
        }

        private void Para()
        {
            // The flag makes the second and third calls do nothing, so the connector is stopped
            // only once.
            if (parado) return;   // solo se para una vez
            parado = true;
            try
            {
                if (temporizador != null)
                {
                    temporizador.Stop();
                    temporizador.Dispose();
                }
            }
            catch { }
            // Separate try blocks let the connector stop even if disposing the timer throws.
            try
            {
                if (Conector != null) Conector.Para();
            }
            catch { }
            Conector = null;
        }
    }
}
