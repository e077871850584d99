/*
 * Tracks Velopack updates for the client. A background loop and on-demand calls check the server's
 * release feed, download any newer full release while reporting progress, and mark it ready.
 * Shared fields are read and written under one lock, and a one-slot semaphore keeps checks from
 * overlapping. A ready release is installed by Aplicar, which restarts the app, or silently when
 * the process exits.
 */
using Velopack;

namespace RalleNo;

public static class Actualizaciones
{
    private static readonly object Cerrojo = new();
    private static readonly SemaphoreSlim Turno = new(1, 1);
    private static UpdateManager? _mgr;
    private static VelopackAsset? _asset;
    private static string? _version;
    private static bool _lista;
    private static int _pct;
    private static bool _aplicando;
    private static bool _enganchadoSalida;

    public static object? Objeto()
    {
        lock (Cerrojo)
        {
            // Null until some version is known; once ready, pct reads 100 whatever the last
            // progress value was.
            return _version is null ? null : new { version = _version, lista = _lista, pct = _lista ? 100 : _pct };
        }
    }

    public static void Iniciar()
    {
        if (!Modo.Cliente)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            // The first check runs 3 seconds after start, then hourly; failures are caught inside
            // ComprobarAsync, so the loop keeps going.
            await Task.Delay(TimeSpan.FromSeconds(3));
            while (true)
            {
                await ComprobarAsync();
                await Task.Delay(TimeSpan.FromHours(1));
            }
        });
    }

    public static Task ComprobarAhoraAsync()
    {
        return Modo.Cliente ? ComprobarAsync() : Task.CompletedTask;
    }

    private static async Task ComprobarAsync()
    {
        // If a check is already running, wait for it to end, pass the slot on and return without
        // checking again.
        if (!await Turno.WaitAsync(0))
        {
            await Turno.WaitAsync();
            Turno.Release();
            return;
        }
        try
        {
            UpdateManager mgr;
            // The manager is created once for the configured server's release feed and reused by
            // later checks and by Aplicar.
            lock (Cerrojo)
                _mgr ??= new UpdateManager($"{Config.Actual.ServidorUrl}/v1/releases");
            lock (Cerrojo) mgr = _mgr;
            if (!mgr.IsInstalled)
            {
                Registro.Log("Actualizaciones: la app no está instalada con Velopack, no se comprueba");
                return;
            }
            // An update downloaded earlier but not yet applied is reported ready without asking
            // the server.
            var listaLocal = mgr.UpdatePendingRestart;
            if (listaLocal is not null)
            {
                Poner(listaLocal, listaLocal.Version.ToString(), true);
                return;
            }
            var info = await mgr.CheckForUpdatesAsync();
            if (info is null)
            {
                Registro.Log($"Actualizaciones: al día ({mgr.CurrentVersion})");
                return;
            }
            var objetivo = info.TargetFullRelease;
            var version = objetivo.Version.ToString();
            Registro.Log($"Actualizaciones: disponible {version}, descargando");
            // Reset progress so the new version's first event reports 0 rather than an older
            // figure.
            lock (Cerrojo) _pct = 0;
            Poner(objetivo, version, false);
            await mgr.DownloadUpdatesAsync(info, p =>
            {
                bool cambio;
                // Events go out only when the percentage changes, so repeated reports of 42 emit
                // one event.
                lock (Cerrojo) { cambio = p != _pct; _pct = p; }
                if (cambio) Sucesos.Emitir(new { t = "actualizacion", version, lista = false, pct = p });
            });
            Poner(objetivo, version, true);
            Registro.Log($"Actualizaciones: {version} lista, se aplicará al cerrar");
        }
        catch (Exception e)
        {
            Registro.Log($"Actualizaciones: {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            Turno.Release();
        }
    }

    private static void Poner(VelopackAsset asset, string version, bool lista)
    {
        lock (Cerrojo)
        {
            _asset = asset;
            _version = version;
            _lista = lista;
            // The exit hook is added once; on exit it installs silently without restarting, unless
            // Aplicar already set _aplicando.
            if (lista && !_enganchadoSalida)
            {
                _enganchadoSalida = true;
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    try
                    {
                        lock (Cerrojo)
                        {
                            if (_aplicando || _mgr is null || _asset is null || !_lista) return;
                            _aplicando = true;
                            _mgr.WaitExitThenApplyUpdates(_asset, silent: true, restart: false);
                        }
                    }
                    catch
                    {
                    }
                };
            }
        }
        Sucesos.Emitir(new { t = "actualizacion", version, lista, pct = lista ? 100 : _pct });
    }

    public static bool Aplicar()
    {
        UpdateManager mgr;
        VelopackAsset asset;
        lock (Cerrojo)
        {
            // Setting _aplicando under the lock lets only one caller proceed; false means nothing
            // is ready or an install is under way.
            if (_mgr is null || _asset is null || !_lista || _aplicando) return false;
            mgr = _mgr;
            asset = _asset;
            _aplicando = true;
        }
        _ = Task.Run(async () =>
        {
            // After 400 ms the window position is saved, the updater waits for exit to install and
            // relaunch, and the process exits; on failure _aplicando is cleared so a retry is
            // possible.
            await Task.Delay(400);
            try
            {
                VentanaPrincipal.GuardaPosicion();
                mgr.WaitExitThenApplyUpdates(asset, silent: true, restart: true);
                Registro.Log("Actualización: la app se cierra para instalar la versión nueva y reabrirse");
                Environment.Exit(0);
            }
            catch (Exception e)
            {
                Registro.Log($"No se pudo aplicar la actualización: {e.Message}");
                lock (Cerrojo) _aplicando = false;
            }
        });
        return true;
    }
}
