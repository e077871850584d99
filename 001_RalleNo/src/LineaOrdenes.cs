using System.Runtime.InteropServices;
using System.Text;

namespace RalleNo;

// Lee la línea de órdenes y la carpeta actual de otro proceso en Windows, solo con
// P/Invoke de ntdll/kernel32/shell32. Un pid 0 o negativo se rechaza antes de abrir nada.
public static class LineaOrdenes
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint PROCESS_VM_READ = 0x0010;
    // Protección frente a un proceso cuyo PEB apunte a memoria que no se esperaba: no hay
    // reserva sin tope guiada por el tamaño que declara otro proceso.
    private const int MaxBytes = 65536;

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr h,int clase,
        ref Pbi info,int tam,out int devuelto);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint acceso, bool heredar, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(IntPtr h, IntPtr dir,
        byte[] buf, IntPtr tam, out IntPtr leidos);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CommandLineToArgvW(string linea, out int n);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr p);

    // Argumentos de otro proceso, sin el nombre del ejecutable. Cualquier fallo (acceso
    // denegado, proceso que sale entre la apertura y la consulta, etc.) devuelve null.
    public static string[]? Argumentos(int pid)
    {
        var linea = Cadena(pid, 0x70);
        if (linea is null) return null;
        try
        {
            var partes = Separa(linea);
            return partes.Length > 0 ? partes.Skip(1).ToArray() : partes;
        }
        catch { return null; }
    }

    private struct Pbi
    {
        public IntPtr Salida;
        public IntPtr Peb;
        public IntPtr Afinidad;
        public IntPtr Prioridad;
        public IntPtr Pid;
        public IntPtr PidPadre;
    }

    // Carpeta actual (CWD) del proceso.
    public static string? CarpetaActual(int pid) => Cadena(pid, 0x38);

    // Separa los parámetros como los separa Windows. Cada cadena sale del bloque de
    // CommandLineToArgvW, que se libera aquí.
    public static string[] Separa(string linea)
    {
        var ptr = CommandLineToArgvW(linea, out var n);
        if (ptr == IntPtr.Zero) return Array.Empty<string>();
        try
        {
            var salida = new string[n];
            for (var i = 0; i < n; i++)
                salida[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptr, i * IntPtr.Size)) ?? "";
            return salida;
        }
        finally { LocalFree(ptr); }
    }

    // Valor que sigue a la primera de las opciones que aparezca en los argumentos, o null.
    public static string? Valor(string[] args, params string[] opciones)
    {
        for (var i = 0; i < args.Length - 1; i++)
            if (opciones.Any(o => string.Equals(args[i], o, StringComparison.OrdinalIgnoreCase)))
                return args[i + 1];
        return null;
    }

    // Si alguno de los argumentos es una de las opciones.
    public static bool Tiene(string[] args, params string[] opciones)
        => args.Any(a => opciones.Any(o => string.Equals(a, o, StringComparison.OrdinalIgnoreCase)));

    // Cadena UNICODE_STRING de RTL_USER_PROCESS_PARAMETERS (x64) al desplazamiento indicado:
    // 0x70 la línea de órdenes, 0x38 la carpeta actual.
    private static string? Cadena(int pid, int desplazamiento)
    {
        try
        {
            if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess || pid <= 0) return null;
            var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_VM_READ, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var info = default(Pbi);
                if (NtQueryInformationProcess(h, 0, ref info,
                        Marshal.SizeOf<Pbi>(), out _) != 0 || info.Peb == IntPtr.Zero)
                    return null;
                var buf = new byte[16];
                if (!Lee(h, info.Peb + 32, buf, 8)) return null;   // Peb->ProcessParameters
                var pp = (IntPtr)BitConverter.ToInt64(buf, 0);
                if (pp == IntPtr.Zero || !Lee(h, pp + desplazamiento, buf, 16)) return null;
                var n = BitConverter.ToUInt16(buf, 0);             // UNICODE_STRING Length
                var pb = (IntPtr)BitConverter.ToInt64(buf, 8);     // UNICODE_STRING Buffer
                if (n <= 0 || n > MaxBytes || pb == IntPtr.Zero) return null;
                var datos = new byte[n];
                return Lee(h, pb, datos, n) ? Encoding.Unicode.GetString(datos) : null;
            }
            finally { CloseHandle(h); }
        }
        catch { return null; }  // acceso denegado a proceso protegido, carrera con su salida, etc.
    }

    // Solo vale una lectura completa.
    private static bool Lee(IntPtr h, IntPtr dir, byte[] buf, int n)
        => ReadProcessMemory(h, dir, buf, (IntPtr)n, out var leidos) && (long)leidos == n;
}
