namespace RalleNo;

/// <summary>
/// Casos de Limpieza.Limpia (--probar-diagnostico limpieza): una línea OK/FALLO
/// por caso y RESUMEN fallos=N; sale con 0 si no falla ninguno.
/// </summary>
public static class LimpiezaCasos
{
    public static int Ejecutar()
    {
        var fallos = 0;
        void E(bool c, string t) { Console.WriteLine((c ? "OK    " : "FALLO ") + t); if (!c) fallos++; }

        var perfil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var usuario = Environment.UserName;
        var equipo = Environment.MachineName;

        // (entrada, lo que no debe quedar, lo que debe quedar, descripción)
        var casos = new (string Entrada, string Fuera, string Queda, string Que)[]
        {
            (Path.Combine(perfil, "Documents", "escena.max"), perfil, "escena.max", "quita la carpeta del usuario"),
            (@"abre C:\Users\Juan Perez\AppData\Local\x.log", "Juan", @"C:\Users\<usuario>\AppData\Local\x.log", "quita el nombre en C:\\Users"),
            (@"{""ruta"":""C:\\Users\\ana\\Desktop""}", "ana", @"C:\\Users\\<usuario>\\Desktop", "quita el nombre en rutas escapadas en JSON"),
            ("/home/ana/modelos/a.fbx", "ana", "/home/<usuario>/modelos/a.fbx", "quita el nombre en /home"),
            ($"usuario={usuario} equipo={equipo}", usuario.Length >= 2 ? usuario : "\0", "usuario=", "quita el nombre del usuario"),
            ($"equipo {equipo}.", equipo.Length >= 2 ? equipo : "\0", "equipo ", "quita el nombre del equipo"),
            ("escribe a ana.perez+x@correo.example.com ya", "ana.perez", "escribe a <email> ya", "quita los correos"),
            ("Authorization: Bearer abc.DEF-123_xyz=", "abc.DEF", "Bearer <llave>", "quita las llaves Bearer"),
            ("GET https://cdn.example/f.zip?token=s3cr3t&n=2&X-Amz-Signature=ab12cd", "s3cr3t", "?token=<oculto>&n=2&X-Amz-Signature=<oculto>", "quita tokens y firmas de las URL"),
            ("MVC8RJN 5d41402abc4b2a76b9719d911017c592\nlínea 2\r\nlínea 3", "\0", "MVC8RJN 5d41402abc4b2a76b9719d911017c592\nlínea 2\r\nlínea 3", "deja códigos, md5 y saltos de línea"),
        };

        foreach (var (entrada, fuera, queda, que) in casos)
        {
            var limpio = Limpieza.Limpia(entrada);
            E(!limpio.Contains(fuera) && limpio.Contains(queda), $"{que}: {limpio.ReplaceLineEndings(" | ")}");
            E(Limpieza.Limpia(limpio) == limpio, $"dos veces da lo mismo ({que})");
        }

        string? nulo = null;
        E(Limpieza.Limpia(nulo!) == "" && Limpieza.Limpia("") == "", "sin texto devuelve vacío");

        Console.WriteLine($"RESUMEN fallos={fallos}");
        return fallos == 0 ? 0 : 1;
    }
}
