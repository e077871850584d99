using System;

namespace Obradex
{
    /// <summary>
    /// Un problema esperado, con un texto en inglés para el usuario: se muestra tal cual
    /// (last.error, la ventana de aviso, la línea de órdenes de Rhino).
    /// </summary>
    internal sealed class AvisoError : Exception
    {
        public AvisoError(string mensaje) : base(mensaje) { }
    }
}
