namespace RalleNo;

/// <summary>
/// Una foto inmutable de las conexiones: la lista, el destino, si fue elegido y, si lo hay,
/// el programa y la versión pedidos.
/// </summary>
public sealed record Foto(List<Conexion> Lista, Conexion? Destino, bool Elegido, (string programa, string version)? Programa = null);
