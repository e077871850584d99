// Sustituto de System.Runtime.Loader.AssemblyLoadContext (.NET), que Mono no trae (D2).
// Solo lo que usa el cargador de Revit (002_Obradex/src/Loader.cs): el constructor con nombre
// y LoadFromStream. Mono no tiene contextos de carga: el ensamblado se carga en el dominio
// actual desde sus bytes, y sus dependencias se resuelven como las del resto del proceso.
using System.IO;
using System.Reflection;

namespace System.Runtime.Loader
{
    public class AssemblyLoadContext
    {
        public AssemblyLoadContext(string name, bool isCollectible) { }

        public Assembly LoadFromStream(Stream assembly)
        {
            var ms = new MemoryStream();
            assembly.CopyTo(ms);
            return Assembly.Load(ms.ToArray());
        }
    }
}
