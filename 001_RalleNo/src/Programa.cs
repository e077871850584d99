namespace RalleNo;

/// <summary>
/// Un programa de diseño que la aplicación conoce: sus formatos y cómo se le mandan los modelos.
/// </summary>
public sealed record Programa(string Id, string Nombre, bool Disponible, string[] Formatos, bool SinConector = false, bool AceptaArrastre = true, bool SoloArrastre = false);
