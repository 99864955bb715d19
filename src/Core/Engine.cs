/*
 * Ties the scanner, signature updater and web filter together and turns settings into live folder
 * watchers. Each ApplySettings call rereads settings, drops the existing watchers and creates one
 * recursive watcher per existing watch folder when real-time protection is on. It then rewrites or
 * clears the hosts block list. A created or changed file gets only the hash check and is moved
 * into a Quarantine folder on a match.
 */
using SellaLin.Core.Scanning;
using SellaLin.Core.Updates;
using SellaLin.Core.Web;

namespace SellaLin.Core.Engine;

public sealed class ShieldEngine : IDisposable
{
    private readonly List<FileSystemWatcher> _watchers = [];

    public ScanEngine Scanner { get; } = new();
    public SignatureUpdater Updater { get; } = new();
    public WebFilter Web { get; } = new();

    public void Start() => ApplySettings();

    public void ApplySettings()
    {
        var settings = Settings.Load();
        // Disposing the old watchers first keeps a repeated call from leaving duplicates that
        // would handle each event twice.
        StopWatching();
        if (settings.RealTimeProtection)
            foreach (var folder in settings.WatchFolders.Where(Directory.Exists))
            {
                var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true, EnableRaisingEvents = true };
                watcher.Created += OnFile;
                watcher.Changed += OnFile;
                _watchers.Add(watcher);
            }
        Web.ReloadBlocklist();
    }

    // An exception escaping a watcher's handler would end the service.
    private void OnFile(object sender, FileSystemEventArgs e)
    {
        try
        {
            // Shallow scan: only the SHA-256 signature set is consulted, with no heuristics or
            // AMSI.
            if (Scanner.ScanFile(e.FullPath, deep: false) is not { } hit) return;
            var quarantine = Path.Combine(AppPaths.Data, "Quarantine");
            Directory.CreateDirectory(quarantine);
            // Because of overwrite: true, a later file with the same name replaces one already in
            // quarantine.
            File.Move(e.FullPath, Path.Combine(quarantine, Path.GetFileName(e.FullPath)), overwrite: true);
            ShieldLog.Log(EventKind.Warning, "RealTime", $"{hit.Name} found and quarantined", e.FullPath);
        }
        catch (Exception ex)
        {
            ShieldLog.Log(EventKind.Error, "RealTime", "Could not handle " + e.FullPath, ex.Message);
        }
    }

    private void StopWatching()
    {
        _watchers.ForEach(w => w.Dispose());
        _watchers.Clear();
    }

    public void Dispose()
    {
        StopWatching();
        Scanner.Dispose();
    }
}
