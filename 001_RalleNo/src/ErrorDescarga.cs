using System;

namespace RalleNo;

/// <summary>
/// Excepcion tipada con un codigo de error estable.
/// </summary>
public sealed class ErrorDescarga : Exception
{
    public string Codigo { get; }

    public ErrorDescarga(string codigo, string mensaje) : base(mensaje)
    {
        Codigo = codigo;
    }
}
