/*
 * Matriz de shots (jingles): los programas de shots y la grilla de botones del programa elegido,
 * cargados de ShotRepository. Disparar un botón abre un ShotPlayer y lo añade al ShotsMixer; varios
 * shots pueden sonar a la vez. Disparar de nuevo un shot que suena lo apaga con un fade. El progreso
 * y el fin llegan en hilos del timer y se pasan al contexto de sincronización del constructor.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreRia.Core;
using EvreRia.Core.AudioEngine;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels;

public partial class ShotsViewModel : ObservableObject, IDisposable
{
    /// <summary>Botones de la grilla: F2–F12, Ctrl+1–Ctrl+0 y Ctrl+A–Ctrl+Z (ver ShotEntry.ShortcutLabel).</summary>
    public const int SlotCount = 47;

    private readonly ShotRepository _repo;
    private readonly AppSettingsService _settings;
    private readonly ShotsMixer _mixer;
    private readonly SynchronizationContext? _ui;
    /// <summary>Un player por botón que suena.</summary>
    private readonly Dictionary<ShotEntry, ShotPlayer> _playing = new();

    public ObservableCollection<ShotProgram> Programs { get; } = [];
    public ObservableCollection<ShotButton> Shots { get; } = [];

    [ObservableProperty] private ShotProgram? _selectedProgram;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _newProgramName = string.Empty;

    public ShotsViewModel(ShotRepository repo, AppSettingsService settings, ShotsMixer mixer)
    {
        _repo = repo;
        _settings = settings;
        _mixer = mixer;
        _ui = SynchronizationContext.Current;
        for (int i = 0; i < SlotCount; i++) Shots.Add(new ShotButton(i));
        _ = LoadProgramsAsync();
    }

    // ── Mixer (columna Shots) ────────────────────────────────────────

    private float _volume = 1f;
    /// <summary>Volumen de la columna Shots (fader del ShotsMixer), 0–1.</summary>
    public float Volume
    {
        get => _volume;
        set
        {
            value = Math.Clamp(value, 0f, 1f);
            if (Math.Abs(_volume - value) < 0.001f) return;
            _volume = value;
            _mixer.Fader = value;
            OnPropertyChanged(nameof(Volume));
        }
    }

    public float LevelL => _mixer.LevelL;
    public float LevelR => _mixer.LevelR;
    public float PeakL => _mixer.PeakL;
    public float PeakR => _mixer.PeakR;

    public void SetEq(int bass, int mid, int treble) => _mixer.SetEq(bass, mid, treble);
    public void SetGain(float gain) => _mixer.InputGain = gain;

    public bool IsPlaying { get { lock (_playing) return _playing.Count > 0; } }

    // ── Programas ────────────────────────────────────────────────────

    [RelayCommand]
    public async Task LoadProgramsAsync()
    {
        var keepId = SelectedProgram?.Id;
        Programs.Clear();
        foreach (var p in await _repo.GetProgramsAsync())
            Programs.Add(p);
        SelectedProgram = Programs.FirstOrDefault(p => p.Id == keepId) ?? Programs.FirstOrDefault();
    }

    /// <summary>Crea un programa de shots con el nombre escrito y lo deja elegido.</summary>
    [RelayCommand]
    public async Task NewProgramAsync()
    {
        var name = NewProgramName.Trim();
        if (string.IsNullOrEmpty(name)) return;
        var id = await _repo.SaveProgramAsync(new ShotProgram { Name = name });
        NewProgramName = string.Empty;
        await LoadProgramsAsync();
        SelectedProgram = Programs.FirstOrDefault(p => p.Id == id);
    }

    partial void OnSelectedProgramChanged(ShotProgram? value) => _ = LoadShotsAsync(value);

    /// <summary>Vacía la grilla y pone cada shot del programa en su botón (por Slot).</summary>
    public async Task LoadShotsAsync(ShotProgram? program)
    {
        List<ShotItem> items = program is null ? [] : await _repo.GetItemsAsync(program.Id);
        foreach (var b in Shots) { b.Clear(); b.DbId = 0; b.ProgramId = program?.Id ?? 0; }
        foreach (var item in items)
        {
            if (item.Slot < 0 || item.Slot >= Shots.Count) continue;
            var b = Shots[item.Slot];
            b.DbId = item.Id;
            b.FilePath = item.FilePath;
            b.Name = string.IsNullOrEmpty(item.Name) ? Path.GetFileNameWithoutExtension(item.FilePath) : item.Name;
            b.Artist = item.Artist;
            b.Album = item.Album;
            b.Genre = item.Genre;
            b.Year = item.Year;
            b.Format = item.Format;
            b.DurationMs = item.DurationMs;
        }
    }

    /// <summary>Asigna un archivo a un botón del programa elegido y lo guarda.</summary>
    public async Task AssignFileAsync(int slot, AudioFile file)
    {
        if (SelectedProgram is null || slot < 0 || slot >= Shots.Count) return;
        var b = Shots[slot];
        if (b.DbId != 0) await _repo.DeleteItemAsync(b.DbId);
        var item = new ShotItem
        {
            ProgramId = SelectedProgram.Id,
            Slot = slot,
            FilePath = file.FilePath,
            FileName = string.IsNullOrEmpty(file.FileName) ? Path.GetFileName(file.FilePath) : file.FileName,
            Name = file.DisplayName,
            Artist = file.Artist ?? string.Empty,
            Album = file.Album ?? string.Empty,
            Genre = file.Genre ?? string.Empty,
            Year = file.Year ?? string.Empty,
            Format = file.Format ?? string.Empty,
            DurationMs = (int)(file.Duration * 1000)
        };
        item.Id = await _repo.AddItemAsync(item);
        await LoadShotsAsync(SelectedProgram);
    }

    [RelayCommand]
    public async Task ClearShotAsync(ShotButton? shot)
    {
        if (shot is null) return;
        StopShot(shot);
        if (shot.DbId != 0) await _repo.DeleteItemAsync(shot.DbId);
        shot.DbId = 0;
        shot.Clear();
    }

    // ── Disparo ──────────────────────────────────────────────────────

    /// <summary>Dispara el botón; si ya suena, lo apaga con fade.</summary>
    [RelayCommand]
    public void FireShot(ShotEntry? shot)
    {
        if (shot is null || shot.IsEmpty) return;
        ShotPlayer? running;
        lock (_playing) _playing.TryGetValue(shot, out running);
        if (running is not null) { running.FadeOutAndStop(); return; }

        ShotPlayer player;
        try { player = new ShotPlayer(shot.FilePath, shot.Volume / 100f); }
        catch (Exception ex) { StatusText = "No se pudo reproducir: " + ex.Message; return; }

        player.ProgressChanged += (pos, dur) => OnUi(() =>
        {
            shot.Progress = dur > 0 ? pos / dur * 100 : 0;
            shot.Remaining = "-" + TimeSpan.FromSeconds(Math.Max(0, dur - pos)).ToString(@"m\:ss");
        });
        player.Finished += () => OnUi(() => EndShot(shot, player));
        lock (_playing) _playing[shot] = player;
        player.MixerSource = _mixer.AddSource(player.Output);
        shot.IsPlaying = true;
        player.Play();
        OnPropertyChanged(nameof(IsPlaying));
    }

    /// <summary>Dispara por número de botón (atajos de teclado).</summary>
    public void FireSlot(int slot)
    {
        if (slot >= 0 && slot < Shots.Count) FireShot(Shots[slot]);
    }

    [RelayCommand]
    public void StopAll()
    {
        List<ShotEntry> shots;
        lock (_playing) shots = [.. _playing.Keys];
        foreach (var s in shots) StopShot(s);
    }

    private void StopShot(ShotEntry shot)
    {
        ShotPlayer? player;
        lock (_playing) _playing.TryGetValue(shot, out player);
        if (player is not null) EndShot(shot, player);
    }

    private void EndShot(ShotEntry shot, ShotPlayer player)
    {
        lock (_playing)
        {
            // Un fin tardío de un player ya reemplazado no toca al nuevo.
            if (!_playing.TryGetValue(shot, out var current) || current != player) return;
            _playing.Remove(shot);
        }
        if (player.MixerSource is not null) _mixer.RemoveSource(player.MixerSource);
        player.Dispose();
        shot.StopVisual();
        OnPropertyChanged(nameof(IsPlaying));
    }

    private void OnUi(Action action)
    {
        if (_ui is null) action();
        else _ui.Post(_ => action(), null);
    }

    public void Dispose()
    {
        StopAll();
        GC.SuppressFinalize(this);
    }
}
