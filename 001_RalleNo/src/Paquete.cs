/*
 * Positional record carrying a string, a byte array and two integer counts.
 */
namespace RalleNo {
    public sealed record Paquete(string Texto, byte[] Gz, int Lineas, int Reducciones);
}
