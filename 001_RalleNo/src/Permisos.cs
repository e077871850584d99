using System.Runtime.InteropServices;

namespace RalleNo;

/// <summary>
/// Comprueba si un proceso corre elevado como administrador. En Windows el arrastre de archivos no cruza privilegios: no se puede soltar desde una
/// ventana sin elevar sobre otra que sí lo esté, así que nadie podría arrastrarnos nada si el D5 corre como administrador y nosotros no.
/// </summary>
static class Permisos
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000; // Windows Vista o superior
    private const uint TOKEN_QUERY = 8;
    private const int TokenElevation = 20; // TOKEN_ELEVATION: el DWORD [TokenIsElevated]

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint acceso, bool heredar, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint h);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint proceso, uint acceso, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int clase, out int info, int tam, out int devuelto);

    /// <summary>Con la variable de pruebas VELBEREX_BETA_MAX_VERSIONES definida nunca se bloquea el arrastre.</summary>
    private static bool ModoPruebas => Environment.GetEnvironmentVariable("VELBEREX_BETA_MAX_VERSIONES") != null;

    /// <summary>El proceso va elevado según su token. Si no se puede abrir el proceso o consultar su token se da por elevado; una excepción devuelve false.</summary>
    private static bool TokenElevado(int pid)
    {
        if (pid <= 0)
        {
            return false;
        }
        nint proceso = nint.Zero, token = nint.Zero;
        try
        {
            proceso = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (proceso == nint.Zero)
            {
                return true;
            }
            if (!OpenProcessToken(proceso, TOKEN_QUERY, out token))
            {
                return true;
            }
            if (!GetTokenInformation(token, TokenElevation, out int elevado, sizeof(int), out _))
            {
                return true;
            }
            return elevado != 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (token != nint.Zero)
            {
                CloseHandle(token);
            }
            if (proceso != nint.Zero)
            {
                CloseHandle(proceso);
            }
        }
    }

    private static readonly Lazy<bool> _appElevada = new(() => TokenElevado(Environment.ProcessId));

    /// <summary>Esta app corre elevada como administrador.</summary>
    public static bool AppElevada => _appElevada.Value;

    /// <summary>
    /// ¿El sistema bloquearía el arrastre? Solo si nosotros vamos sin elevar y el proceso indicado sí corre como administrador.
    /// </summary>
    public static bool BloqueaArrastre(int pid) => !ModoPruebas && !AppElevada && TokenElevado(pid);
}
