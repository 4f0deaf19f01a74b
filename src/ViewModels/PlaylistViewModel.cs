/*
 * Backs the playlist window: the playlists and the selected list's tracks live in two observable
 * collections that the view binds to, and edits are mirrored to PlaylistRepository. Selecting a
 * playlist fires the generated OnSelectedPlaylistChanged hook, which reloads Tracks. Track edits
 * change the collection first and write to the store afterwards, so a new item keeps Id 0 until
 * its insert returns. NotifyStats must follow each change to Tracks, because TrackCount and
 * TotalDurationFormatted are computed and raise no notifications of their own. SendToPlayer does
 * nothing until SetPlayer has supplied a player.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreRia.Core.Indexer;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels;

public partial class PlaylistViewModel : ObservableObject
{
    private readonly PlaylistRepository _repo;
    private readonly AudioFileRepository _audioRepo;
    private PlayerViewModel? _player;

    [ObservableProperty] private Playlist? _selectedPlaylist;
    [ObservableProperty] private PlaylistItem? _selectedTrack;

    public ObservableCollection<Playlist> Playlists { get; } = [];
    public ObservableCollection<PlaylistItem> Tracks { get; } = [];

    public int TrackCount => Tracks.Count;

    public string TotalDurationFormatted
    {
        get
        {
            // Tracks with no audio file count as zero seconds; for example, 3725 s shows as
            // 1:02:05, while 125 s shows as 02:05.
            var total = TimeSpan.FromSeconds(
                Tracks.Select(t => t.AudioFile?.Duration ?? 0).Aggregate(0d, (acc, d) => acc + d));
            return total.TotalHours >= 1
                ? total.ToString(@"h\:mm\:ss")
                : total.ToString(@"mm\:ss");
        }
    }

    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _newPlaylistName = string.Empty;
    [ObservableProperty] private string _editPlaylistName = string.Empty;

    public PlaylistViewModel(PlaylistRepository repo, AudioFileRepository audioRepo)
    {
        _repo     = repo;
        _audioRepo = audioRepo;
        LoadAsync();
    }

    public void SetPlayer(PlayerViewModel player) => _player = player;

    // ── Playlist CRUD ────────────────────────────────────────────────────────

    [RelayCommand]
    public async Task LoadAsync()
    {
        var all = await _repo.GetAllAsync();
        Playlists.Clear();
        foreach (var p in all)
            Playlists.Add(p);
    }

    [RelayCommand]
    public async Task NewPlaylistAsync()
    {
        var name = NewPlaylistName.Trim();
        if (string.IsNullOrEmpty(name)) return;

        var pl = new Playlist { Name = name };
        await _repo.CreateAsync(pl);

        NewPlaylistName = string.Empty;
        await LoadAsync();
        // Selects whatever entry the reload returns last, and setting the selection also loads its
        // tracks.
        SelectedPlaylist = Playlists.LastOrDefault();
    }

    [RelayCommand]
    public async Task RenamePlaylistAsync()
    {
        if (SelectedPlaylist is null) return;
        var name = EditPlaylistName.Trim();
        if (string.IsNullOrEmpty(name)) return;

        await _repo.RenameAsync(SelectedPlaylist.Id, name);
        // The reload replaces every Playlist object, so the selection is restored by Id rather
        // than by reference.
        var savedId = SelectedPlaylist.Id;
        await LoadAsync();
        SelectedPlaylist = Playlists.FirstOrDefault(p => p.Id == savedId);
    }

    [RelayCommand]
    public async Task DeletePlaylistAsync()
    {
        if (SelectedPlaylist is null) return;
        await _repo.DeleteAsync(SelectedPlaylist.Id);
        await LoadAsync();
        // Empties the track view of the deleted list and refreshes the count and length shown.
        Tracks.Clear();
        NotifyStats();
    }

    // ── Track management ─────────────────────────────────────────────────────

    private async Task LoadTracksAsync(long playlistId)
    {
        var items = await _repo.GetItemsAsync(playlistId);
        Tracks.Clear();
        foreach (var item in items)
            Tracks.Add(item);
        NotifyStats();
    }

    public async Task AddTrackAsync(AudioFile file, int insertAt = -1)
    {
        if (SelectedPlaylist is null) return;

        var item = new PlaylistItem
        {
            PlaylistId = SelectedPlaylist.Id,
            AudioFileId = file.Id,
            AudioFile = file
        };

        // Out-of-range positions append: with 3 tracks, insertAt 1 gives index 1, while -1 or 5
        // gives 3.
        int insertIdx = (insertAt >= 0 && insertAt <= Tracks.Count) ? insertAt : Tracks.Count;
        bool insertedAtEnd = insertIdx == Tracks.Count;
        item.Position = insertIdx;
        Tracks.Insert(insertIdx, item);
        NotifyStats();

        // The item is shown before the insert finishes and receives its store Id afterwards.
        item.Id = await _repo.AddItemAsync(item);

        // A middle insertion shifts the later tracks, so the full order is written back; items
        // still at Id 0 are left out of that list.
        if (!insertedAtEnd)
        {
            var ids = Tracks.Select(t => t.Id).Where(id => id != 0).ToList();
            await _repo.ReorderItemsAsync(SelectedPlaylist.Id, ids);
        }
    }

    public async Task AddTrackFromPathAsync(string path, int insertAt = -1)
    {
        // Paths that are not audio, or that are not in the audio index, are ignored without a
        // message.
        if (!MetadataReader.IsAudioFile(path)) return;
        var file = await _audioRepo.GetByPathAsync(path);
        if (file is not null)
            await AddTrackAsync(file, insertAt);
    }

    // ── Track operations ─────────────────────────────────────────────────────

    [RelayCommand]
    public void Shuffle()
    {
        if (Tracks.Count < 2) return;
        var list = Tracks.ToList();
        // Fisher–Yates shuffle on a copy; the collection is then rebuilt with Clear and Add so the
        // view sees the new order.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Shared.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }

        Tracks.Clear();
        foreach (var item in list)
            Tracks.Add(item);
        NotifyStats();
        // The new order is saved as ReorderTracks does.
        if (SelectedPlaylist is not null)
            _ = _repo.ReorderItemsAsync(SelectedPlaylist.Id, Tracks.Select(t => t.Id).Where(id => id != 0).ToList());
        StatusText = "Lista revuelta";
    }

    [RelayCommand]
    public void SendToPlayer()
    {
        if (_player is null || Tracks.Count == 0) return;

        foreach (var item in Tracks)
        {
            var path = item.AudioFile?.FilePath;
            // Tracks without a file path are skipped.
            if (string.IsNullOrEmpty(path)) continue;

            var f = item.AudioFile!;
            var duration = f.Duration > 0 ? TimeSpan.FromSeconds(f.Duration) : TimeSpan.Zero;
            // The title falls back to the file name, then to the path without its extension.
            var title = f.Title ?? f.FileName ?? Path.GetFileNameWithoutExtension(f.FilePath ?? "");

            _player.AddFile(path, title, duration, -1,
                artist:   f.Artist   ?? string.Empty,
                format:   f.Format   ?? string.Empty,
                fileName: f.FileName ?? string.Empty,
                album:    f.Album    ?? string.Empty,
                genre:    f.Genre    ?? string.Empty,
                year:     f.Year     ?? string.Empty);
        }

        StatusText = $"{Tracks.Count} pistas enviadas al reproductor";
    }

    [RelayCommand]
    public void ClearTracks()
    {
        // As in RemoveTrack, stored items are deleted without awaiting, so a reload keeps the
        // list empty.
        foreach (var item in Tracks.Where(t => t.Id != 0))
            _ = _repo.DeleteItemAsync(item.Id);
        Tracks.Clear();
        NotifyStats();
        StatusText = "Lista vaciada";
    }

    public void ReorderTracks(int oldIndex, int newIndex)
    {
        if (SelectedPlaylist is null) return;
        if (oldIndex < 0 || oldIndex >= Tracks.Count) return;
        // Targets past either end are clamped: with 4 tracks, newIndex 9 becomes 3.
        newIndex = Math.Clamp(newIndex, 0, Tracks.Count - 1);
        if (oldIndex == newIndex) return;

        Tracks.Move(oldIndex, newIndex);

        var ids = Tracks.Select(t => t.Id).Where(id => id != 0).ToList();
        // The new order is saved without awaiting, listing only the Ids of stored items.
        _ = _repo.ReorderItemsAsync(SelectedPlaylist.Id, ids);
    }

    [RelayCommand]
    public void RemoveTrack(PlaylistItem? item)
    {
        // Called without an argument, this removes the selected track.
        item ??= SelectedTrack;
        if (item is null) return;
        Tracks.Remove(item);
        NotifyStats();
        // Only items that already have a store Id are deleted there, and the delete is not
        // awaited.
        if (item.Id != 0)
            _ = _repo.DeleteItemAsync(item.Id);
    }

    private void NotifyStats()
    {
        OnPropertyChanged(nameof(TrackCount));
        OnPropertyChanged(nameof(TotalDurationFormatted));
    }

    partial void OnSelectedPlaylistChanged(Playlist? value)
    {
        // Clearing the selection leaves Tracks as they were.
        if (value is not null)
            _ = LoadTracksAsync(value.Id);
    }
}
