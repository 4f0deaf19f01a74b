/*
 * Watches library folders and their subfolders and turns file system events into rescans and
 * notifications. An event on an audio file raises FileChanged and, after half a second, asks the
 * indexer to rescan that file's parent folder. Other events add parent folders to a shared set,
 * which a single-shot 800 ms timer drains into DirectoryChanged. The lock covers the set and the
 * timer restarts, because watcher events and the timer run on pool threads.
 */
using System.IO;

namespace EvreRia.Core.Indexer
{
    public class FolderWatcher : IDisposable
    {
        private readonly FileIndexer _indexer;
        /// <summary>
        /// Keyed by root path as given. A path differing only in case counts as already watched.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
        private readonly System.Timers.Timer _debounce;
        private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();

        public event Action<string, string>? FileChanged;
        public event Action<string>? DirectoryChanged;

        public FolderWatcher(FileIndexer indexer)
        {
            _indexer = indexer;
            // With AutoReset false, the timer fires once per quiet period.
            _debounce = new System.Timers.Timer(800) { AutoReset = false };
            _debounce.Elapsed += OnDebounceElapsed;
        }

        public void WatchAll(IEnumerable<string> rootPaths)
        {
            var incoming = rootPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Roots missing from the new set are unwatched first. ToList copies the keys so
            // entries can be removed during the loop.
            foreach (var stale in _watchers.Keys.Except(incoming, StringComparer.OrdinalIgnoreCase).ToList())
                Unwatch(stale);

            foreach (var path in incoming)
                Watch(path);
        }

        public void Watch(string folderPath)
        {
            if (_watchers.ContainsKey(folderPath)) return;
            // A missing folder is skipped without error and is only tried again on a later Watch
            // call.
            if (!Directory.Exists(folderPath)) return;

            var watcher = new FileSystemWatcher(folderPath)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                IncludeSubdirectories = true,
                EnableRaisingEvents = true
            };

            watcher.Created += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Changed += OnChanged;
            watcher.Renamed += OnRenamed;
            // Events lost to a buffer overflow are made up by rescanning the root while it is
            // still there; a missing folder would make the scan delete its stored files.
            watcher.Error += (_, _) => { if (Directory.Exists(folderPath)) _ = _indexer.IndexFolderAsync(folderPath, recursive: true); };

            _watchers[folderPath] = watcher;
        }

        public void Unwatch(string folderPath)
        {
            if (!_watchers.TryGetValue(folderPath, out var watcher)) return;
            watcher.Dispose();
            _watchers.Remove(folderPath);
        }

        private void OnChanged(object _, FileSystemEventArgs e)
        {
            if (MetadataReader.IsAudioFile(e.FullPath))
            {
                // The rescan covers the file's own folder, non-recursively by default, and not the
                // watched root.
                var watchedParent = Path.GetDirectoryName(e.FullPath) ?? string.Empty;
                FileChanged?.Invoke(watchedParent, e.FullPath);
                // Each event schedules its own call after 500 ms, and the task is not awaited.
                // While a scan runs, those calls return at once.
                _ = Task.Delay(500).ContinueWith(_ => _indexer.IndexFolderAsync(watchedParent));
            }
            else
            {
                // Non-audio paths such as a new subfolder refresh their parent folder. A path with
                // no parent falls back to itself.
                var fallback = Path.GetDirectoryName(e.FullPath) ?? e.FullPath;
                QueueFallbackRefresh(fallback);
            }
        }

        private void OnRenamed(object _, RenamedEventArgs e)
        {
            // Either name counts, so renaming x.tmp to x.mp3, or the reverse, triggers a rescan.
            if (MetadataReader.IsAudioFile(e.FullPath) || MetadataReader.IsAudioFile(e.OldFullPath))
            {
                var watchedParent = Path.GetDirectoryName(e.FullPath) ?? string.Empty;
                FileChanged?.Invoke(watchedParent, e.FullPath);
                _ = Task.Delay(500).ContinueWith(_ => _indexer.IndexFolderAsync(watchedParent));
            }
            else
            {
                // Both the old and the new parent are queued, and the set merges them when they
                // are the same folder.
                QueueFallbackRefresh(Path.GetDirectoryName(e.OldFullPath) ?? string.Empty);
                QueueFallbackRefresh(Path.GetDirectoryName(e.FullPath) ?? string.Empty);
            }
        }

        private void QueueFallbackRefresh(string? folderPath)
        {
            if (string.IsNullOrEmpty(folderPath)) return;
            lock (_lock)
            {
                _pending.Add(folderPath);
                // Stop then Start restarts the 800 ms countdown. Example: events at 0, 300 and 600
                // ms give one firing at about 1400 ms, carrying every queued folder.
                _debounce.Stop();
                _debounce.Start();
            }
        }

        private void OnDebounceElapsed(object? _, System.Timers.ElapsedEventArgs __)
        {
            List<string> folders;
            lock (_lock)
            {
                // The set is copied and cleared under the lock, so events arriving during dispatch
                // go into the next batch.
                folders = _pending.ToList();
                _pending.Clear();
            }

            foreach (var folder in folders)
                DirectoryChanged?.Invoke(folder);
        }

        public void Dispose()
        {
            _debounce.Dispose();
            foreach (var w in _watchers.Values) w.Dispose();
            _watchers.Clear();
            GC.SuppressFinalize(this);
        }
    }
}
