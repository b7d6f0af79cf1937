using System.IO;

namespace NexJot.Services;

/// <summary>
/// Monitors the storage folder for changes made by other devices (e.g. OneDrive sync).
/// Raises FileChanged events which the app uses to refresh tabs.
/// </summary>
public class SyncWatcher : IDisposable
{
    private FileSystemWatcher? _watcher;
    public event Action<string /*path*/, WatcherChangeTypes>? FileChanged;

    public void Watch(string folder)
    {
        // Any previous watcher is disposed first, so only one folder is watched at a time.
        Stop();
        if (!Directory.Exists(folder)) return;

        _watcher = new FileSystemWatcher(folder, "*.note")
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName,
            EnableRaisingEvents = true,
            IncludeSubdirectories = true,
        };

        // Events arrive on thread-pool threads. One save can raise several Changed events, and
        // each is forwarded separately.
        _watcher.Changed += (_, e) => OnChange(e.FullPath, WatcherChangeTypes.Changed);
        _watcher.Created += (_, e) => OnChange(e.FullPath, WatcherChangeTypes.Created);
        _watcher.Deleted += (_, e) => OnChange(e.FullPath, WatcherChangeTypes.Deleted);
        // Only the new path is reported for a rename.
        _watcher.Renamed += (_, e) => OnChange(e.FullPath, WatcherChangeTypes.Renamed);
    }

    // Sync clients may raise events before a write completes.
    // Delay briefly so handlers act after the file is written.
    private void OnChange(string path, WatcherChangeTypes type)
    {
        var watcher = _watcher;
        // The watcher is captured first, so events that arrive after Stop or Watch replaced it are
        // dropped.
        Task.Delay(200).ContinueWith(_ => { if (watcher != null && watcher == _watcher) FileChanged?.Invoke(path, type); });
    }

    public void Stop()
    {
        _watcher?.Dispose();
        _watcher = null;
    }

    public void Dispose() => Stop();
}
