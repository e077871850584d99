using System;
using System.Collections.Generic;

namespace Obradex
{
    /// <summary>Una orden ENQUEUE (o soltada en Rhino) ya validada, con sus campos.</summary>
    internal sealed class Orden
    {
        private readonly Dictionary<string, string> campos;

        public Orden(Dictionary<string, string> campos)
        {
            this.campos = campos;
            Llegada = DateTime.UtcNow;
        }

        /// <summary>El código del catálogo.</summary>
        public string Id { get { return Get("id"); } }

        /// <summary>Cuándo entró en la cola: para el tiempo total y para caducarla.</summary>
        public DateTime Llegada { get; private set; }

        /// <summary>El valor del campo, "" si no viene.</summary>
        public string Get(string clave) { return Protocolo.Get(campos, clave); }
    }
}
