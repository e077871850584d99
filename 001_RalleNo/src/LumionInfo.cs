namespace RalleNo;

/// <summary>Datos del Lumion abierto por la App.</summary>
public sealed record LumionInfo(int Pid, DateTime Desde, string Version, bool Elevado);
