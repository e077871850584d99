// El conector: escucha al lanzador en 127.0.0.1 (PING, STATE, ENQUEUE), se anuncia con un
// fichero en la carpeta de conexiones de la app y lleva la cola de órdenes. La misma clase
// sirve a Revit (el trabajo va en contexto de la API: PideContexto y EjecutaPendiente) y a
// Rhino (Tick importa el .glb). Lo propio de cada programa va en métodos aparte, para que
// ninguno cargue la API del otro.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Autodesk.Revit.UI;
using Rhino;

namespace Obradex
{
    internal sealed class Connector
    {
        private const int MaxPeticion = 64 * 1024;
        private const int MaxCola = 20;
        /// <summary>Una orden cuya descarga no acaba en este tiempo se da por fallida.</summary>
        private static readonly TimeSpan Caducidad = TimeSpan.FromHours(1);

        private readonly object cerrojo = new object();
        private readonly List<Orden> cola = new List<Orden>();
        // Solo la toca el hilo del programa (Tick, EjecutaPendiente).
        private Orden lista;
        private Dictionary<string, object> actual, ultimo;
        private volatile bool trabajo, parado;
        private readonly bool revit;
        private TcpListener escucha;
        private Thread hilo;
        private int puerto;
        private string registro, inicio;

        /// <summary>Revit la pone: pide una pasada en contexto de la API. Nula en Rhino.</summary>
        public Action PideContexto;

        public Connector()
        {
            // Solo el cargador de Revit deja este dato.
            revit = AppDomain.CurrentDomain.GetData("velberex.dir") != null;
        }

        public bool HayTrabajo { get { return trabajo; } }

        private string NombrePrograma { get { return revit ? Ver.Programa : "rhino"; } }

        // ---- arranque y parada ---------------------------------------------------------------

        public bool Arranca()
        {
            try
            {
                for (int p = Ver.PuertoBase; p <= Ver.PuertoBase + Ver.PuertosExtra && escucha == null; p++)
                {
                    var l = new TcpListener(IPAddress.Loopback, p);
                    try { l.ExclusiveAddressUse = true; } catch { }
                    try { l.Start(); escucha = l; puerto = p; }
                    catch (SocketException) { }
                }
                if (escucha == null)
                {
                    Registro.Log("conector: no hay puerto libre entre " + Ver.PuertoBase + " y " + (Ver.PuertoBase + Ver.PuertosExtra));
                    return false;
                }
                hilo = new Thread(Escucha) { IsBackground = true, Name = "3dskyhub" };
                hilo.Start();
                inicio = DateTime.Now.ToString("o");
                registro = Path.Combine(CarpetaConexiones(), NombrePrograma + "-" + Process.GetCurrentProcess().Id + ".json");
                EscribeRegistro();
                Registro.Log("conector " + Ver.Conector + " (" + NombrePrograma + ") escuchando en el puerto " + puerto);
                return true;
            }
            catch (Exception e)
            {
                Registro.Log("conector: no arranca: " + e);
                Para();
                return false;
            }
        }

        public void Para()
        {
            try
            {
                parado = true;
                if (escucha != null) escucha.Stop();
                if (hilo != null && hilo != Thread.CurrentThread) hilo.Join(3000);
                if (registro != null && File.Exists(registro)) File.Delete(registro);
                lock (cerrojo) { cola.Clear(); actual = null; }
                lista = null;
                trabajo = false;
            }
            catch (Exception e) { Registro.Log("conector: parada: " + e.Message); }
        }

        /// <summary>La carpeta de conexiones de la app: VELBEREX_BETA_DATOS o LOCALAPPDATA/callaLioBeta.</summary>
        private static string CarpetaConexiones()
        {
            string d = Environment.GetEnvironmentVariable("VELBEREX_BETA_DATOS");
            if (string.IsNullOrEmpty(d))
                d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "callaLioBeta");
            return Path.Combine(d, "conexiones");
        }

        private void EscribeRegistro()
        {
            var datos = new Dictionary<string, object>
            {
                { "program", NombrePrograma },
                { "pid", Process.GetCurrentProcess().Id },
                { "port", puerto },
                { "started", inicio },
                { "version", VersionPrograma() },
                { "connector", Ver.Conector },
            };
            Directory.CreateDirectory(Path.GetDirectoryName(registro));
            string tmp = registro + ".tmp";
            File.WriteAllText(tmp, Json.Escribe(datos), new UTF8Encoding(false));
            if (File.Exists(registro)) File.Delete(registro);
            File.Move(tmp, registro);
        }

        // ---- el hilo que escucha -------------------------------------------------------------

        private void Escucha()
        {
            while (!parado)
            {
                TcpClient c;
                try { c = escucha.AcceptTcpClient(); }
                catch { if (parado) return; continue; }
                try { using (c) Atiende(c); }
                catch (Exception e) { Registro.Log("conector: peticion: " + e.Message); }
            }
        }

        private void Atiende(TcpClient c)
        {
            c.ReceiveTimeout = 2000;
            c.SendTimeout = 2000;
            NetworkStream ns = c.GetStream();
            var buf = new byte[MaxPeticion];
            int n = 0;
            // Una petición acaba en la línea END; el lanzador no cierra su lado.
            while (n < buf.Length)
            {
                int r = ns.Read(buf, n, buf.Length - n);
                if (r <= 0) break;
                n += r;
                string hasta = Encoding.UTF8.GetString(buf, 0, n);
                if (hasta.Contains("\nEND\n") || hasta.Contains("\nEND\r\n")) break;
            }
            string orden;
            Dictionary<string, string> campos;
            Protocolo.Parsea(buf, n, out orden, out campos);
            Dictionary<string, object> resp;
            if (orden == "PING") resp = Anuncio();
            else if (orden == "STATE") resp = Estado();
            else if (orden == "ENQUEUE")
            {
                string motivo = Encola(orden, campos);
                resp = motivo == null
                    ? new Dictionary<string, object> { { "ok", true }, { "id", Protocolo.Get(campos, "id") } }
                    : new Dictionary<string, object> { { "ok", false }, { "error", motivo } };
                if (motivo == null) PideContexto?.Invoke();
                else Registro.Log("orden rechazada: " + motivo);
            }
            else resp = new Dictionary<string, object> { { "ok", false }, { "error", "orden desconocida: " + orden } };
            byte[] sal = Encoding.UTF8.GetBytes(Json.Escribe(resp) + "\n");
            ns.Write(sal, 0, sal.Length);
        }

        private Dictionary<string, object> Anuncio()
        {
            bool ocupado;
            lock (cerrojo) ocupado = actual != null || cola.Count > 0;
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "pid", Process.GetCurrentProcess().Id },
                { "program", NombrePrograma },
                { "programVersion", VersionPrograma() },
                { "version", Ver.Conector },
                { "renderer", revit ? "Revit" : "Rhino" },
                { "project", Programa.Proyecto },
                { "elevated", Elevado() },
                { "formats", Protocolo.Formatos },
                { "engines", new string[0] },
                { "busy", ocupado || lista != null },
            };
        }

        private Dictionary<string, object> Estado()
        {
            var r = Anuncio();
            lock (cerrojo)
            {
                r["current"] = actual;
                r["last"] = ultimo;
            }
            return r;
        }

        private static bool Elevado()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        private string VersionPrograma() { return revit ? Programa.Version : VersionRhino(); }

        private static string VersionRhino() { return RhinoApp.ExeVersion.ToString(); }

        // ---- la cola -------------------------------------------------------------------------

        /// <summary>Valida la orden y la mete en la cola; null si entra, si no el motivo.</summary>
        private string Encola(string orden, Dictionary<string, string> campos)
        {
            if (orden != "ENQUEUE") return "la orden no es ENQUEUE";
            if (Protocolo.Get(campos, "id").Trim().Length == 0) return "falta id";
            string motivo = Protocolo.ValidaRutas(campos, Protocolo.Get(campos, "file"));
            if (motivo != null) return motivo;
            lock (cerrojo)
            {
                if (parado) return "conector parado";
                if (cola.Count >= MaxCola) return "cola llena";
                cola.Add(new Orden(campos));
            }
            return null;
        }

        /// <summary>Una orden soltada en Rhino (un .3dskyhub): null si entra, si no el motivo.</summary>
        public string EncolaOrden(string ruta)
        {
            try
            {
                if (!string.Equals(Path.GetExtension(ruta), Protocolo.ExtOrden, StringComparison.OrdinalIgnoreCase))
                    return "la orden debe acabar en " + Protocolo.ExtOrden;
                var fi = new FileInfo(ruta);
                if (!fi.Exists) return "no existe la orden";
                if (fi.Length > MaxPeticion) return "orden demasiado grande";
                byte[] datos = File.ReadAllBytes(ruta);
                string orden;
                Dictionary<string, string> campos;
                Protocolo.Parsea(datos, datos.Length, out orden, out campos);
                return Encola(orden, campos);
            }
            catch (Exception e) { return e.Message; }
        }

        // ---- el pulso (hilo del programa) ------------------------------------------------------

        public void Tick()
        {
            if (parado) return;
            if (registro != null && !File.Exists(registro))
            {
                try { EscribeRegistro(); } catch (Exception e) { Registro.Log("conector: registro: " + e.Message); }
            }
            if (lista == null) Revisa();
            trabajo = lista != null;
            if (!trabajo) return;
            if (revit) PideContexto?.Invoke();
            else EjecutaRhino();
        }

        /// <summary>Mira los marcadores de la primera orden: lista, fallida, caducada o aún descargando.</summary>
        private void Revisa()
        {
            Orden o;
            lock (cerrojo) o = cola.Count > 0 ? cola[0] : null;
            if (o == null) return;
            string listo = o.Get("ready"), error = o.Get("error");
            if (error.Length > 0 && File.Exists(error))
                Termina(o, Ultimo(o, false, 0, new List<string>(), Protocolo.PrimeraLinea(error)));
            else if (listo.Length > 0 ? File.Exists(listo) : File.Exists(o.Get("file")))
            {
                lock (cerrojo) { cola.Remove(o); actual = Actual(o, "import", 0); }
                lista = o;
            }
            else if (DateTime.UtcNow - o.Llegada > Caducidad)
                Termina(o, Ultimo(o, false, 0, new List<string>(), "The download did not finish in time."));
            else
            {
                double pct = Protocolo.LeeProgreso(o.Get("progress"));
                lock (cerrojo) actual = Actual(o, "download", pct < 0 ? 0 : pct);
            }
        }

        private static Dictionary<string, object> Actual(Orden o, string fase, double pct)
        {
            return new Dictionary<string, object> { { "id", o.Id }, { "phase", fase }, { "pct", pct } };
        }

        private static Dictionary<string, object> Ultimo(Orden o, bool ok, int objetos, List<string> faltan, string error)
        {
            return new Dictionary<string, object>
            {
                { "id", o.Id },
                { "when", DateTime.Now.ToString("o") },
                { "ok", ok },
                { "objects", objetos },
                { "missing", faltan },
                { "msTotal", (long)(DateTime.UtcNow - o.Llegada).TotalMilliseconds },
                { "error", error },
            };
        }

        private void Termina(Orden o, Dictionary<string, object> fin)
        {
            lock (cerrojo)
            {
                cola.Remove(o);
                actual = null;
                ultimo = fin;
            }
        }

        /// <summary>Corre la orden lista y deja su resultado en last.</summary>
        private void Corre(Func<Orden, Resultado> importa)
        {
            Orden o = lista;
            lista = null;
            trabajo = false;
            if (o == null) return;
            Dictionary<string, object> fin;
            try
            {
                Resultado r = importa(o);
                fin = Ultimo(o, true, r.Objetos, r.Faltan, "");
            }
            catch (AvisoError e) { fin = Ultimo(o, false, 0, new List<string>(), e.Message); }
            catch (Exception e)
            {
                Registro.Log("importacion fallida: " + e);
                fin = Ultimo(o, false, 0, new List<string>(), "The import failed unexpectedly; see the 3dskyhub log.");
            }
            Termina(o, fin);
        }

        private void Avance(Orden o, double pct)
        {
            lock (cerrojo) actual = Actual(o, "import", Math.Max(0, Math.Min(100, pct)));
        }

        // ---- Revit -----------------------------------------------------------------------------

        /// <summary>En contexto de la API de Revit: corre como mucho una orden lista.</summary>
        public void EjecutaPendiente(UIApplication app)
        {
            if (lista == null) return;
            Corre(o => Importador.Importa(app, o, pct => Avance(o, pct)));
            try { Programa.Actualiza(app, true); } catch { }
        }

        // ---- Rhino -----------------------------------------------------------------------------

        private void EjecutaRhino() { Corre(ImportaRhino); }

        /// <summary>Rhino lee el .glb por sí mismo, en el documento activo.</summary>
        private Resultado ImportaRhino(Orden o)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) throw new AvisoError("Open a document in Rhino to add models.");
            string file = o.Get("file");
            if (!File.Exists(file)) throw new AvisoError("File not found: " + Path.GetFileName(file));
            int antes = doc.Objects.Count;
            Avance(o, 10);
            if (!doc.Import(file)) throw new AvisoError("Rhino could not import " + Path.GetFileName(file) + ".");
            doc.Views.Redraw();
            return new Resultado { Objetos = doc.Objects.Count - antes };
        }
    }
}
