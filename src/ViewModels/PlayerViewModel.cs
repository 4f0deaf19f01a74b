/*
 * Reproductor principal: una cola de filas (PlaylistEntry) que suena por el PlayerMixer, una pista
 * a la vez. Play abre el archivo de la fila elegida, lo recorta según los puntos de corte guardados
 * en el índice y lo añade al mixer; cuando el mixer avisa SourceEnded la fila queda reproducida, se
 * dispara TrackEnded y la cola sigue con la fila siguiente. Una fila "Decir hora" anuncia la hora
 * con el DecirHoraSequencer del mismo mixer y una fila "Pausa" detiene la cola hasta el próximo
 * Play. Los avisos del mixer llegan en el hilo de audio y se pasan al contexto de sincronización
 * del constructor (el hilo de UI en el programa).
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using EvreRia.Core;
using EvreRia.Core.AudioEngine;
using EvreRia.Core.Automation;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels;

public partial class PlayerViewModel : ObservableObject, IDisposable
{
    private readonly PlayerMixer _mixer;
    private readonly AppSettingsService _settings;
    private readonly AudioFileRepository _audioRepo;
    private readonly DecirHoraSequencer _decirHora;
    private readonly SynchronizationContext? _ui;

    private AudioFileReader? _reader;
    /// <summary>
    /// Lo que devolvió AddSource para la pista al aire: es lo que se quita y lo que se compara en
    /// SourceEnded.
    /// </summary>
    private ISampleProvider? _activeSource;
    /// <summary>Un Schedule quitó el aire al reproductor; OnScheduleFinished retoma la cola.</summary>
    private bool _interruptedBySchedule;
    private bool _disposed;

    /// <summary>Nivel del fader durante Talk Over (fracción del volumen).</summary>
    private const float TalkOverLevel = 0.3f;

    public ObservableCollection<PlaylistEntry> Playlist { get; } = [];

    [ObservableProperty] private PlaylistEntry? _selectedItem;
    [ObservableProperty] private PlaylistEntry? _currentEntry;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _isTalkOver;
    [ObservableProperty] private string _statusText = string.Empty;

    /// <summary>Fin natural de una pista (no se dispara en Stop).</summary>
    public event Action? TrackEnded;

    public PlayerViewModel(PlayerMixer mixer, AppSettingsService settings, AudioFileRepository audioRepo)
    {
        _mixer = mixer;
        _settings = settings;
        _audioRepo = audioRepo;
        _ui = SynchronizationContext.Current;
        _mixer.SourceEnded += OnMixerSourceEnded;
        _decirHora = new DecirHoraSequencer(_mixer);
        _decirHora.Completed += () => OnUi(() => { if (CurrentEntry?.Type == PlaylistEntryType.DecirHora) FinishCurrent(); });
    }

    // ── Mixer (columna Player) ───────────────────────────────────────

    private float _volume = 1f;
    /// <summary>Volumen de la columna Player (fader del PlayerMixer), 0–1; Talk Over lo baja.</summary>
    public float Volume
    {
        get => _volume;
        set
        {
            value = Math.Clamp(value, 0f, 1f);
            if (Math.Abs(_volume - value) < 0.001f) return;
            _volume = value;
            ApplyFader();
            OnPropertyChanged(nameof(Volume));
        }
    }

    public float LevelL => _mixer.LevelL;
    public float LevelR => _mixer.LevelR;
    public float PeakL => _mixer.PeakL;
    public float PeakR => _mixer.PeakR;

    public void SetEq(int bass, int mid, int treble) => _mixer.SetEq(bass, mid, treble);
    public void SetGain(float gain) => _mixer.InputGain = gain;

    private void ApplyFader() => _mixer.Fader = IsTalkOver ? _volume * TalkOverLevel : _volume;

    partial void OnIsTalkOverChanged(bool value) => ApplyFader();

    // ── Cola ─────────────────────────────────────────────────────────

    /// <summary>
    /// Agrega un archivo a la cola; un índice fuera de rango (por ejemplo -1) lo agrega al final.
    /// </summary>
    public void AddFile(string path, string title, TimeSpan duration, int insertAt,
                        string artist = "", string format = "", string fileName = "",
                        string album = "", string genre = "", string year = "")
    {
        var entry = PlaylistEntry.FromFile(path, title, duration, artist, format, fileName, album, genre, year);
        if (insertAt < 0 || insertAt >= Playlist.Count) Playlist.Add(entry);
        else Playlist.Insert(insertAt, entry);
    }

    [RelayCommand]
    public void RemoveSelected(PlaylistEntry? entry)
    {
        // Sin argumento se quita la fila seleccionada; la fila al aire no se quita.
        entry ??= SelectedItem;
        if (entry is null || entry == CurrentEntry) return;
        Playlist.Remove(entry);
    }

    [RelayCommand]
    public void ToggleTalkOver() => IsTalkOver = !IsTalkOver;

    // ── Transporte ───────────────────────────────────────────────────

    /// <summary>
    /// Reproduce la fila seleccionada o, sin selección, la primera fila aún no reproducida.
    /// </summary>
    [RelayCommand]
    public void Play()
    {
        var entry = SelectedItem ?? Playlist.FirstOrDefault(e => !e.IsPlayed);
        if (entry is null) return;
        StopCurrent();
        PlayEntry(entry);
    }

    [RelayCommand]
    public void Stop()
    {
        StopCurrent();
        IsPlaying = false;
    }

    [RelayCommand]
    public void Next()
    {
        var next = NextAfter(CurrentEntry);
        StopCurrent();
        if (next is null) { IsPlaying = false; return; }
        PlayEntry(next);
    }

    private PlaylistEntry? NextAfter(PlaylistEntry? entry)
    {
        int i = entry is null ? -1 : Playlist.IndexOf(entry);
        return i + 1 < Playlist.Count ? Playlist[i + 1] : null;
    }

    private void PlayEntry(PlaylistEntry entry)
    {
        CurrentEntry = entry;
        entry.IsPlaying = true;
        switch (entry.Type)
        {
            case PlaylistEntryType.Pause:
                // La pausa detiene la cola aquí; el próximo Play sigue desde la fila siguiente.
                entry.IsPlaying = false;
                entry.IsPlayed = true;
                CurrentEntry = null;
                IsPlaying = false;
                StatusText = "Pausa";
                return;

            case PlaylistEntryType.DecirHora:
                var files = DecirHoraFiles(_settings, DateTime.Now);
                if (files is null) { StatusText = "No hay locución de hora"; FinishCurrent(); return; }
                IsPlaying = true;
                _decirHora.Start(files.Value.hora, files.Value.minuto);
                StatusText = entry.Title;
                return;
        }

        try
        {
            var reader = new AudioFileReader(entry.FilePath);
            _reader = reader;
            ISampleProvider source = reader;
            var info = _audioRepo.GetByPathAsync(entry.FilePath).GetAwaiter().GetResult();
            if (info is not null)
            {
                // Puntos de corte del índice: se salta el inicio y se toma hasta el fin de corte.
                if (info.TrimStartMs > 0) reader.CurrentTime = TimeSpan.FromMilliseconds(info.TrimStartMs);
                if (info.TrimEndMs > info.TrimStartMs)
                    source = new OffsetSampleProvider(reader) { Take = TimeSpan.FromMilliseconds(info.TrimEndMs - info.TrimStartMs) };
                _ = _audioRepo.IncrementPlayCountAsync(info.Id);
            }
            _activeSource = _mixer.AddSource(source);
            IsPlaying = true;
            StatusText = entry.Title;
        }
        catch (Exception ex)
        {
            // Un archivo ilegible se marca reproducido y la cola sigue.
            StatusText = "No se pudo reproducir: " + ex.Message;
            DisposeReader();
            FinishCurrent();
        }
    }

    private void OnMixerSourceEnded(object? sender, ISampleProvider ended)
    {
        if (ended != _activeSource || _activeSource is null) return;
        OnUi(() =>
        {
            if (ended != _activeSource) return;
            _mixer.RemoveSource(ended);
            _activeSource = null;
            DisposeReader();
            TrackEnded?.Invoke();
            FinishCurrent();
        });
    }

    /// <summary>Cierra la fila al aire y sigue con la siguiente (o se detiene al final).</summary>
    private void FinishCurrent()
    {
        var done = CurrentEntry;
        if (done is not null) { done.IsPlaying = false; done.IsPlayed = true; }
        CurrentEntry = null;
        if (SelectedItem == done) SelectedItem = null;
        var next = NextAfter(done);
        if (next is null || _interruptedBySchedule || _disposed) { IsPlaying = false; return; }
        PlayEntry(next);
    }

    /// <summary>Quita la pista al aire sin marcarla reproducida ni avanzar.</summary>
    private void StopCurrent()
    {
        _decirHora.Stop();
        if (_activeSource is not null) _mixer.RemoveSource(_activeSource);
        _activeSource = null;
        DisposeReader();
        if (CurrentEntry is not null) CurrentEntry.IsPlaying = false;
        CurrentEntry = null;
    }

    private void DisposeReader()
    {
        _reader?.Dispose();
        _reader = null;
    }

    // ── Schedule ─────────────────────────────────────────────────────

    /// <summary>Un programa del Schedule toma el aire: el reproductor se detiene.</summary>
    public void InterruptForSchedule()
    {
        if (!IsPlaying) return;
        _interruptedBySchedule = true;
        var current = CurrentEntry;
        StopCurrent();
        IsPlaying = false;
        // La pista cortada queda seleccionada para retomarla.
        SelectedItem = current;
    }

    /// <summary>Terminó el programa del Schedule: si había cortado la cola, se retoma.</summary>
    public void OnScheduleFinished()
    {
        if (!_interruptedBySchedule) return;
        _interruptedBySchedule = false;
        Play();
    }

    // ── Decir hora ───────────────────────────────────────────────────

    /// <summary>
    /// Archivos de la hora (TimeAnnouncer) en la carpeta del locutor elegido. Sin archivo de hora
    /// devuelve null; sin archivo de minuto solo suena la hora.
    /// </summary>
    internal static (string hora, string? minuto)? DecirHoraFiles(AppSettingsService settings, DateTime time)
    {
        var folder = Path.Combine(AppSettingsService.DecirHoraDir, settings.Settings.SelectedLocutor ?? string.Empty);
        var (hora, minuto) = TimeAnnouncer.GetClipPaths(folder, time);
        if (!File.Exists(hora)) return null;
        return (hora, File.Exists(minuto) ? minuto : null);
    }

    /// <summary>
    /// Nunca corre en línea: el aviso del mixer llega dentro de su Read, que todavía recorre sus
    /// entradas. Sin contexto de UI (pruebas) se usa el pool de hilos.
    /// </summary>
    private void OnUi(Action action)
    {
        if (_ui is null) ThreadPool.QueueUserWorkItem(_ => action());
        else _ui.Post(_ => action(), null);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _mixer.SourceEnded -= OnMixerSourceEnded;
        StopCurrent();
        _decirHora.Dispose();
        GC.SuppressFinalize(this);
    }
}
