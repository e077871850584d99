namespace RalleNo;

public static partial class Informes
{
    /// <summary>
    /// Reenvía los avisos guardados en informes_pendientes, del más viejo al más
    /// nuevo, con la cuenta conectada. Una sola pasada a la vez; la de «arranque»
    /// una vez por ejecución, después de que la cuenta haya arrancado. Sin red,
    /// sin cuenta, 429 o fallo de la web: se para y se guardan. Enviado, ilegible
    /// o rechazado por la web para siempre (413/415): se borra. Nunca lanza.
    /// </summary>
    public static async Task ReintentarAsync(string motivo)
    {
        try
        {
            if (motivo == "arranque")
            {
                lock (Cerrojo)
                {
                    if (_pasadaArranque) return;
                    _pasadaArranque = true;
                }

                // Cuenta.IniciarAsync arranca a la vez (Program.cs): se le da tiempo a leer la llave.
                for (var i = 0; i < 150 && Cuenta.Token == null; i++) await Task.Delay(200);
            }

            if (Cuenta.Token == null || Pendientes() == 0) return;

            lock (Cerrojo)
            {
                if (_reintentando) return;
                _reintentando = true;
            }

            try
            {
                // Del más viejo al más nuevo por su fecha guardada; los ilegibles se quitan.
                List<(FileInfo Fichero, Solicitud S)> cola = [];
                foreach (FileInfo fichero in new DirectoryInfo(Carpeta).GetFiles("*.json"))
                {
                    if (Lee(fichero.FullName, out _) is { } leida) cola.Add((fichero, leida));
                    else Borra(fichero);
                }

                foreach (var (fichero, s) in cola.OrderBy(x => x.S.Creado))
                {
                    try
                    {
                        string referencia = await PostAsync(s);
                        Borra(fichero);
                        Registro.Log($"Informe pendiente {s.Id[..8]} enviado ({motivo}): referencia {referencia}");
                    }
                    catch (ErrorLocal e) when (e.Estado is 413 or 415)
                    {
                        Borra(fichero);
                        Registro.Log($"Informe pendiente {s.Id[..8]} rechazado por la web, se descarta: {e.Message}");
                    }
                    catch (ErrorLocal e)
                    {
                        // RED, SIN_CUENTA, 429 o WEB: se queda para otra pasada.
                        Registro.Log($"Informe pendiente {s.Id[..8]} sin enviar ({motivo}): {e.Codigo} {e.Message}");
                        break;
                    }
                }
            }
            finally
            {
                lock (Cerrojo) _reintentando = false;
            }
        }
        catch (Exception e)
        {
            Registro.Log($"Reintento de avisos ({motivo}): {e.Message}");
        }
    }

    private static void Borra(FileInfo fichero)
    {
        try { fichero.Delete(); }
        catch { }
    }
}
