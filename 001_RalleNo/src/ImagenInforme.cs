namespace RalleNo;

/// <summary>
/// Una imagen para el informe: tipo MIME, extensión y bytes.
/// </summary>
public sealed record ImagenInforme(string Mime, string Ext, byte[] Datos);
