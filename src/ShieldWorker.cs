using SellaLin.Core;
using SellaLin.Core.Engine;
using SellaLin.Core.Ipc;
using SellaLin.Core.Updates;

namespace SellaLin.Service;

/// <summary>
/// Hosts the engine inside the Windows service and listens for requests from
/// the tray application.
/// </summary>
public sealed class ShieldWorker : BackgroundService
{
    private ShieldEngine? _engine;
    private IpcServer? _ipc;
    private FileSystemWatcher? _settingsWatcher;

    /// <summary>
    /// Startup runs synchronously and returns a completed task. The engine and IPC server keep
    /// running on their own until StopAsync.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            ShieldLog.Log(EventKind.Info, "Service", "The service is starting");
            _engine = new ShieldEngine();
            _engine.Start();
            _ipc = new IpcServer(_engine);
            _ipc.Start();
            WatchSettings();

            // After a quiet start, fetch fresh signatures once so a new install
            // is protected without the user having to do anything.
            _ = Task.Run(async () =>
            {
                try
                {
                    // A default LastUpdate means signatures were never fetched, so only a fresh
                    // install takes this path.
                    if (SignatureUpdater.ReadState().LastUpdate == default)
                    {
                        // If the service stops during the delay, the cancellation exception is
                        // logged as a warning below.
                        await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
                        await _engine.Updater.UpdateAsync(progress: null, stoppingToken);
                        // Reloading makes the scanner and web filter use the newly fetched data.
                        _engine.Scanner.Reload();
                        _engine.Web.ReloadBlocklist();
                    }
                }
                catch (Exception ex)
                {
                    ShieldLog.Log(EventKind.Warning, "Service", "The first update could not be fetched", ex.Message);
                }
            }, stoppingToken);
        }
        catch (Exception ex)
        {
            ShieldLog.Log(EventKind.Error, "Service", "The service could not start", ex.ToString());
            // Rethrowing makes host startup fail instead of leaving a service running without an
            // engine.
            throw;
        }
        return Task.CompletedTask;
    }

    // The settings window writes settings.json itself; watching the file means
    // a change applies immediately without a restart. Writes are debounced so
    // one save does not cause a burst of reloads.
    private void WatchSettings()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            _settingsWatcher = new FileSystemWatcher(AppPaths.Data, "settings.json")
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                EnableRaisingEvents = true
            };
            var lastHandled = DateTime.MinValue;
            _settingsWatcher.Changed += (_, _) =>
            {
                // Events within 2 s of the last handled one are dropped. For example, events at 0
                // s and 0.1 s from one save apply once, and a second save 1.5 s later is also
                // ignored.
                if ((DateTime.Now - lastHandled).TotalSeconds < 2) return;
                lastHandled = DateTime.Now;
                // Give the writer a moment to finish before reading.
                Thread.Sleep(250);
                try
                {
                    // This is null-safe because the watcher could fire before the engine exists.
                    _engine?.ApplySettings();
                    ShieldLog.Log(EventKind.Info, "Service", "New settings applied");
                }
                catch (Exception ex)
                {
                    ShieldLog.Log(EventKind.Error, "Service", "The new settings could not be applied", ex.Message);
                }
            };
        }
        catch (Exception ex)
        {
            ShieldLog.Log(EventKind.Warning, "Service", "Settings watching could not start", ex.Message);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        ShieldLog.Log(EventKind.Info, "Service", "The service is stopping");
        // Each dispose is guarded so one failure does not skip the rest. The watcher and IPC go
        // first so nothing reaches the engine after it is disposed.
        try { _settingsWatcher?.Dispose(); } catch { }
        try { _ipc?.Dispose(); } catch { }
        try { _engine?.Dispose(); } catch { }
        await base.StopAsync(cancellationToken);
    }
}
