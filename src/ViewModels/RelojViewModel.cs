/*
 * Drives a clock panel and the on-air stream title, auto-starts due ad blocks, and keeps the
 * licence state current. A one-second dispatcher timer refreshes the clock text and, once per
 * minute, loads the oldest pending ad block into an empty queue and plays it if it is due. Every
 * change to an on-air toggle or text is saved to settings and rebuilds the title, which is pushed
 * through the stream-title delegate. A second timer revalidates the licence every 6 to 12 hours,
 * and each state change is marshalled to the UI thread to update the status text and edit lock. An
 * unlinked licence shuts the app down. The host must call SetPautas, SetPlayer and the delegate
 * setters before ad automation can act.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreRia.Core;
using EvreRia.Core.Licensing;
using System.Windows.Threading;

namespace EvreRia.ViewModels;

public partial class RelojViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Ticks every second on the UI thread and drives both the clock text and the per-minute ad
    /// check.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private readonly AppSettingsService _settings;
    private readonly LicenseService? _license;
    private bool _disposed;
    private DispatcherTimer? _licenseTimer;
    /// <summary>
    /// Source of the random 6–12 hour spacing between scheduled licence checks.
    /// </summary>
    private readonly Random _randomLicencia = new Random();

    [ObservableProperty] private string _licenseStatusText = "";
    [ObservableProperty] private bool _isEdicionBloqueadaPorLicencia;
    /// <summary>
    /// Ensures the unlink warning and shutdown run at most once, even if the state is reported
    /// again.
    /// </summary>
    private bool _desvinculacionNotificada;

    public event Action<LicenseState>? LicenseStatusChanged;
    /// <summary>
    /// The licence pass-throughs below all yield null when no licence service was supplied.
    /// </summary>
    public LicenseState? EstadoLicenciaActual => _license?.CurrentState;
    public int? DiasRestantesLicencia => _license?.DiasRestantes;
    public DateTime? FechaVencimiento => _license?.FechaVencimiento;
    public string UrlSitioLicencia => "https://registro.example/EvreRia/registro/index.php";
    public string? NombreTitularLicencia => _license?.NombreTitular;
    public string? NickTitularLicencia => _license?.NickTitular;
    public string? InstallationId => _license?.InstallationId;

    [ObservableProperty] private string _clockText = DateTime.Now.ToString("HH:mm:ss");
    [ObservableProperty] private string _dayText = DateTime.Now.ToString("dddd").ToUpper();
    [ObservableProperty] private string _dateText = DateTime.Now.ToString("d 'de' MMMM 'de' yyyy");
    [ObservableProperty] private bool _showNombreEstacion;
    [ObservableProperty] private bool _showNombrePrograma;
    [ObservableProperty] private bool _showNombreCancion;
    [ObservableProperty] private bool _textoAlAireEnabled;
    [ObservableProperty] private string _textoAlAire = string.Empty;
    [ObservableProperty] private string _nowStreamingText = "— —";
    [ObservableProperty] private bool _isAutomaticoPautas;

    private PautasPlayerViewModel? _pautas;
    private PlayerViewModel? _player;
    private string _currentSongTitle = string.Empty;
    private string _currentProgramName = string.Empty;
    private string _scheduleActiveName = string.Empty;
    private Action<string>? _updateStreamTitle;
    private Func<Task<Data.Models.PautaBlock?>>? _getOldestPendingBlock;
    private Func<Data.Models.PautaBlock, Task>? _upsertBitacoraBlock;
    /// <summary>
    /// Holds the minute of the day (hour*60+minute) that last triggered an ad check; starting at -1
    /// lets the first eligible minute fire.
    /// </summary>
    private int _lastFiredMinute = -1;

    public RelojViewModel(AppSettingsService settings, LicenseService? license = null)
    {
        _settings = settings;
        _license = license;
        // Copies the saved on-air options into the backing fields rather than the properties, so
        // the generated change hooks, and with them SaveOnAire, do not run during construction.
        var o = _settings.Settings.OnAire;
        _showNombreEstacion = o.NombreEstacion;
        _showNombrePrograma = o.NombrePrograma;
        _showNombreCancion = o.NombreCancion;
        _textoAlAireEnabled = o.TextoEnabled;
        _textoAlAire = o.Texto;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
        _timer.Start();
        RecomputeStreamingText();

        if (_license is not null)
        {
            _license.StateChanged += OnLicenseStateChanged;
            // Applies the current state right away, so an already unlinked licence shuts the app
            // down from the constructor.
            ActualizarTextoLicencia(_license.CurrentState);
            ManejarDesvinculacion(_license.CurrentState);
            IniciarTimerLicencia();
        }
    }

    private void IniciarTimerLicencia()
    {
        // The interval is chosen before Start, and again on every tick before validating, so each
        // check is followed by a fresh random 6–12 hour wait.
        _licenseTimer = new DispatcherTimer();
        ProgramarProximaValidacionLicencia();
        _licenseTimer.Tick += async (_, _) =>
        {
            ProgramarProximaValidacionLicencia();
            await EjecutarValidacionLicenciaAsync();
        };
        _licenseTimer.Start();
    }

    private void ProgramarProximaValidacionLicencia()
    {
        // The upper bound is exclusive, so the wait is a whole number of hours from 6 to 12.
        var horasAleatorias = _randomLicencia.Next(6, 13);
        _licenseTimer!.Interval = TimeSpan.FromHours(horasAleatorias);
    }

    /// <summary>Al arrancar, valida la licencia si no hay una validación exitosa previa
    /// o si la última tiene más de 12h.</summary>
    public async Task RunLicenseStartupCheckAsync()
    {
        if (_license is null) return;

        var ultima = _license.UltimaValidacionExitosaUtc;
        // Validates when no successful check has ever been recorded, or the last one is older than
        // 12 hours; otherwise startup relies on the scheduled timer.
        if (!ultima.HasValue || DateTime.UtcNow - ultima.Value > TimeSpan.FromHours(12))
        {
            await EjecutarValidacionLicenciaAsync();
        }
    }

    /// <summary>Revalida la licencia bajo demanda (botón manual). No arranca ni reinicia el timer horario.</summary>
    [RelayCommand]
    public async Task RevalidarLicenciaAsync()
    {
        await EjecutarValidacionLicenciaAsync();
    }

    /// <summary>Se dispara al terminar cualquier intento de heartbeat (manual o programado),
    /// con éxito o fallido.</summary>
    public event Action? LicenseHeartbeatCompleted;

    private async Task EjecutarValidacionLicenciaAsync()
    {
        if (_license is null) return;
        try
        {
            // Limits a validation attempt to 30 seconds; a timeout surfaces as an exception and is
            // handled by the catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var r = await _license.ValidarAsync(cts.Token).ConfigureAwait(false);
            // Both an unsuccessful result and any exception fall back to evaluating the offline
            // grace period.
            if (!r.Exito) _license.EvaluarGraciaOffline();
        }
        catch
        {
            // Any exception, including cancellation, is treated as a failed attempt rather than
            // propagated.
            _license.EvaluarGraciaOffline();
        }
        finally
        {
            // Corre también ante fallo o timeout.
            System.Windows.Application.Current?.Dispatcher.Invoke(() => LicenseHeartbeatCompleted?.Invoke());
        }
    }

    private void OnLicenseStateChanged(LicenseState estado)
    {
        // Runs the handlers on the dispatcher, so bound properties and listeners update on the UI
        // thread whichever thread raised the event.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            ActualizarTextoLicencia(estado);
            LicenseStatusChanged?.Invoke(estado);
            ManejarDesvinculacion(estado);
        });
    }

    private void ActualizarTextoLicencia(LicenseState estado)
    {
        LicenseStatusText = estado switch
        {
            LicenseState.Trial => "Demo",
            LicenseState.Activa => "Licencia",
            LicenseState.Restringida => "Licencia (restringida)",
            LicenseState.Vencida => "Vencida",
            LicenseState.SinConexionGracia => "Demo/Licencia (sin conexión)",
            LicenseState.Bloqueada => "Sin validar",
            LicenseState.Desvinculada => "Desvinculada",
            _ => ""
        };
        // Editing is locked for the Restringida, Vencida, Bloqueada and Desvinculada states.
        // Trial, Activa and the offline-grace state leave it open.
        IsEdicionBloqueadaPorLicencia = estado is LicenseState.Restringida or LicenseState.Vencida or
                                        LicenseState.Bloqueada or LicenseState.Desvinculada;
    }

    private void ManejarDesvinculacion(LicenseState estado)
    {
        if (estado != LicenseState.Desvinculada || _desvinculacionNotificada) return;
        _desvinculacionNotificada = true;
        // Blocks on a modal warning, then forgets the local installation and shuts the application
        // down.
        System.Windows.MessageBox.Show(
            (_license?.UltimoMensaje ?? "Esta licencia ha sido desvinculada.") +
            "\n\nAl volver a abrir la app, deberás iniciar sesión de nuevo.",
            "Licencia desvinculada",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);
        _license?.OlvidarInstalacionLocal();
        System.Windows.Application.Current?.Shutdown();
    }

    private void SaveOnAire()
    {
        // All five options are written back together whichever one changed, followed by a quiet
        // save and a title rebuild.
        var o = _settings.Settings.OnAire;
        o.NombreEstacion = ShowNombreEstacion;
        o.NombrePrograma = ShowNombrePrograma;
        o.NombreCancion = ShowNombreCancion;
        o.TextoEnabled = TextoAlAireEnabled;
        o.Texto = TextoAlAire;
        _settings.SaveQuiet();
        RecomputeStreamingText();
    }

    partial void OnShowNombreEstacionChanged(bool value) => SaveOnAire();
    partial void OnShowNombreProgramaChanged(bool value) => SaveOnAire();
    partial void OnShowNombreCancionChanged(bool value) => SaveOnAire();
    partial void OnTextoAlAireEnabledChanged(bool value) => SaveOnAire();
    partial void OnTextoAlAireChanged(string value) => SaveOnAire();

    public void SetStreamTitleDelegate(Action<string> update) => _updateStreamTitle = update;

    public void UpdateSongTitle(string title)
    {
        _currentSongTitle = title;
        RecomputeStreamingText();
    }

    public void UpdateProgramName(string name)
    {
        _currentProgramName = name;
        RecomputeStreamingText();
    }

    public void UpdateScheduleProgram(string name)
    {
        _scheduleActiveName = name ?? string.Empty;
        RecomputeStreamingText();
    }

    /// <summary>
    /// Joins the enabled parts with " | " in a fixed order: station, program, then one of ad break,
    /// scheduled program or song, then custom text. For example, station "Radio X", program
    /// "Mañanas" and custom text "Hola" during an ad block give "Radio X | Mañanas | Pauta
    /// comercial | Hola".
    /// </summary>
    private void RecomputeStreamingText()
    {
        var parts = new List<string>();
        if (ShowNombreEstacion)
        {
            var stationName = _settings.Settings.StationName;
            if (!string.IsNullOrWhiteSpace(stationName)) parts.Add(stationName);
        }
        if (ShowNombrePrograma && !string.IsNullOrWhiteSpace(_currentProgramName)) parts.Add(_currentProgramName);
        if (ShowNombreCancion)
        {
            // A playing ad block outranks the scheduled program name, which in turn outranks the
            // current song title.
            if (_pautas?.IsPlaying ?? false) parts.Add("Pauta comercial");
            else if (!string.IsNullOrWhiteSpace(_scheduleActiveName)) parts.Add(_scheduleActiveName);
            else if (!string.IsNullOrWhiteSpace(_currentSongTitle)) parts.Add(_currentSongTitle);
        }
        if (TextoAlAireEnabled && !string.IsNullOrWhiteSpace(TextoAlAire)) parts.Add(TextoAlAire);

        // Shows "— —" when nothing applies, and that placeholder is also sent to the stream.
        NowStreamingText = parts.Count > 0 ? string.Join(" | ", parts) : "— —";
        _updateStreamTitle?.Invoke(NowStreamingText);
    }

    public void SetPautas(PautasPlayerViewModel pautas)
    {
        _pautas = pautas;
        // Turning automatic mode on triggers an immediate refresh instead of waiting for the next
        // minute. A change in playing state rebuilds the title so the ad-break label appears or
        // clears.
        pautas.PropertyChanged += OnPautasPropertyChanged;
        IsAutomaticoPautas = pautas.IsAutomatic;
    }

    private void OnPautasPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not PautasPlayerViewModel pautas) return;
        if (e.PropertyName == nameof(PautasPlayerViewModel.IsAutomatic))
        {
            IsAutomaticoPautas = pautas.IsAutomatic;
            if (pautas.IsAutomatic) _ = RefreshQueueAndMaybePlayAsync(DateTime.Now);
            return;
        }
        if (e.PropertyName == nameof(PautasPlayerViewModel.IsPlaying))
        {
            RecomputeStreamingText();
        }
    }

    public void SetPlayer(PlayerViewModel player)
    {
        _player = player;
        player.TrackEnded += OnPlayerTrackEnded;
    }

    /// <summary>
    /// In non-exact mode a due block waits for the current track to end, then starts here if
    /// nothing else is playing or scheduled.
    /// </summary>
    private void OnPlayerTrackEnded()
    {
        if (_pautas is null) return;
        if (_pautas.IsScheduledProgramActive) return;
        if (!_pautas.IsAutomatic || _pautas.IsExact) return;
        if (_pautas.IsPlaying || !_pautas.HasItems) return;
        if (!IsBlockDue(_pautas.CurrentBlock, DateTime.Now)) return;
        _pautas.PlayAutomatic();
    }

    public Task RunStartupCatchUpIfNeededAsync()
    {
        return RefreshQueueAndMaybePlayAsync(DateTime.Now);
    }

    public Task RefreshPendingPautasAsync()
    {
        return RefreshQueueAndMaybePlayAsync(DateTime.Now);
    }

    public void SetPautasDelegates(Func<Task<Data.Models.PautaBlock?>> getOldestPending, Func<Data.Models.PautaBlock, Task> upsertBitacoraBlock)
    {
        _getOldestPendingBlock = getOldestPending;
        _upsertBitacoraBlock = upsertBitacoraBlock;
    }

    private void OnTick(object? sender, EventArgs e)
    {
        var now = DateTime.Now;
        ClockText = now.ToString("HH:mm:ss");
        DayText = now.ToString("dddd").ToUpper();
        DateText = now.ToString("d 'de' MMMM 'de' yyyy");

        // Only ticks at seconds 0–2 can start a check, and the minute key stops a second check
        // within the same minute. For example, 14:05:00 and 14:05:01 both give 845, so only the
        // first one fires.
        if (now.Second <= 2)
        {
            var minute = now.Hour * 60 + now.Minute;
            if (minute != _lastFiredMinute)
            {
                _lastFiredMinute = minute;
                // Runs fire-and-forget so the clock tick never waits on the database.
                _ = RefreshQueueAndMaybePlayAsync(now);
            }
        }
    }

    private async Task RefreshQueueAndMaybePlayAsync(DateTime now)
    {
        if (_pautas is null) return;

        // A new block is fetched only when the queue is empty and the user is not browsing blocks
        // by hand, so a loaded or inspected block is never replaced.
        if (!_pautas.HasItems && !_pautas.IsManualBrowsing && _getOldestPendingBlock is not null)
        {
            try
            {
                var block = await _getOldestPendingBlock();
                if (block is not null)
                {
                    // The log write is not awaited; the block is loaded into the player without
                    // waiting for it.
                    _ = _upsertBitacoraBlock?.Invoke(block);
                    _pautas.TryLoadIfEmpty(block);
                }
            }
            catch
            {
            }
        }

        // Runs even when fetching fails, because the catch above lets execution continue to the
        // due check.
        TryAutoPlay(now);
    }

    private void TryAutoPlay(DateTime now)
    {
        if (_pautas is null) return;
        if (!_pautas.IsAutomatic) return;
        if (_pautas.IsPlaying || _pautas.IsScheduledProgramActive) return;
        if (!_pautas.HasItems) return;
        if (!IsBlockDue(_pautas.CurrentBlock, now)) return;
        // Plays at once in exact mode or when the music player is idle. Otherwise the block is
        // left for OnPlayerTrackEnded.
        if (_player is null || !_player.IsPlaying || _pautas.IsExact)
        {
            _pautas.PlayAutomatic();
        }
    }

    private static bool IsBlockDue(Data.Models.PautaBlock? block, DateTime now)
    {
        if (block is null) return false;
        // Compares the block's FechaHora text with the current minute formatted as "yyyy-MM-dd
        // HH:mm". With zero-padded fields, ordinal order matches time order, so a block stamped
        // 10:30 is due at 10:30 and every later minute.
        var nowKey = now.ToString("yyyy-MM-dd HH:mm");
        return string.CompareOrdinal(block.FechaHora, nowKey) <= 0;
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The first call stops both timers and detaches the licence,
        // track-ended and Pautas handlers.
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _licenseTimer?.Stop();
        if (_license is not null) _license.StateChanged -= OnLicenseStateChanged;
        if (_player is not null) _player.TrackEnded -= OnPlayerTrackEnded;
        if (_pautas is not null) _pautas.PropertyChanged -= OnPautasPropertyChanged;
        GC.SuppressFinalize(this);
    }
}
