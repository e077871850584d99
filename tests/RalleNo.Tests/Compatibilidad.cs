namespace System.Runtime.CompilerServices
{
    // net48 no trae el atributo; el compilador solo necesita que exista.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
