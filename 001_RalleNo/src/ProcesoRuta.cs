using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace RalleNo;

/// <summary>
/// Ruta del ejecutable y hora de arranque de un proceso. Process.MainModule y Process.StartTime
/// piden acceso completo al proceso y fallan con uno elevado; aquí se abre el proceso con el
/// acceso mínimo de Windows, que basta para leer un proceso elevado desde uno sin elevar.
/// </summary>
internal static class ProcesoRuta
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint acceso, bool heredar, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(IntPtr h, int flags, StringBuilder s, ref int tam);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(IntPtr h, out long creacion, out long salida, out long nucleo, out long usuario);

    /// <summary>
    /// Ruta del ejecutable del proceso, leída con el acceso mínimo, o null si Windows no la da.
    /// </summary>
    public static string? De(int pid)
    {
        var h = IntPtr.Zero;
        try
        {
            h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            var s = new StringBuilder(1024);
            var tam = s.Capacity;
            return QueryFullProcessImageNameW(h, 0, s, ref tam) ? s.ToString(0, tam) : null;
        }
        catch { return null; }
        finally
        {
            if (h != IntPtr.Zero) CloseHandle(h);
        }
    }

    public static string? De(Process p) => De(p.Id);

    /// <summary>
    /// Cuándo arrancó el proceso (en UTC), leído con el acceso mínimo, o null si no se puede saber.
    /// </summary>
    public static DateTime? Inicio(int pid)
    {
        var h = IntPtr.Zero;
        try
        {
            h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            return GetProcessTimes(h, out var creacion, out _, out _, out _) && creacion > 0
                ? DateTime.FromFileTimeUtc(creacion)
                : null;
        }
        catch { return null; }
        finally
        {
            if (h != IntPtr.Zero) CloseHandle(h);
        }
    }
}
