namespace RalleNo;

/// <summary>Una instancia de Unity abierta: su versión, la ruta del proyecto y el proceso.</summary>
public sealed record ProyectoUnity(string Version, string Ruta, int Pid);
