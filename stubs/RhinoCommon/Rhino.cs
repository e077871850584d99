// Sustituto en memoria de RhinoCommon (Rhino, Rhino.FileIO, Rhino.PlugIns) para el plug-in de
// Rhino del conector (003_Obradex/src/VelberexPlugIn.cs, Connector.cs). Solo lo que llaman ellos
// y el programa anfitrión (stubs/Anfitrion): un documento que guarda lo importado, la línea de
// órdenes (a la consola) y las clases base del plug-in.
using System;
using System.Collections.Generic;
using Rhino.FileIO;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>Versión mayor del programa que hace de Rhino (la pone el anfitrión).</summary>
        public static int ExeVersion { get; set; } = 9;

        public static event EventHandler Closing;

        public static void WriteLine(string texto) { Console.WriteLine(texto); }

        /// <summary>Lo que hace Rhino al cerrarse.</summary>
        public static void LanzaClosing() { Closing?.Invoke(null, EventArgs.Empty); }
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }

        /// <summary>Lo importado: un objeto por fichero, con su ruta.</summary>
        public List<string> Objects { get; } = new List<string>();
        public ViewTable Views { get; } = new ViewTable();

        public bool Import(string ruta)
        {
            if (!System.IO.File.Exists(ruta)) return false;
            Objects.Add(ruta);
            return true;
        }
    }

    public class ViewTable
    {
        public void Redraw() { }
    }
}

namespace Rhino.FileIO
{
    public class FileReadOptions { }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2 }

    public enum LoadReturnCode { ErrorShowDialog = 0, Success = 1, ErrorNoDialog = 2 }

    public sealed class FileTypeList
    {
        public List<string> Extensiones { get; } = new List<string>();
        public int AddFileType(string description, string extension)
        {
            Extensiones.Add(extension);
            return Extensiones.Count - 1;
        }
    }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        /// <summary>Lo que hace Rhino al cargar y al descargar el plug-in.</summary>
        public LoadReturnCode Carga() { string m = ""; return OnLoad(ref m); }
        public void Descarga() { OnShutdown(); }
    }

    public abstract class FileImportPlugIn : PlugIn
    {
        protected abstract FileTypeList AddFileTypes(FileReadOptions options);
        protected abstract bool ReadFile(string filename, int index, RhinoDoc doc, FileReadOptions options);

        /// <summary>Lo que hace Rhino al soltar o importar un fichero de uno de sus tipos.</summary>
        public bool Lee(string fichero, RhinoDoc doc) =>
            AddFileTypes(new FileReadOptions()).Extensiones.Contains(System.IO.Path.GetExtension(fichero).TrimStart('.'))
            && ReadFile(fichero, 0, doc, new FileReadOptions());
    }
}
