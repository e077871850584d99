/*
 * Record of five optional strings, each empty by default, compared by value.
 */
namespace RalleNo;

public sealed record ContextoInforme(
    string Origen = "", string Codigo = "", string Modelo = "",
    string Programa = "", string Error = "");
