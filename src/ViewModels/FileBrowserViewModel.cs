/*
 * Browses a per-drive audio folder tree and keeps the repository catalogue in step with the disk.
 * Selecting a folder first shows what the repository holds. It then syncs that folder with the
 * disk on a background thread, reloads if anything changed, and starts indexing when items are
 * still pending. A case-insensitive cache of folder write times lets unchanged folders skip the
 * sync; the cache is cleared on a full reload and per folder after indexing. A search replaces the
 * list with repository results, and clearing the search restores the folder and file that were
 * selected before it, while a generation counter discards stale results.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreRia.Core;
using EvreRia.Core.Indexer;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels;

public partial class FileBrowserViewModel : ObservableObject
{
    private readonly AudioFileRepository _repo;
    private readonly FileIndexer _indexer;
    private readonly AppSettingsService _settings;
    /// <summary>Reindexa las carpetas de las raíces cuando cambian sus archivos en disco.</summary>
    private readonly FolderWatcher _watcher;

    // ── Panel izquierdo: árbol de carpetas ───────────────────────────
    public ObservableCollection<FolderNode> RootNodes { get; } = new();

    [ObservableProperty] private FolderNode? _selectedNode;

    // ── Panel derecho: lista de archivos ─────────────────────────────
    public ObservableCollection<AudioFileItem> Files { get; } = new();
    [ObservableProperty] private AudioFileItem? _selectedFile;

    // ── Búsqueda ─────────────────────────────────────────────────────
    [ObservableProperty] private string _searchText = string.Empty;

    // ── Estado / progreso ────────────────────────────────────────────
    [ObservableProperty] private string _statusText = "Listo";
    /// <summary>
    /// Percentage reported by the indexer's progress events.
    /// </summary>
    [ObservableProperty] private double _indexProgress;
    [ObservableProperty] private bool   _isIndexing;

    // ── Licencia ─────────────────────────────────────────────────────
    [ObservableProperty] private bool _isHabilitado = true;

    /// <summary>
    /// Null when no folder is selected; the refresh command does nothing in that case.
    /// </summary>
    public string? SelectedPath => SelectedNode?.FullPath;

    public event Action<AudioFile>? AddToPlayerRequested;
    public event Action<List<AudioFile>>? OpenHorariosWizardRequested;

    /// <summary>
    /// Raises the event for whoever subscribed; with no subscriber the call does nothing.
    /// </summary>
    public void RequestAddToPlayer(AudioFile file)
        => AddToPlayerRequested?.Invoke(file);

    public void RequestOpenHorariosWizard(List<AudioFile> files)
        => OpenHorariosWizardRequested?.Invoke(files);

    public FileBrowserViewModel(
        AudioFileRepository repo,
        FileIndexer indexer,
        AppSettingsService settings)
    {
        _repo = repo;
        _indexer = indexer;
        _settings = settings;
        _watcher = new FolderWatcher(indexer);
        // Los avisos del vigilante llegan en hilos del pool; el árbol y la lista cambian en el de la UI.
        _watcher.DirectoryChanged += folder => Application.Current.Dispatcher.InvokeAsync(() => OnDiskChanged(folder));
        _watcher.FileChanged += (folder, _) => Application.Current.Dispatcher.InvokeAsync(() => OnDiskChanged(folder));

        // Indexer progress and settings changes are routed into this view model for its whole
        // lifetime.
        _indexer.ProgressChanged += OnIndexProgress;
        _settings.SettingsChanged += OnSettingsChanged;
    }

    // ── Inicializar: escanear todas las raíces conocidas ─────────────

    public void LoadAllFolders()
    {
        RootNodes.Clear();
        Files.Clear();
        SelectedNode = null;
        // Emptying the write-time cache makes every folder sync again on its next selection.
        _folderWriteCache.Clear();

        string folderName = _settings.Settings.FolderName;

        var drives = DriveInfo.GetDrives()
            .Where(DriveHelper.IsUsable)
            .OrderBy(d => d.Name);

        foreach (var drive in drives)
        {
            // For drive "D:\" and FolderName "Audio", this gives "D:\Audio", shown as "D:\
            // (Audio)".
            string fullPath = Path.Combine(drive.RootDirectory.FullName, folderName);
            if (!Directory.Exists(fullPath)) continue;
            // A drive is skipped unless the folder exists and DriveHelper reports it writable.
            if (!DriveHelper.CanWriteToFolder(fullPath)) continue;

            char letter = drive.Name[0];
            var node = new FolderNode($"{letter}:\\ ({folderName})", fullPath, isRoot: true);
            node.LoadChildren();
            RootNodes.Add(node);
        }

        _watcher.WatchAll(RootNodes.Select(n => n.FullPath));

        StatusText = RootNodes.Count == 0
            ? $"No se encontró '{folderName}' en ninguna unidad fija."
            : $"{RootNodes.Count} unidad(es) encontrada(s).";

        // Restaurar último folder seleccionado
        var lastPath = _settings.Settings.LastFileBrowserPath;
        // Roots are tried in drive order, and the first one that reaches the saved path selects
        // it.
        if (!string.IsNullOrEmpty(lastPath) && Directory.Exists(lastPath))
        {
            foreach (var root in RootNodes)
            {
                if (TryNavigateToPath(root, lastPath))
                    break;
            }
        }
    }

    // ── Navegación ───────────────────────────────────────────────────

    public void SelectNode(FolderNode node)
    {
        // Re-selecting the current node does nothing and does not resync; the refresh command
        // forces that.
        if (node == SelectedNode) return;

        // A non-empty search is cleared first, which runs SearchAsync with an empty query.
        if (!string.IsNullOrWhiteSpace(SearchText))
            SearchText = string.Empty;

        // The remembered pre-search node and file are then dropped, so a later cleared search does
        // not jump back to them.
        _nodeBeforeSearch = null;
        _fileBeforeSearch = null;
        SelectedNode = node;

        // Persisted so that LoadAllFolders can reopen this folder next time.
        _settings.Settings.LastFileBrowserPath = node.FullPath;
        _settings.SaveQuiet();

        _ = SelectNodeAsync(node.FullPath);
    }

    private async Task SelectNodeAsync(string folder)
    {
        // 1. Cargar lo que ya hay en BD
        await LoadFilesFromFolderAsync(folder);

        // 2. Sincronizar con el disco (mueve el trabajo I/O a un hilo de fondo)
        //    Se omite si la fecha de modificación de la carpeta no cambió
        bool changed = await Task.Run(() => SyncFolder(folder, forceCheck: false));
        // Si mientras tanto se eligió otra carpeta, la lista ya es de ella y su propia selección
        // sigue desde aquí.
        if (!folder.Equals(SelectedPath, StringComparison.OrdinalIgnoreCase)) return;

        // 3. Recargar si hubo cambios
        if (changed)
            await LoadFilesFromFolderAsync(folder);

        // 4. Indexar en background SÓLO si hay archivos pendientes
        if (!_indexer.IsIndexing)
        {
            // Disk files absent from the repository also appear as Pending placeholders, so
            // brand-new files trigger indexing too.
            bool hasPending = Files.Any(f => f.State == FileIndexState.Pending);
            if (hasPending)
                _ = IndexFolderAsync(folder, recursive: false, forceScan: false);
        }
    }

    public void SyncNodeChildren(FolderNode node)
    {
        // Only nodes whose children were already loaded are resynced.
        if (!node.IsLoaded) return;
        node.SyncWithDisk();
    }

    /// <summary>
    /// Un cambio en disco bajo una raíz: el nodo de esa carpeta, si ya está cargado, sigue sus
    /// subcarpetas, y si es la carpeta seleccionada (sin búsqueda activa) su lista se resincroniza.
    /// </summary>
    private void OnDiskChanged(string folder)
    {
        if (FindNode(RootNodes, folder) is { } node)
            SyncNodeChildren(node);
        if (string.IsNullOrWhiteSpace(SearchText) && folder.Equals(SelectedPath, StringComparison.OrdinalIgnoreCase))
            _ = SelectNodeAsync(folder);
    }

    private static FolderNode? FindNode(IEnumerable<FolderNode> nodes, string path)
    {
        foreach (var node in nodes)
        {
            if (node.FullPath.Equals(path, StringComparison.OrdinalIgnoreCase)) return node;
            if (path.StartsWith(node.FullPath, StringComparison.OrdinalIgnoreCase) && FindNode(node.Children, path) is { } found)
                return found;
        }
        return null;
    }

    // ── Comandos ─────────────────────────────────────────────────────

    [RelayCommand]
    public async Task RefreshFolderAsync()
    {
        var path = SelectedPath;
        if (path == null) return;

        StatusText = "Actualizando…";
        
        // Forzar comprobación del disco
        bool changed = await Task.Run(() => SyncFolder(path, forceCheck: true));

        await LoadFilesFromFolderAsync(path);
        StatusText = changed
            ? $"Actualizado — {Files.Count} archivo(s)."
            : $"Sin cambios — {Files.Count} archivo(s).";
    }

    /// <summary>
    /// Maps a folder path, compared case-insensitively, to its UTC last-write time at the last
    /// sync.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _folderWriteCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs synchronously and blocks on each repository task; callers run it inside Task.Run so
    /// those waits stay off the UI thread. It returns true when any record was renamed, deleted or
    /// added.
    /// </summary>
    private bool SyncFolder(string folder, bool forceCheck)
    {
        if (!Directory.Exists(folder)) return false;

        DateTime currentWriteTime;
        try 
        { 
            currentWriteTime = Directory.GetLastWriteTimeUtc(folder); 
        }
        catch { return false; }

        // A folder's last-write time normally moves when entries are added, removed or renamed, so
        // an older or equal cached time means there is nothing new to compare.
        if (!forceCheck && _folderWriteCache.TryGetValue(folder, out var cachedTime))
        {
            if (cachedTime >= currentWriteTime)
            {
                return false;
            }
        }

        var diskFiles = MetadataReader.GetAudioFiles(folder)
                                      .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var dbRecords = _repo.GetByFolderExactAsync(folder).GetAwaiter().GetResult();
        var dbDict = dbRecords.ToDictionary(f => f.FilePath, StringComparer.OrdinalIgnoreCase);

        bool hasChanges = false;

        // Records whose path is no longer on disk are either renamed or deleted.
        var deleted = dbRecords.Where(f => !diskFiles.Contains(f.FilePath)).ToList();
        if (deleted.Count > 0)
        {
            // Candidates for a rename are disk paths that have no record yet.
            var newOnes = diskFiles.Where(p => !dbDict.ContainsKey(p)).ToList();
            foreach (var rec in deleted)
            {
                var renamedPath = TryFindRenamedFile(rec, newOnes, dbDict);
                if (renamedPath != null)
                {
                    _repo.RenameFileAsync(rec.FilePath, renamedPath).GetAwaiter().GetResult();
                    // Registering the new path keeps it out of the insert loop below and out of
                    // later rename matches.
                    dbDict[renamedPath] = rec;
                    newOnes.Remove(renamedPath); 
                }
                else
                {
                    _repo.DeleteMissingAsync(new[] { rec.FilePath }).GetAwaiter().GetResult();
                }
                hasChanges = true;
            }
        }

        // Evaluated lazily after the renames, so renamed paths are not inserted again.
        var toUpsert = diskFiles.Where(p => !dbDict.ContainsKey(p));
        foreach (var path in toUpsert)
        {
            long size = 0;
            try { size = new FileInfo(path).Length; } catch { }

            // New rows start with IsScanned 0, which LoadFilesFromFolderAsync shows as Pending
            // until the indexer scans them.
            _repo.UpsertAsync(new AudioFile
            {
                FilePath  = path,
                FileName  = Path.GetFileName(path),
                DateAdded = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                IsScanned = 0,
                SizeBytes = size,
            }).GetAwaiter().GetResult();
            hasChanges = true;
        }

        // Stored even when nothing changed, so the next non-forced sync of an untouched folder
        // returns early.
        _folderWriteCache[folder] = currentWriteTime;
        return hasChanges;
    }

    /// <summary>
    /// Matches a vanished record to a new file by audio length and, when known, by byte size.
    /// Example: a record with Duration 180.4 and a file reading 180.9 seconds differ by 0.5, which
    /// passes; the file still fails if both sizes are set and they differ.
    /// </summary>
    private static string? TryFindRenamedFile(
        AudioFile deleted, List<string> newPaths,
        Dictionary<string, AudioFile> dbDict)
    {
        // Without a positive stored duration there is nothing to match on.
        if (deleted.Duration <= 0) return null;

        foreach (var path in newPaths)
        {
            if (dbDict.ContainsKey(path)) continue;
            try
            {
                using var rdr = new NAudio.Wave.AudioFileReader(path);
                if (Math.Abs(rdr.TotalTime.TotalSeconds - deleted.Duration) < 1.0)
                {
                    if (deleted.SizeBytes > 0 && new System.IO.FileInfo(path).Length != deleted.SizeBytes)
                        continue;
                    return path;
                }
            }
            catch { }
        }
        return null; 
    }

    /// <summary>
    /// Builds the list from repository records plus disk files. A record on disk is Indexed when
    /// IsScanned is 1 and Pending otherwise; a record not on disk is Missing; a disk file with no
    /// record is a Pending placeholder holding only its path and name.
    /// </summary>
    private async Task LoadFilesFromFolderAsync(string folder)
    {
        if (string.IsNullOrEmpty(folder)) return;

        var dbRecords = await _repo.GetByFolderExactAsync(folder);
        var diskFiles = MetadataReader.GetAudioFiles(folder).ToHashSet(StringComparer.OrdinalIgnoreCase);

        Files.Clear();

        foreach (var db in dbRecords)
        {
            var state = diskFiles.Contains(db.FilePath)
                ? (db.IsScanned == 1 ? FileIndexState.Indexed : FileIndexState.Pending)
                : FileIndexState.Missing;

            Files.Add(new AudioFileItem(db, state));
        }

        // Archivos en disco no indexados todavía
        var inDb = dbRecords.Select(f => f.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in diskFiles.Where(p => !inDb.Contains(p)))
            Files.Add(new AudioFileItem(
                new AudioFile { FilePath = path, FileName = Path.GetFileName(path) },
                FileIndexState.Pending));

        StatusText = $"{Files.Count} archivo(s) en {Path.GetFileName(folder)}";
    }

    [RelayCommand]
    public async Task ScanFolderAsync(string? path)
    {
        await IndexFolderAsync(path, recursive: false, forceScan: true);
    }

    [RelayCommand]
    public async Task ScanFolderRecursiveAsync(string? path)
    {
        await IndexFolderAsync(path, recursive: true, forceScan: true);
    }

    [RelayCommand]
    public async Task DeleteMissingFilesAsync()
    {
        // Only rows marked Missing by the last load are removed, in one repository call, then from
        // the list.
        var toRemove = Files.Where(f => f.State == FileIndexState.Missing).ToList();
        if (toRemove.Count == 0) return;

        await _repo.DeleteMissingAsync(toRemove.Select(f => f.AudioFile.FilePath).ToList());

        foreach (var item in toRemove)
            Files.Remove(item);
        StatusText = $"{toRemove.Count} archivo(s) eliminado(s) del índice.";
    }

    // ── Búsqueda ─────────────────────────────────────────────────────

    private FolderNode? _nodeBeforeSearch;
    private AudioFileItem? _fileBeforeSearch;
    /// <summary>
    /// Incremented by every search call; an older call that finds a newer number after an await
    /// abandons its results.
    /// </summary>
    private int _searchGeneration;

    partial void OnSelectedNodeChanged(FolderNode? value)
    {
        // Clearing the selection also empties the file list.
        if (value is null) Files.Clear();
    }

    partial void OnSearchTextChanged(string value)
        => _ = SearchAsync(value);

    partial void OnIsHabilitadoChanged(bool value)
    {
        // Only disabling sets a status; re-enabling leaves the lock message until something else
        // updates StatusText.
        if (!value)
            StatusText = "Bloqueado — licencia vencida o restringida. Renueva tu licencia para usar el explorador de archivos.";
    }

    private async Task SearchAsync(string query)
    {
        // Example: typing "ab" then "abc" gives generations 1 and 2; when the results for "ab"
        // arrive the counter is 2, so they are dropped.
        var myGeneration = ++_searchGeneration;

        if (string.IsNullOrWhiteSpace(query))
        {
            // Regresar al nodo anterior a la búsqueda
            if (_nodeBeforeSearch is not null)
            {
                var node = _nodeBeforeSearch;
                var prevFile = _fileBeforeSearch;
                // Re-highlights the tree item that was unselected when the search began.
                node.IsSelected = true;
                SelectedNode = node;
                await LoadFilesFromFolderAsync(node.FullPath);
                if (myGeneration != _searchGeneration) return;

                // Restaurar selección del archivo previo
                var prevPath = prevFile?.AudioFile.FilePath;
                if (prevPath != null)
                    SelectedFile = Files.FirstOrDefault(f =>
                        f.AudioFile.FilePath.Equals(prevPath, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                Files.Clear();
            }
            _nodeBeforeSearch = null;
            _fileBeforeSearch = null;
            return;
        }

        // Guardar estado antes de la primera búsqueda
        if (_nodeBeforeSearch is null)
        {
            _nodeBeforeSearch = SelectedNode;
            _fileBeforeSearch = SelectedFile;
        }

        // Quitar la selección del nodo mientras se muestran resultados
        if (SelectedNode is not null)
            SelectedNode.IsSelected = false;

        var results = await _repo.SearchAsync(query);
        if (myGeneration != _searchGeneration) return;

        Files.Clear();
        foreach (var db in results)
            Files.Add(new AudioFileItem(db, FileIndexState.Indexed));

        StatusText = $"{Files.Count} resultado(s) para '{query}'";
    }

    // ── Limpiar huérfanos ─────────────────────────────────────────────

    public async Task CleanupOrphansAsync()
    {
        // Checks every catalogued path against the disk; the visible list is not reloaded
        // afterwards.
        var paths   = await _repo.GetAllPathsAsync();
        var missing = paths.Where(p => !File.Exists(p)).ToList();
        if (missing.Count == 0) return;

        await _repo.DeleteMissingAsync(missing);
        StatusText = $"Se eliminaron {missing.Count} registro(s) huérfano(s) del índice.";
    }

    // ── Índice ────────────────────────────────────────────────────────

    private async Task IndexFolderAsync(string? path, bool recursive, bool forceScan)
    {
        // At most one indexing run at a time, which is also why SelectNodeAsync checks IsIndexing.
        if (_indexer.IsIndexing || string.IsNullOrEmpty(path)) return;
        IsIndexing = true;

        StatusText = $"Indexando {Path.GetFileName(path)}…";
        await _indexer.IndexFolderAsync(path, recursive, forceScan);
        IsIndexing = false;
        // Removing the cached time forces the next selection of this folder to resync with the
        // disk.
        _folderWriteCache.TryRemove(path, out _);

        // Recargar la carpeta actual
        if (SelectedNode is not null)
            await LoadFilesFromFolderAsync(SelectedNode.FullPath);
    }

    private void OnIndexProgress(IndexProgress p)
    {
        // Progress is posted to the WPF dispatcher so the bound properties change on the UI
        // thread, whichever thread raised the event.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            IndexProgress = p.Percentage;
            StatusText    = $"{p.Phase} {p.Processed}/{p.Total} — {p.CurrentFile}";
        });
    }

    // ── Cambio de configuración ──────────────────────────────────────

    private void OnSettingsChanged()
    {
        // Reconstruir árbol y lista activa con el nuevo FolderName
        Application.Current.Dispatcher.InvokeAsync(LoadAllFolders);
    }

    // ── Helpers ───────────────────────────────────────────────────────

    // Expande el árbol hasta encontrar el nodo del path indicado
    private bool TryNavigateToPath(FolderNode node, string targetPath)
    {
        if (node.FullPath.Equals(targetPath, StringComparison.OrdinalIgnoreCase))
        {
            node.IsSelected = true;
            // The selection is queued so that it runs after the current load or expansion
            // finishes.
            Application.Current.Dispatcher.InvokeAsync(() => SelectNode(node));
            return true;
        }
        // Prefix test that prunes subtrees which cannot contain the target path.
        if (!targetPath.StartsWith(node.FullPath, StringComparison.OrdinalIgnoreCase))
            return false;

        // Ancestors of the target are expanded so the selected node becomes visible.
        node.IsExpanded = true;
        foreach (var child in node.Children)
            if (TryNavigateToPath(child, targetPath))
                return true;

        return false;
    }
}
