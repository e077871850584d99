using System.Diagnostics;

namespace RalleNo;

/// <summary>
/// Pruebas de humo del puente con el D5 real, lanzadas con el modo --probar. Todo el resultado va a probar_d5.txt en la carpeta de datos,
/// con marcas de tiempo, y también al registro.
/// </summary>
static class ProbarD5
{
    public static int Ejecutar(string[] args, int i)
    {
        if (Environment.GetEnvironmentVariable("VELBEREX_BETA_DATOS") is not { Length: > 0 })
        {
            return 2;
        }
        string salida = Path.Combine(Config.Datos, "probar_d5.txt");
        var t0 = Stopwatch.StartNew();
        void Apunta(string t)
        {
            string linea = $"[{t0.ElapsedMilliseconds,6} ms] {t}";
            File.AppendAllText(salida, linea + Environment.NewLine);
            Registro.Log("probar-d5: " + t);
        }
        string orden = i + 1 < args.Length ? args[i + 1] : "";
        string ruta = i + 2 < args.Length ? args[i + 2] : "";
        try
        {
            Apunta($"versiones instaladas: [{string.Join(", ", PuenteD5.Instaladas())}]; abierta: {PuenteD5.Proceso()}");
            Apunta(PuenteD5.DescribeBoton());
            switch (orden)
            {
                case "boton":
                    Apunta("lista para importar: " + PuenteD5.ListaParaImportar());
                    return 0;
                case "importar":
                {
                    PuenteD5.ImportarAsync(ruta, p => Apunta($"avance {p} %"),
                        CancellationToken.None, () => Apunta("fichero aceptado por D5")).GetAwaiter().GetResult();
                    Apunta("RESULTADO: importado");
                    return 0;
                }
                case "vigila":
                {
                    // Vuelca lo que muestra el panel del D5 para el fichero indicado cada vez que cambia, durante 25 s.
                    string buscar = Path.GetFileNameWithoutExtension(ruta);
                    string vista = "";
                    var pacienciaVigila = Stopwatch.StartNew();
                    while (pacienciaVigila.Elapsed < TimeSpan.FromSeconds(25))
                    {
                        string ahora = string.Join(" | ", PuenteD5.VuelcaPanel(buscar));
                        if (ahora != vista)
                        {
                            vista = ahora;
                            Apunta("panel: " + ahora);
                        }
                        Thread.Sleep(100);
                    }
                    return 0;
                }
                case "ocupado":
                {
                    // Abre un diálogo en el D5 e intenta importar encima: la importación tiene que negarse. Al terminar se cierra el
                    // diálogo con WM_CLOSE y se comprueba si sigue abierto.
                    nint dialogo = PuenteD5.AbreDialogoAsync().GetAwaiter().GetResult();
                    Apunta("diálogo abierto por la prueba: " + (dialogo != nint.Zero));
                    if (dialogo == nint.Zero)
                    {
                        return 3;
                    }
                    try
                    {
                        try
                        {
                            PuenteD5.ImportarAsync(ruta, p => Apunta($"avance {p} %"), default, null).GetAwaiter().GetResult();
                            Apunta("RESULTADO: ERROR, importó con un diálogo abierto");
                            return 1;
                        }
                        catch (ErrorLocal e)
                        {
                            Apunta("RESULTADO: " + e.Codigo + ": " + e.Message);
                        }
                    }
                    finally
                    {
                        PuenteD5.CierraDialogo(dialogo);
                        Thread.Sleep(600);
                        Apunta("diálogo cerrado por la prueba con WM_CLOSE; sigue abierto: " + PuenteD5.DialogoAbierto(dialogo));
                    }
                    return 0;
                }
                default:
                    return 0;
            }
        }
        catch (ErrorLocal e)
        {
            Apunta($"RESULTADO: {e.Codigo}: {e.Message}");
            return 1;
        }
        catch (Exception e)
        {
            Apunta($"RESULTADO: excepción {e}");
            return 1;
        }
    }
}
