using System.Collections.Generic;

namespace Obradex
{
    /// <summary>El balance de una importación: last.objects y last.missing en STATE.</summary>
    internal sealed class Resultado
    {
        public int Objetos;
        public int Materiales;
        public int Encontradas;
        public List<string> Faltan = new List<string>();
    }
}
