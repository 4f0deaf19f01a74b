/*
 * Runs one day's program schedule through a dedicated mixer. Loading builds a status row for each
 * event of the viewed day. A 10-second clock tick or a manual command starts an event, which loads
 * the program's segments and plays them one file at a time. While a file plays, a 500 ms timer
 * watches its position: at each marker, and between files, it takes the file out of the mixer and
 * hands the air to the Pautas queue, then resumes or opens the next file when that queue reports
 * it finished. FinishEvent and AbortActiveProgram reset together the active event, program,
 * segment index, pending markers and break flags.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using EvreRia.Core;
using EvreRia.Core.AudioEngine;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels;

/// <summary>
/// Scheduling automático y manual de programas. El audio del programa sale
/// por ScheduleMixer; en cada marcador (y entre archivos) se cede el aire a
/// la cola de Pautas. La bitácora (Transmitido) se escribe en el repositorio.
/// </summary>
public partial class ScheduleViewModel : ObservableObject, IDisposable
{
    private readonly ScheduledProgramRepository _repo;
    private readonly ScheduleMixer _scheduleMixer;
    private readonly AppSettingsService _settings;

    [ObservableProperty] private ScheduleEventRow? _selectedEvent;
    /// <summary>
    /// Kept mutually exclusive with PlayWaitForEnd by the partial change hooks near the end of the
    /// class; both may be false.
    /// </summary>
    [ObservableProperty] private bool _playImmediate;
    [ObservableProperty] private bool _playWaitForEnd;
    /// <summary>
    /// When true, OnClockTick may start events by itself; the value is stored in the app settings.
    /// </summary>
    [ObservableProperty] private bool _isAutomatic;
    [ObservableProperty] private DateOnly _viewDate = DateOnly.FromDateTime(DateTime.Today);
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _panelTitle = "Schedule";

    /// <summary>
    /// Receives the program name when an event starts; FinishEvent passes null.
    /// </summary>
    private Action<string?>? _notifyRelojProgram;
    private ScheduleEventRow? _activeEvent;
    private ScheduledProgram? _activeProgram;
    /// <summary>
    /// Key of the log occurrence, built from the event's start time to the minute (the time part
    /// reads like "14:05"); cleared on finish or abort.
    /// </summary>
    private string? _activeOccurrenceKey;
    /// <summary>
    /// Index into _segments of the file on air; a value equal to _segments.Count means the program
    /// has run out of files.
    /// </summary>
    private int _segmentIndex;
    private AudioFileReader? _activeReader;
    /// <summary>
    /// The chain the mixer returned from AddSource; it is what gets removed, re-added and compared
    /// in OnMixerSourceEnded, never the raw reader.
    /// </summary>
    private ISampleProvider? _activeChain;
    /// <summary>
    /// Sub-range of the current file, 0 before its first marker and increased by one at each marker
    /// reached; it matches the row layout of RebuildPlaybackRows.
    /// </summary>
    private int _currentSubRangeInSegment;
    /// <summary>
    /// Set when the mixer reports the current chain ended, polled by OnMarkerTick, and reset by
    /// DisposeActiveReader so it cannot carry over to the next file.
    /// </summary>
    private bool _activeSourceEnded;
    /// <summary>
    /// True while the Pautas queue has the air during a program; it blocks marker checks,
    /// NextManual and a second removal of the chain.
    /// </summary>
    private bool _inPautasBreak;
    /// <summary>
    /// Tells OnPautasBlocksFinished what to do when the break ends: true opens the next file, false
    /// re-adds the paused chain.
    /// </summary>
    private bool _pautasBreakIsSegmentBoundary;
    private readonly DispatcherTimer _clockTimer;
    private DispatcherTimer? _markerTimer;
    private DispatcherTimer? _titleTimer;
    /// <summary>
    /// Wall-clock start of the program; the title's elapsed time counts Pautas breaks too, not only
    /// audio position.
    /// </summary>
    private DateTime _activeProgramStarted;
    private bool _disposed;
    /// <summary>
    /// Program waiting for Pautas to yield the air before its first file starts.
    /// </summary>
    private ScheduledProgram? _pendingProgramStart;
    /// <summary>
    /// Markers of the current file not yet reached, in ascending position, so only the first one
    /// needs checking.
    /// </summary>
    private List<ScheduledProgramMarker> _pendingMarkers = [];
    /// <summary>
    /// Copy of the program's segments, so clearing it on finish leaves the program's own list
    /// untouched.
    /// </summary>
    private List<ScheduledProgramSegment> _segments = [];

    /// <summary>Eventos del día <see cref="ViewDate"/>.</summary>
    public ObservableCollection<ScheduleEventRow> TodayEvents { get; } = [];

    /// <summary>
    /// Lista plana de rangos reproducibles del programa al aire
    /// (no persistida, se reconstruye por programa).
    /// </summary>
    public ObservableCollection<PlaybackRow> PlaybackRows { get; } = [];

    private PlayerViewModel? _player;

    public ScheduleViewModel(ScheduledProgramRepository repo, ScheduleMixer scheduleMixer, AppSettingsService settings)
    {
        _repo = repo;
        _scheduleMixer = scheduleMixer;
        _settings = settings;
        // Assigned through the backing field, so OnIsAutomaticChanged does not run and the
        // settings are not saved again during construction.
        _isAutomatic = _settings.Settings.ScheduleAutomatico;
        _scheduleMixer.SourceEnded += OnMixerSourceEnded;
        // The 10 s tick combined with the 30 s start window in OnClockTick gives each event about
        // three chances to start automatically.
        _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _clockTimer.Tick += OnClockTick;
        _clockTimer.Start();
    }

    private void OnMixerSourceEnded(object? sender, ISampleProvider ended)
    {
        // Compared by reference, so an end reported for a chain that has already been replaced
        // does not advance the new file.
        if (ended == _activeChain) _activeSourceEnded = true;
    }

    private float _volume = 1f;
    /// <summary>
    /// Volumen de la columna Schedule (fader del ScheduleMixer), 0–1.
    /// No persiste.
    /// </summary>
    public float Volume
    {
        get => _volume;
        set
        {
            // Values outside 0–1 are clamped; a change under 0.001 (say 0.5 to 0.5004) is ignored,
            // which avoids a fader write and a property notification.
            value = Math.Clamp(value, 0f, 1f);
            if (Math.Abs(_volume - value) < 0.001f) return;
            _volume = value;
            _scheduleMixer.Fader = value;
            OnPropertyChanged(nameof(Volume));
        }
    }

    /// <summary>
    /// Medidores VU de la columna Schedule, leídos del ScheduleMixer.
    /// </summary>
    public float LevelL => _scheduleMixer.LevelL;
    /// <summary>
    /// These meter values raise no change notification here; a binding sees new values only when
    /// something re-reads them.
    /// </summary>
    public float LevelR => _scheduleMixer.LevelR;
    public float PeakL => _scheduleMixer.PeakL;
    public float PeakR => _scheduleMixer.PeakR;

    /// <summary>
    /// Hay un archivo del programa al aire cargado.
    /// </summary>
    public bool IsPlaying => _activeReader != null;

    /// <summary>
    /// EQ por banda (dB) y ganancia de entrada del Schedule.
    /// </summary>
    public void SetEq(int bass, int mid, int treble) => _scheduleMixer.SetEq(bass, mid, treble);
    public void SetGain(float gain) => _scheduleMixer.InputGain = gain;

    /// <summary>
    /// The player's TrackEnded is what lets a "wait for end" manual start run once the current song
    /// finishes.
    /// </summary>
    public void SetPlayer(PlayerViewModel player)
    {
        _player = player;
        player.TrackEnded += OnPlayerTrackEnded;
    }

    private PautasPlayerViewModel? _pautas;
    /// <summary>
    /// Must be called before any program can start: StartProgram, OnClockTick and PlayManualAsync
    /// all do nothing while _pautas is null.
    /// </summary>
    public void SetPautas(PautasPlayerViewModel pautas)
    {
        _pautas = pautas;
        pautas.AllBlocksFinished += OnPautasBlocksFinished;
        pautas.AboutToInterruptPlayer += OnAboutToInterruptPlayer;
        pautas.YieldedForSchedule += OnPautasYieldedForSchedule;
        pautas.PropertyChanged += OnPautasPropertyChanged;
    }

    private void OnPautasPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The Pause command is enabled only while the queue has items, so its state is
        // refreshed whenever HasItems changes.
        if (e.PropertyName == nameof(PautasPlayerViewModel.HasItems))
            PauseCommand.NotifyCanExecuteChanged();
    }

    // Avisa al Reloj del programa al aire (null al terminar).
    public void SetRelojDelegate(Action<string?> notify) => _notifyRelojProgram = notify;

    [RelayCommand]
    public async Task LoadAsync()
    {
        // The rows are cleared before the awaits, so the list stays empty until the repository
        // answers.
        TodayEvents.Clear();
        StatusText = "Cargando…";
        try
        {
            List<ScheduledEvent> events = await _repo.GetEventsForDateAsync(ViewDate);

            // The description is fetched once per ProgramId; the duration is still fetched per
            // event, because it is stored on each event.
            var descriptionCache = new Dictionary<int, string?>();
            foreach (ScheduledEvent ev in events)
            {
                ev.ProgramDuration = await _repo.GetProgramDurationAsync(ev.ProgramId);

                // Descripción del programa, cacheada por ProgramId.
                if (!descriptionCache.TryGetValue(ev.ProgramId, out string? desc))
                {
                    ScheduledProgram? p = await _repo.GetProgramAsync(ev.ProgramId);
                    desc = string.IsNullOrWhiteSpace(p?.Description) ? null : p.Description;
                    descriptionCache[ev.ProgramId] = desc;
                }

                // The status comes from the clock at the moment of each row: for an event from
                // 10:00 to 11:00, 10:30 gives on air, 11:05 gives Transmitido, and an end equal to
                // now still counts as on air.
                var now = DateTime.Now;
                var row = new ScheduleEventRow { Event = ev, ProgramDescription = desc };
                if (ev.EndDateTime < now)
                {
                    row.StatusLabel = "Transmitido";
                    row.IsDone = true;
                }
                else if (ev.StartDateTime <= now && now <= ev.EndDateTime)
                {
                    row.StatusLabel = "🔴 Al aire";
                    row.IsOnAir = true;
                }
                else
                {
                    row.StatusLabel = "Pendiente";
                }

                // The running event keeps the labels held in memory, so a program that ran past
                // its scheduled end, or was started by hand, still shows as on air after a reload.
                if (_activeEvent != null && ev.Id == _activeEvent.Event.Id)
                {
                    row.IsOnAir = _activeEvent.IsOnAir;
                    row.IsDone = _activeEvent.IsDone;
                    row.StatusLabel = _activeEvent.StatusLabel;
                }

                TodayEvents.Add(row);
            }

            StatusText = TodayEvents.Count == 0
                ? "Sin programas para hoy"
                : $"{TodayEvents.Count} programa(s) programado(s)";
            // With an event on air, this status replaces the count written just above.
            if (_activeEvent != null)
                StatusText = "🔴 AL AIRE: " + (_activeProgram?.Name ?? _activeEvent.ProgramName);
        }
        catch (Exception ex)
        {
            // A failure leaves in place the rows already added before the exception.
            StatusText = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    public void PreviousDay()
    {
        ViewDate = ViewDate.AddDays(-1);
        // The load is fired without awaiting; ViewDate changes first, so the load reads the new
        // day.
        _ = LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    public void NextDay()
    {
        ViewDate = ViewDate.AddDays(1);
        _ = LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    public void GoToday()
    {
        ViewDate = DateOnly.FromDateTime(DateTime.Today);
        _ = LoadCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Autostart: cada 10 s revisa si hay un evento que acaba de llegar a su
    /// hora y lo dispara (<see cref="StartEventAsync"/>).
    /// </summary>
    private void OnClockTick(object? sender, EventArgs e)
    {
        // Desmarcado = esta columna no arranca nada por sí sola.
        if (!IsAutomatic) return;
        if (_player == null || _pautas == null) return;
        if (_activeEvent != null || _starting) return;
        // Only runs when today is the day on view, because TodayEvents holds the rows of the
        // viewed day.
        if (ViewDate != DateOnly.FromDateTime(DateTime.Today)) return;

        DateTime now = DateTime.Now;
        // Ventana de 30 s desde la hora de inicio; el guard de arriba
        // (_activeEvent/_starting) impide un doble arranque.
        foreach (ScheduleEventRow row in TodayEvents)
        {
            // A reload labels a row on air by its times alone, so the label does not tell whether
            // the event was started; the occurrences already started are kept apart for that.
            if (row.IsDone || _startedOccurrences.Contains((row.Event.Id, row.Event.StartDateTime))) continue;
            // Example: with a start at 14:00:00, a tick at 14:00:25 gives diff 25 and starts the
            // event; a first tick at 14:00:35 gives 35, and this check skips the event.
            double diff = (now - row.Event.StartDateTime).TotalSeconds;
            if (diff >= 0 && diff <= 30)
            {
                // _starting is set before the async start, so later ticks skip while the
                // repository calls are still pending; StartEventAsync clears it in its finally
                // block.
                _starting = true;
                _ = StartEventAsync(row);
                break;
            }
        }
    }

    private async Task StartEventAsync(ScheduleEventRow row)
    {
        try
        {
            ScheduledProgram? program = await _repo.GetProgramAsync(row.Event.ProgramId);
            // A missing program leaves the active state unset; the finally block still releases
            // _starting.
            if (program == null) { StatusText = "Programa no encontrado: " + row.ProgramName; return; }
            program.Segments = await _repo.GetSegmentsWithMarkersAsync(program.Id);
            // Files are sorted by SortOrder and markers by position, because OnMarkerTick checks
            // only the first pending marker and RebuildPlaybackRows expects rising bounds.
            program.Segments = [.. program.Segments.OrderBy(s => s.SortOrder)];
            foreach (ScheduledProgramSegment seg in program.Segments)
                seg.Markers = [.. seg.Markers.OrderBy(m => m.PositionMs)];

            // The active state is set before the log writes are awaited, so ticks and reloads
            // already see an event on air.
            _activeEvent = row;
            _activeProgram = program;
            _startedOccurrences.Add((row.Event.Id, row.Event.StartDateTime));
            row.IsOnAir = true;
            row.IsDone = false;
            row.StatusLabel = "🔴 Al aire";

            // Bitácora: la ocurrencia se identifica por la hora de inicio del evento.
            _activeOccurrenceKey = row.Event.StartDateTime.ToString("yyyy-MM-dd HH:mm");
            // The log entry is created and marked with the time of broadcast before any audio
            // starts.
            await _repo.UpsertBitacoraEventAsync(row.Event.Id, program.Id, program.Name, _activeOccurrenceKey);
            await _repo.MarkEventTransmitidoAsync(row.Event.Id, _activeOccurrenceKey, DateTime.Now);

            _notifyRelojProgram?.Invoke(program.Name);
            // The start time is set before StartTitleTimer, because that method draws the title at
            // once from this value.
            _activeProgramStarted = DateTime.Now;
            StartTitleTimer();

            StartProgram(program);
            StatusText = "🔴 AL AIRE: " + program.Name;
            // The reload keeps the on-air labels set above through the active-event override in
            // LoadAsync.
            _ = LoadCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            StatusText = "Error al iniciar '" + row.ProgramName + "': " + ex.Message;
            // Undoes whatever the start got to: player interrupted, Pautas in program mode, title
            // timer, file in the mixer, the Reloj notice and the row on air.
            AbortActiveProgram();
            _notifyRelojProgram?.Invoke(null);
            row.StatusLabel = "❌ Error";
        }
        finally
        {
            _starting = false;
        }
    }

    private void StartProgram(ScheduledProgram program)
    {
        if (_pautas == null) return;
        // The player gives up the air first; Pautas is then flagged so it knows a program is
        // active.
        _player?.InterruptForSchedule();
        _pautas.IsScheduledProgramActive = true;
        // Si Pautas está sonando, se le pide ceder el aire y el programa
        // arranca cuando avisa YieldedForSchedule.
        if (_pautas.IsPlaying)
        {
            _pendingProgramStart = program;
            _pautas.YieldForSchedule();
            return;
        }
        ContinueStartProgram(program);
    }

    /// <summary>Pautas ya cedió el aire: arranca el programa que estaba esperando.</summary>
    private void OnPautasYieldedForSchedule()
    {
        if (_pendingProgramStart == null) return;
        // The pending program is cleared before it starts, so a repeated yield notification cannot
        // start it twice.
        ScheduledProgram p = _pendingProgramStart;
        _pendingProgramStart = null;
        ContinueStartProgram(p);
    }

    private void ContinueStartProgram(ScheduledProgram program)
    {
        // A program without files is closed at once and logged as finished.
        if (program.Segments.Count == 0) { StatusText = "El programa no tiene archivos."; FinishEvent(); return; }
        _segments = [.. program.Segments];
        _segmentIndex = 0;
        RebuildPlaybackRows();
        PlayCurrentSegment();
    }

    private void PlayCurrentSegment()
    {
        // Running past the last file ends the event; every other path of this method opens a file.
        if (_segmentIndex >= _segments.Count) { FinishEvent(); return; }
        ScheduledProgramSegment seg = _segments[_segmentIndex];
        // Missing files are skipped recursively; if none of the remaining files exists, the index
        // reaches the end and the event finishes.
        if (!File.Exists(seg.FilePath))
        {
            // Archivo inexistente: se salta al siguiente.
            _segmentIndex++;
            PlayCurrentSegment();
            return;
        }

        // The previous reader leaves the mixer before a new one is opened, so only one program
        // file feeds the mixer at a time.
        DisposeActiveReader();
        _activeReader = new AudioFileReader(seg.FilePath);
        _activeChain = _scheduleMixer.AddSource(_activeReader);

        // A copy, because OnMarkerTick removes markers as they are reached; RestartManual copies
        // them again.
        _pendingMarkers = [.. seg.Markers];
        _currentSubRangeInSegment = 0;
        StartMarkerTimer();
        UpdateCurrentPlaybackRow();
        StatusText = _segments.Count > 1 && _activeProgram != null
            ? $"🔴 {_activeProgram.Name} — Archivo {_segmentIndex + 1}/{_segments.Count}"
            : "🔴 " + (_activeProgram?.Name ?? seg.Title);
    }

    /// <summary>
    /// Quita el reader activo del mixer y lo libera. No finaliza el programa.
    /// </summary>
    private void DisposeActiveReader()
    {
        if (_activeChain != null)
        {
            // The chain leaves the mixer before the reader under it is disposed.
            _scheduleMixer.RemoveSource(_activeChain);
            _activeChain = null;
        }
        _activeReader?.Dispose();
        _activeReader = null;
        // Reset here so an end reported for the old file cannot advance the next one.
        _activeSourceEnded = false;
    }

    /// <summary>
    /// Genera la lista de rangos del programa — archivos en orden,
    /// marcadores en orden.
    /// </summary>
    private void RebuildPlaybackRows()
    {
        PlaybackRows.Clear();
        for (int segIdx = 0; segIdx < _segments.Count; segIdx++)
        {
            ScheduledProgramSegment seg = _segments[segIdx];
            // Bounds are 0, each marker, then the duration: a 600000 ms file with markers at
            // 120000 and 300000 gives rows 00:00-02:00, 02:01-05:00 and 05:01-10:00.
            var bounds = new List<long> { 0 };
            bounds.AddRange(seg.Markers.Select(m => m.PositionMs));
            bounds.Add(seg.DurationMs);
            // Each file yields markers+1 rows, the same count UpdateCurrentPlaybackRow assumes
            // when it walks the flat list.
            for (int i = 0; i < bounds.Count - 1; i++)
            {
                // El primer rango empieza en 0; los siguientes se muestran
                // 1 s después del marcador que los abre.
                TimeSpan start = i == 0
                    ? TimeSpan.FromMilliseconds(bounds[0])
                    : TimeSpan.FromMilliseconds(bounds[i]) + TimeSpan.FromSeconds(1);
                TimeSpan end = TimeSpan.FromMilliseconds(bounds[i + 1]);
                PlaybackRows.Add(new PlaybackRow
                {
                    Title = seg.Title,
                    RangeText = Fmt(start) + "-" + Fmt(end),
                    SegmentIndex = segIdx,
                });
            }
        }
    }

    private void UpdateCurrentPlaybackRow()
    {
        // flat is the first row of file s: if file 0 has two markers it fills rows 0–2, so file 1
        // with sub-range 1 is row 4.
        int flat = 0;
        for (int s = 0; s < _segments.Count; s++)
        {
            int ranges = _segments[s].Markers.Count + 1;
            for (int r = 0; r < ranges; r++)
            {
                bool current = s == _segmentIndex && r == _currentSubRangeInSegment;
                // The bounds check covers a list cleared or rebuilt with fewer rows.
                if (flat + r < PlaybackRows.Count) PlaybackRows[flat + r].IsCurrent = current;
            }
            flat += ranges;
        }
    }

    private void StartMarkerTimer()
    {
        // Stopping first ensures a single timer and handler per file.
        StopMarkerTimer();
        // At 500 ms, a marker fires up to about half a second after its position.
        _markerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _markerTimer.Tick += OnMarkerTick;
        _markerTimer.Start();
    }

    private void StopMarkerTimer()
    {
        if (_markerTimer == null) return;
        _markerTimer.Stop();
        _markerTimer.Tick -= OnMarkerTick;
        _markerTimer = null;
    }

    private void OnMarkerTick(object? sender, EventArgs e)
    {
        if (_pautas == null || _activeReader == null) return;
        // While the queue has the air, the chain is out of the mixer, so neither markers nor end
        // of file are checked.
        if (_inPautasBreak) return; // ya hay una pausa de marcador en curso — no reentrar

        // Fin del archivo (el mixer avisó SourceEnded, o CurrentTime alcanzó
        // TotalTime) -> siguiente archivo.
        if (_activeSourceEnded || _activeReader.CurrentTime >= _activeReader.TotalTime)
        {
            AdvanceToNextSegment();
            return;
        }

        if (_pendingMarkers.Count == 0) return;
        double now = _activeReader.CurrentTime.TotalSeconds;
        // Marker positions are milliseconds; the reader's time is compared in seconds, so 90500 ms
        // fires once CurrentTime reaches 90.5 s.
        double next = _pendingMarkers[0].PositionMs / 1000.0;
        if (now < next) return;

        // The marker is removed before the break, so each marker fires only once per play-through.
        _pendingMarkers.RemoveAt(0);
        _currentSubRangeInSegment++;
        UpdateCurrentPlaybackRow();

        // Marcador alcanzado: se saca el archivo del mixer mientras suena la
        // cola de Pautas; al terminar (OnPautasBlocksFinished) se vuelve a añadir.
        _inPautasBreak = true;
        _pautasBreakIsSegmentBoundary = false;
        // The reader is not disposed, so re-adding the chain later resumes the file where it
        // stopped.
        if (_activeChain != null) _scheduleMixer.RemoveSource(_activeChain);

        if (_pautas.HasItems)
        {
            _pautas.PlayCommand.Execute(null); // corrida de pautas normal
        }
        else
        {
            // Sin cola: volver a añadir el archivo tal cual estaba.
            _inPautasBreak = false;
            if (_activeChain != null) _scheduleMixer.ReAddSource(_activeChain);
        }
    }

    /// <summary>
    /// Evita arrancar dos eventos a la vez (autostart vs. arranque manual).
    /// </summary>
    private bool _starting;

    /// <summary>
    /// Occurrences (event Id and start) started in this session, so the clock tick does not start
    /// again one that was stopped or finished inside its start window.
    /// </summary>
    private readonly HashSet<(int, DateTime)> _startedOccurrences = [];

    /// <summary>
    /// Event queued in "wait for end" mode; it starts when the player's track ends, a Pautas run
    /// ends, or the program on air finishes.
    /// </summary>
    private ScheduleEventRow? _pendingManualStart;

    private void OnPlayerTrackEnded()
    {
        // The handler runs on the UI dispatcher, where the rows, timers and mixer calls of this
        // class are used.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            if (_activeEvent == null) TryStartPendingManual();
        });
    }

    /// <summary>
    /// Fin del archivo en curso: si quedan archivos, suena la cola de Pautas
    /// entre uno y otro (o sigue directo si no hay cola); si no, finaliza
    /// el programa.
    /// </summary>
    private void AdvanceToNextSegment()
    {
        // The timer and reader go first, so during a break between files no file is loaded and
        // OnMarkerTick returns at once.
        StopMarkerTimer();
        DisposeActiveReader();

        _segmentIndex++;
        if (_segmentIndex < _segments.Count)
        {
            if (_pautas != null && _pautas.HasItems)
            {
                _inPautasBreak = true;
                // A boundary break opens the next file at its start instead of re-adding a chain.
                _pautasBreakIsSegmentBoundary = true;
                _pautas.PlayCommand.Execute(null);
            }
            else
            {
                PlayCurrentSegment(); // sin cola: stream completo seguido
            }
        }
        else
        {
            FinishEvent();
        }
    }

    private void OnPautasBlocksFinished()
    {
        // A queue run that was not a schedule break is still a point where a queued manual start
        // may begin.
        if (_activeEvent == null || !_inPautasBreak)
        {
            TryStartPendingManual();
            return;
        }
        _inPautasBreak = false;
        if (_pautasBreakIsSegmentBoundary)
            PlayCurrentSegment();
        else if (_activeChain != null)
            _scheduleMixer.ReAddSource(_activeChain);
    }

    /// <summary>
    /// Pautas está por sonar: se saca del mixer el archivo del programa al
    /// aire hasta que termine su bloque.
    /// </summary>
    private void OnAboutToInterruptPlayer()
    {
        // Only acts while a file is loaded; between files or with nothing on air there is no chain
        // to take out.
        if (_activeEvent == null || _activeReader == null) return;
        // A break already started by a marker has already removed the chain, so it is not removed
        // twice.
        if (_inPautasBreak) return;

        _inPautasBreak = true;
        _pautasBreakIsSegmentBoundary = false;
        if (_activeChain != null) _scheduleMixer.RemoveSource(_activeChain);
    }

    /// <summary>
    /// Cierre del programa al aire (fin natural y Stop manual) — idempotente:
    /// si ya no hay programa al aire, no hace nada.
    /// </summary>
    private void FinishEvent()
    {
        // Returning here makes a second call harmless, for example a manual stop right after a
        // natural end.
        if (_activeEvent == null) return;

        _activeEvent.IsOnAir = false;
        _activeEvent.IsDone = true;
        _activeEvent.StatusLabel = "✅ Transmitido";
        // Pautas and the player are released from program mode before the state below is cleared.
        if (_pautas != null) _pautas.IsScheduledProgramActive = false;
        _player?.OnScheduleFinished();
        _pendingProgramStart = null;

        StopMarkerTimer();
        DisposeActiveReader();
        _pendingMarkers.Clear();
        _segments.Clear();
        PlaybackRows.Clear();
        _segmentIndex = 0;
        _currentSubRangeInSegment = 0;
        _inPautasBreak = false;
        _pautasBreakIsSegmentBoundary = false;
        _activeOccurrenceKey = null;
        // The name is read before the program and event are cleared.
        string name = _activeProgram?.Name ?? _activeEvent.ProgramName;
        StatusText = "✅ Finalizado: " + name;
        _activeProgram = null;
        _activeEvent = null;
        StopTitleTimer();
        PanelTitle = "Schedule";
        _notifyRelojProgram?.Invoke(null);

        // The reload re-labels the rows; the event just finished is no longer active, so it takes
        // its status from its times.
        _ = LoadCommand.ExecuteAsync(null);
        TryStartPendingManual();
    }

    /// <summary>
    /// Pause needs a non-empty queue, because all it does is run Pautas.
    /// </summary>
    private bool CanPause => _pautas?.HasItems ?? false;

    [RelayCommand(CanExecute = nameof(CanPause))]
    private void Pause()
    {
        // Con programa al aire, el archivo queda en pausa de marcador
        // mientras suena la cola de Pautas.
        if (_activeEvent != null && !_inPautasBreak)
        {
            _inPautasBreak = true;
            _pautasBreakIsSegmentBoundary = false;
            // As at a marker: with the break already flagged, OnAboutToInterruptPlayer leaves the
            // chain alone, so it is taken out here and re-added when the queue finishes.
            if (_activeChain != null) _scheduleMixer.RemoveSource(_activeChain);
        }
        _pautas?.PlayCommand.Execute(null);
    }

    // --- Reproducción manual ---

    [RelayCommand]
    private async Task PlayManualAsync()
    {
        if (SelectedEvent == null || _pautas == null) return;
        // Pressing play on the event already on air does nothing.
        if (_activeEvent != null && _activeEvent == SelectedEvent) return;

        if (PlayImmediate)
        {
            // Immediate mode drops the current program without marking it broadcast and discards
            // any queued manual start.
            if (_activeEvent != null) AbortActiveProgram();
            _pendingManualStart = null;
            // Set before the awaited start, just as the clock tick does, so the tick cannot start
            // a second event meanwhile.
            _starting = true;
            await StartEventAsync(SelectedEvent);
        }
        else
        {
            // "Wait for end" refuses while a program is on air; it only queues an event for when
            // the player's song finishes.
            if (_activeEvent != null)
            {
                StatusText = "Ya hay un programa al aire — usa 'Inmediato' para interrumpirlo.";
                return;
            }
            _pendingManualStart = SelectedEvent;
            StatusText = "⏳ '" + SelectedEvent.ProgramName + "' iniciará al terminar la canción actual.";
        }
    }

    [RelayCommand]
    private async Task StopManualAsync()
    {
        // The queued start is cleared first, so the TryStartPendingManual inside FinishEvent does
        // not start it.
        _pendingManualStart = null;
        if (_activeEvent != null) FinishEvent(); // único cierre — sin esto se quedaba al aire en la bitácora

        // Cancela los eventos vencidos, recarga la lista y arranca el
        // pendiente que todavía esté en su rango de emisión.
        await PurgeStaleAndAutoStartAsync();
    }

    private async Task PurgeStaleAndAutoStartAsync()
    {
        // Purging and auto-start apply only while today is on view, since the matching row is
        // looked up in TodayEvents.
        if (ViewDate != DateOnly.FromDateTime(DateTime.Today)) return;
        var stale = await _repo.GetStalePendingEventsAsync();
        if (stale.Count == 0) return;
        // Durations are filled first, because the filters below compare each event's end time.
        foreach (ScheduledEvent ev in stale) ev.ProgramDuration = await _repo.GetProgramDurationAsync(ev.ProgramId);

        DateTime now = DateTime.Now;
        List<ScheduledEvent> toCancel = [.. stale.Where(ev => ev.EndDateTime < now)];
        if (toCancel.Count > 0) await _repo.CancelStaleEventsAsync(toCancel);

        // Of the stale events still inside their window, the earliest start wins: with events at
        // 10:00 and 10:30 both unfinished, the 10:00 one starts.
        ScheduledEvent? dueNow = stale.Where(ev => ev.EndDateTime >= now)
            .OrderBy(ev => ev.StartDateTime).FirstOrDefault();

        // The reload comes before the lookup so the row for dueNow exists in TodayEvents.
        await LoadCommand.ExecuteAsync(null);

        // Re-checked after the awaits, since an event may have started while they ran.
        if (dueNow != null && _activeEvent == null && !_starting)
        {
            var row = TodayEvents.FirstOrDefault(r => r.Event.Id == dueNow.Id);
            if (row != null)
            {
                _starting = true;
                _ = StartEventAsync(row);
            }
        }
    }

    [RelayCommand]
    private void NextManual()
    {
        // Salta al siguiente archivo del programa al aire; durante una
        // pausa de Pautas no hace nada.
        if (_activeEvent == null || _inPautasBreak) return;
        // Uses the same path as a natural end, so a Pautas break between files still happens when
        // the queue has items.
        AdvanceToNextSegment();
    }

    [RelayCommand]
    private void RestartManual()
    {
        // Reinicia el archivo en curso desde el principio, con todos sus
        // marcadores pendientes otra vez. No-op si no hay nada al aire.
        if (_activeEvent == null || _activeReader == null || _segmentIndex >= _segments.Count) return;

        // Rewinding the reader, resetting the sub-range and restoring every marker together keep
        // markers and row highlight in step.
        _activeReader.CurrentTime = TimeSpan.Zero;
        _currentSubRangeInSegment = 0;
        _pendingMarkers = [.. _segments[_segmentIndex].Markers];
        UpdateCurrentPlaybackRow();
    }

    /// <summary>Interrumpe el programa en marcha sin escribir "Transmitido" — base del modo Inmediato.</summary>
    private void AbortActiveProgram()
    {
        // Unlike FinishEvent, this leaves the "Transmitido" label, the Reloj notice, the status
        // text and the reload untouched.
        StopMarkerTimer();
        DisposeActiveReader();
        _pendingMarkers.Clear();
        _segments.Clear();
        PlaybackRows.Clear();
        _segmentIndex = 0;
        _currentSubRangeInSegment = 0;
        _inPautasBreak = false;
        _pautasBreakIsSegmentBoundary = false;
        if (_activeEvent != null)
        {
            _activeEvent.IsOnAir = false;
            _activeEvent.IsDone = true;
        }
        if (_pautas != null) _pautas.IsScheduledProgramActive = false;
        _player?.OnScheduleFinished();
        _pendingProgramStart = null;
        _activeOccurrenceKey = null;
        _activeProgram = null;
        _activeEvent = null;
        StopTitleTimer();
        PanelTitle = "Schedule";
    }

    private void TryStartPendingManual()
    {
        if (_pendingManualStart == null) return;
        if (_activeEvent != null) return;
        // While Pautas is playing the start waits; the end of that run calls this method again
        // through OnPautasBlocksFinished.
        if (_pautas?.IsPlaying ?? false) return;
        ScheduleEventRow row = _pendingManualStart;
        _pendingManualStart = null;
        // Same guard as the clock tick, cleared by StartEventAsync when it ends.
        _starting = true;
        _ = StartEventAsync(row);
    }

    // --- Título del panel: "Schedule — [Nombre] + tiempo corrido − tiempo restante" ---

    private void StartTitleTimer()
    {
        StopTitleTimer();
        _titleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _titleTimer.Tick += OnTitleTick;
        _titleTimer.Start();
        // One tick is run at once, so the title shows the program without waiting a second.
        OnTitleTick(null, EventArgs.Empty);
    }

    private void StopTitleTimer()
    {
        if (_titleTimer == null) return;
        _titleTimer.Stop();
        _titleTimer.Tick -= OnTitleTick;
        _titleTimer = null;
    }

    private void OnTitleTick(object? sender, EventArgs e)
    {
        if (_activeProgram == null || _activeEvent == null) return;
        // Example: with a duration of 1:00:00 and 12:30 elapsed, the title shows +12:30 −47:30 /
        // 1:00:00; past the duration, the remainder stays at 00:00.
        TimeSpan total = _activeEvent.Event.ProgramDuration;
        TimeSpan elapsed = DateTime.Now - _activeProgramStarted;
        TimeSpan remaining = total - elapsed;
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        // "+" = transcurrido, "−" = restante.
        PanelTitle = $"Schedule — 🔴 {_activeProgram.Name}   +{Fmt(elapsed)}  −{Fmt(remaining)}  / {Fmt(total)}";
    }

    private static string Fmt(TimeSpan t)
    {
        // Negative spans show as zero; 3725 s gives "1:02:05" and 125 s gives "02:05".
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes:00}:{t.Seconds:00}";
    }

    partial void OnPlayImmediateChanged(bool value)
    {
        // Turning one mode on turns the other off; turning one off leaves the other as it was.
        if (value) PlayWaitForEnd = false;
    }

    partial void OnPlayWaitForEndChanged(bool value)
    {
        if (value) PlayImmediate = false;
    }

    partial void OnIsAutomaticChanged(bool value)
    {
        // The change is stored in the settings and saved right away.
        _settings.Settings.ScheduleAutomatico = value;
        _settings.SaveQuiet();
    }

    public void Dispose()
    {
        // The flag makes a second Dispose do nothing.
        if (_disposed) return;
        _disposed = true;
        _clockTimer.Stop();
        _clockTimer.Tick -= OnClockTick;
        _scheduleMixer.SourceEnded -= OnMixerSourceEnded;
        StopMarkerTimer();
        StopTitleTimer();
        DisposeActiveReader();
        // Handlers are removed from the player and Pautas, so neither keeps calling into this
        // object.
        if (_player != null) _player.TrackEnded -= OnPlayerTrackEnded;
        if (_pautas != null)
        {
            _pautas.AllBlocksFinished -= OnPautasBlocksFinished;
            _pautas.AboutToInterruptPlayer -= OnAboutToInterruptPlayer;
            _pautas.YieldedForSchedule -= OnPautasYieldedForSchedule;
            _pautas.PropertyChanged -= OnPautasPropertyChanged;
        }
        GC.SuppressFinalize(this);
    }
}
