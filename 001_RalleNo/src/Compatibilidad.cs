using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Forms;

namespace RalleNo;

// Lo que net48 no trae y ningún paquete cubre: miembros de extensión con los nombres de .NET moderno,
// para que el código compile igual para net48 y corra bajo Mono.
internal static class Compatibilidad
{
    private static readonly Stopwatch Reloj = Stopwatch.StartNew();

    extension(StringSplitOptions)
    {
        // Valor de .NET 5+; Split de abajo lo atiende (Mono rechaza el valor en su propio Split).
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    public static string[] Split(this string texto, char separador, StringSplitOptions opciones)
    {
        var partes = texto.Split(new[] { separador }, opciones & StringSplitOptions.RemoveEmptyEntries & ~StringSplitOptions.TrimEntries);
        if ((opciones & StringSplitOptions.TrimEntries) == 0) return partes;
        partes = partes.Select(p => p.Trim()).ToArray();
        return (opciones & StringSplitOptions.RemoveEmptyEntries) != 0 ? partes.Where(p => p.Length > 0).ToArray() : partes;
    }

    extension(Environment)
    {
        public static long TickCount64 => Reloj.ElapsedMilliseconds + 1;
    }

    extension(ThreadPool)
    {
        public static long PendingWorkItemCount => -1;

        public static int ThreadCount
        {
            get
            {
                ThreadPool.GetMaxThreads(out var max, out _);
                ThreadPool.GetAvailableThreads(out var libres, out _);
                return max - libres;
            }
        }
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(Task t)
    {
        public bool IsCompletedSuccessfully => t.Status == TaskStatus.RanToCompletion;
    }

    public static bool TryRemove<K, V>(this ConcurrentDictionary<K, V> d, KeyValuePair<K, V> par) where K : notnull
        => ((ICollection<KeyValuePair<K, V>>)d).Remove(par);

    extension(Path)
    {
        public static bool IsPathFullyQualified(string ruta)
        {
            if (ruta.Length >= 3 && char.IsLetter(ruta[0]) && ruta[1] == ':' && (ruta[2] == '\\' || ruta[2] == '/')) return true;
            if (ruta.StartsWith(@"\\") || ruta.StartsWith("//")) return true;
            return Path.DirectorySeparatorChar == '/' && ruta.StartsWith("/");
        }
    }
}

// Solo existe desde .NET Core 3: aquí su única propiedad se ignora y manda HttpClient.Timeout.
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan ConnectTimeout { get; set; }
}

// Lo genera el SDK solo para WinForms de .NET 6+.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
