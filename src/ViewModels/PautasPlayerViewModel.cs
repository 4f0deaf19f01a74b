/*
 * Reproductor de Pautas: tiene en turno un bloque (una hora de pauta) y suena sus audios en orden
 * por el PautasMixer. Play avisa AboutToInterruptPlayer y corre la cola desde el primer audio no
 * transmitido; cada audio termina cuando el mixer avisa SourceEnded. "COMANDO:HORA" anuncia la hora
 * con el DecirHoraSequencer del mismo mixer y "COMANDO:PAUSA" detiene la corrida hasta el próximo
 * Play. Cada audio que termina (u omite un archivo ilegible) se avisa con AudioCompleted, para la
 * bitácora. Al terminar el último audio el bloque sale de turno, la cola queda vacía y se dispara
 * AllBlocksFinished. YieldForSchedule corta la corrida para un programa del Schedule y avisa
 * YieldedForSchedule. Los avisos del mixer se pasan al contexto de sincronización del constructor.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using EvreRia.Core;
using EvreRia.Core.AudioEngine;
using EvreRia.Core.Automation;
using EvreRia.Data.Models;

namespace EvreRia.ViewModels;

public partial class PautasPlayerViewModel : ObservableObject, IDisposable
{
    public const string ComandoHora = "COMANDO:HORA";
    public const string ComandoPausa = "COMANDO:PAUSA";
    private const string EstadoAlAire = "Al aire";
    private const string EstadoTransmitido = "Transmitido";

    private readonly AppSettingsService _settings;
    private readonly PautasMixer _mixer;
    private readonly DecirHoraSequencer _decirHora;
    private readonly SynchronizationContext? _ui;

    private AudioFileReader? _reader;
    private ISampleProvider? _activeSource;
    private bool _disposed;

    /// <summary>Audios del bloque en turno, en el orden en que suenan.</summary>
    public ObservableCollection<PautaAudio> CurrentAudios { get; } = [];

    [ObservableProperty] private PautaBlock? _currentBlock;
    /// <summary>Id de la hora en turno; PautasAdmin la marca IsEnTurno.</summary>
    [ObservableProperty] private int? _activeHoraId;
    [ObservableProperty] private PautaAudio? _currentAudio;
    [ObservableProperty] private bool _isAutomatic;
    /// <summary>Exacto: el bloque suena a su hora aunque haya una canción al aire.</summary>
    [ObservableProperty] private bool _isExact;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditQueue))]
    private bool _isPlaying;
    /// <summary>El operador está revisando bloques a mano: no se carga el siguiente pendiente.</summary>
    [ObservableProperty] private bool _isManualBrowsing;
    [ObservableProperty] private bool _isScheduledProgramActive;
    [ObservableProperty] private string _statusText = string.Empty;

    public bool HasItems => CurrentAudios.Count > 0;
    /// <summary>La cola solo se edita mientras no suena.</summary>
    public bool CanEditQueue => !IsPlaying;

    /// <summary>Terminó el último audio del bloque en turno.</summary>
    public event Action? AllBlocksFinished;
    /// <summary>Pautas está por sonar: quien tenga el aire debe soltarlo.</summary>
    public event Action? AboutToInterruptPlayer;
    /// <summary>Pautas cedió el aire a un programa del Schedule.</summary>
    public event Action? YieldedForSchedule;
    /// <summary>Un audio del bloque quedó transmitido: true si sonó, false si se omitió (archivo ilegible).</summary>
    public event Action<PautaAudio, bool>? AudioCompleted;

    public PautasPlayerViewModel(AppSettingsService settings, PautasMixer mixer)
    {
        _settings = settings;
        _mixer = mixer;
        _ui = SynchronizationContext.Current;
        _mixer.SourceEnded += OnMixerSourceEnded;
        _decirHora = new DecirHoraSequencer(_mixer);
        _decirHora.Completed += () => OnUi(() => { if (CurrentAudio?.FilePath == ComandoHora) FinishCurrent(); });
        CurrentAudios.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasItems));
    }

    // ── Mixer (columna Pautas) ───────────────────────────────────────

    private float _volume = 1f;
    /// <summary>Volumen de la columna Pautas (fader del PautasMixer), 0–1.</summary>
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

    // ── Cola ─────────────────────────────────────────────────────────

    /// <summary>Pone el bloque en turno solo si la cola está vacía; devuelve si lo cargó.</summary>
    public bool TryLoadIfEmpty(PautaBlock block)
    {
        if (HasItems) return false;
        CurrentBlock = block;
        ActiveHoraId = block.HoraId;
        foreach (var a in block.Audios.OrderBy(a => a.SortOrder))
            CurrentAudios.Add(a);
        return true;
    }

    /// <summary>Inserta un audio (o comando) en la cola; un índice fuera de rango lo agrega al final.</summary>
    public void AddDroppedAudio(PautaAudio audio, int index)
    {
        if (!CanEditQueue) return;
        if (index < 0 || index >= CurrentAudios.Count) CurrentAudios.Add(audio);
        else CurrentAudios.Insert(index, audio);
    }

    public void ReorderQueue(int oldIndex, int newIndex)
    {
        if (!CanEditQueue || oldIndex < 0 || oldIndex >= CurrentAudios.Count) return;
        newIndex = Math.Clamp(newIndex, 0, CurrentAudios.Count - 1);
        if (oldIndex != newIndex) CurrentAudios.Move(oldIndex, newIndex);
    }

    /// <summary>
    /// Revisión a mano (◀ ▶): pone en turno otro bloque mientras nada suena, y el Reloj no carga
    /// pendientes hasta que la revisión termina, al terminar de sonar el bloque o al desmarcarla.
    /// </summary>
    public void BrowseTo(PautaBlock block)
    {
        if (IsPlaying) return;
        ClearBlock();
        IsManualBrowsing = true;
        TryLoadIfEmpty(block);
    }

    partial void OnIsManualBrowsingChanged(bool value)
    {
        // Al dejar la revisión, la cola queda libre para el próximo bloque pendiente.
        if (!value && !IsPlaying) ClearBlock();
    }

    [RelayCommand]
    public void DeleteFromEnTurno(PautaAudio? audio)
    {
        // El audio al aire no se quita.
        if (audio is null || audio == CurrentAudio) return;
        CurrentAudios.Remove(audio);
        if (!HasItems) ClearBlock();
    }

    private void ClearBlock()
    {
        CurrentAudios.Clear();
        CurrentBlock = null;
        ActiveHoraId = null;
    }

    // ── Transporte ───────────────────────────────────────────────────

    /// <summary>Arranque por la automatización (Reloj) cuando el bloque llegó a su hora.</summary>
    public void PlayAutomatic() => Play();

    [RelayCommand]
    public void Play()
    {
        if (IsPlaying || !HasItems) return;
        AboutToInterruptPlayer?.Invoke();
        IsPlaying = true;
        PlayNextPending();
    }

    [RelayCommand]
    public void Stop()
    {
        StopCurrent();
        IsPlaying = false;
    }

    /// <summary>Corta la corrida (el audio cortado vuelve a quedar pendiente) y cede el aire.</summary>
    public void YieldForSchedule()
    {
        StopCurrent();
        IsPlaying = false;
        YieldedForSchedule?.Invoke();
    }

    private void PlayNextPending()
    {
        var audio = CurrentAudios.FirstOrDefault(a => a.Estado != EstadoTransmitido);
        if (audio is null)
        {
            // Bloque completo: sale de turno y la cola queda libre para el siguiente.
            IsPlaying = false;
            CurrentAudio = null;
            ClearBlock();
            IsManualBrowsing = false;
            AllBlocksFinished?.Invoke();
            return;
        }

        CurrentAudio = audio;
        audio.Estado = EstadoAlAire;
        StatusText = audio.Title;

        if (audio.FilePath == ComandoPausa)
        {
            // La pausa cierra la corrida aquí; el próximo Play sigue con el audio siguiente.
            audio.Estado = EstadoTransmitido;
            AudioCompleted?.Invoke(audio, true);
            CurrentAudio = null;
            IsPlaying = false;
            return;
        }

        if (audio.FilePath == ComandoHora)
        {
            var files = PlayerViewModel.DecirHoraFiles(_settings, DateTime.Now);
            if (files is null) { FinishCurrent(); return; }
            _decirHora.Start(files.Value.hora, files.Value.minuto);
            return;
        }

        try
        {
            _reader = new AudioFileReader(audio.FilePath);
            _activeSource = _mixer.AddSource(_reader);
        }
        catch (Exception ex)
        {
            // Un archivo ilegible se da por transmitido (omitido) y la corrida sigue.
            StatusText = "No se pudo reproducir: " + ex.Message;
            DisposeReader();
            FinishCurrent(played: false);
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
            FinishCurrent();
        });
    }

    private void FinishCurrent(bool played = true)
    {
        if (CurrentAudio is not null)
        {
            CurrentAudio.Estado = EstadoTransmitido;
            AudioCompleted?.Invoke(CurrentAudio, played);
        }
        CurrentAudio = null;
        if (IsPlaying && !_disposed) PlayNextPending();
    }

    private void StopCurrent()
    {
        _decirHora.Stop();
        if (_activeSource is not null) _mixer.RemoveSource(_activeSource);
        _activeSource = null;
        DisposeReader();
        if (CurrentAudio is not null && CurrentAudio.Estado == EstadoAlAire) CurrentAudio.Estado = "Pendiente";
        CurrentAudio = null;
    }

    private void DisposeReader()
    {
        _reader?.Dispose();
        _reader = null;
    }

    /// <summary>
    /// Nunca corre en línea: el aviso del mixer llega dentro de su Read. Sin contexto de UI
    /// (pruebas) se usa el pool de hilos.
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
