/*
 * Ventana principal: reúne los view models de cada área (explorador, playlist, reproductor, shots,
 * pautas, schedule, reloj, mixer y streaming) y los une entre sí, porque cada uno expone sus
 * Set...() y eventos pero ninguno conoce a los demás. También lleva a la auditoría lo que pasa al
 * aire (canción, pauta, stream y su título, sesión), marca en la bitácora cada pauta transmitida, pasa el
 * bloqueo de edición por licencia del Reloj al explorador y a las pautas, y arranca/detiene el
 * streaming desde un solo botón.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreRia.Core;
using EvreRia.Core.AudioEngine;
using EvreRia.Core.Streaming;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly StreamEncoder _encoder;
    private readonly AudioFileRepository _audioRepo;
    private readonly PautasRepository _pautasRepo;
    private readonly OperatorSession _session;
    private readonly AppSettingsService _settings;
    private readonly AudioInputService _audioInput;
    private readonly AuditService _audit;

    public FileBrowserViewModel FileBrowser { get; }
    public PlaylistViewModel Playlist { get; }
    public StreamingViewModel Streaming { get; }
    public ShotsViewModel Shots { get; }
    public PlayerViewModel Player { get; }
    public PautasPlayerViewModel Pautas { get; }
    public PautasAdminViewModel PautasAdmin { get; }
    public MixerViewModel Mixer { get; }
    public RelojViewModel Reloj { get; }
    public ScheduleViewModel Schedule { get; }
    /// <summary>Pestañas de la bitácora de pautas: por pasar, ya transmitidas y todas.</summary>
    public IReadOnlyList<PautasBitacoraViewModel> Bitacoras { get; }

    public OperatorSession Session => _session;
    public bool CanManageOperators => _session.CanManageOperators;

    public string Title => $"EvreRia v{AppInfo.DisplayVersion} — {_settings.Settings.StationName}";

    /// <summary>Texto del botón de streaming: refleja si el encoder está al aire.</summary>
    public string StreamingButtonText => Streaming.IsStreaming ? "■ Detener stream" : "● Transmitir";

    public MainViewModel(
        StreamEncoder encoder,
        AudioFileRepository audioRepo,
        FileBrowserViewModel fileBrowser,
        PlaylistViewModel playlist,
        StreamingViewModel streaming,
        ShotsViewModel shots,
        PlayerViewModel player,
        PautasPlayerViewModel pautas,
        PautasAdminViewModel pautasAdmin,
        MixerViewModel mixer,
        RelojViewModel reloj,
        PautasRepository pautasRepo,
        OperatorSession session,
        AppSettingsService settings,
        ScheduleViewModel schedule,
        AudioInputService audioInput,
        AuditService audit)
    {
        _encoder = encoder;
        _audioRepo = audioRepo;
        _pautasRepo = pautasRepo;
        _session = session;
        _settings = settings;
        _audioInput = audioInput;
        _audit = audit;
        FileBrowser = fileBrowser;
        Playlist = playlist;
        Streaming = streaming;
        Shots = shots;
        Player = player;
        Pautas = pautas;
        PautasAdmin = pautasAdmin;
        Mixer = mixer;
        Reloj = reloj;
        Schedule = schedule;
        Bitacoras = [new(pautasRepo, "Pendiente"), new(pautasRepo, "Reproducido"), new(pautasRepo)];

        // ── Uniones entre áreas ──
        playlist.SetPlayer(player);
        pautasAdmin.SetPlayer(pautas);
        schedule.SetPlayer(player);
        schedule.SetPautas(pautas);
        // El Schedule avisa al Reloj del programa al aire (null al terminar).
        schedule.SetRelojDelegate(name => reloj.UpdateScheduleProgram(name ?? string.Empty));
        reloj.SetPautas(pautas);
        reloj.SetPlayer(player);
        // El título armado por el Reloj es el que se envía al servidor de streaming.
        reloj.SetStreamTitleDelegate(streaming.UpdateSongTitle);
        reloj.SetPautasDelegates(pautasRepo.GetOldestPendingBlockAsync, pautasRepo.UpsertBitacoraBlockAsync);

        // Pauta transmitida u omitida → bitácora y auditoría; así su hora deja de estar pendiente.
        pautas.AudioCompleted += (audio, played) =>
        {
            _ = played ? pautasRepo.MarkPlayedAsync(audio.HoraId, audio.FilePath, DateTime.Now)
                       : pautasRepo.MarkOmitidoAsync(audio.HoraId, audio.FilePath);
            Audit(AuditCategory.Playback, played ? AuditEvent.PautaPlayed : AuditEvent.PautaSkipped, audio.Title, audio.FilePath);
        };

        // Licencia: con la edición bloqueada, el explorador y la administración de pautas se deshabilitan.
        void AplicarLicencia() => fileBrowser.IsHabilitado = pautasAdmin.IsHabilitado = !reloj.IsEdicionBloqueadaPorLicencia;
        reloj.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RelojViewModel.IsEdicionBloqueadaPorLicencia)) AplicarLicencia();
        };
        AplicarLicencia();

        // Doble clic / "Agregar al reproductor" del explorador.
        fileBrowser.AddToPlayerRequested += AddToPlayer;

        // Canción al aire → título del stream y auditoría.
        player.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(PlayerViewModel.CurrentEntry)) return;
            var entry = player.CurrentEntry;
            if (entry is null || entry.IsCommand) return;
            var title = string.IsNullOrWhiteSpace(entry.Artist) ? entry.Title : $"{entry.Artist} - {entry.Title}";
            reloj.UpdateSongTitle(title);
            Audit(AuditCategory.Playback, AuditEvent.SongPlayed, title, entry.FilePath);
        };

        // Streaming → auditoría y texto del botón.
        streaming.Connected += info => Audit(AuditCategory.Streaming, AuditEvent.StreamConnected, info);
        streaming.Disconnected += info => Audit(AuditCategory.Streaming, AuditEvent.StreamDisconnected, info);
        streaming.StreamError += msg => Audit(AuditCategory.Streaming, AuditEvent.StreamError, msg);
        streaming.MetaSent += title => Audit(AuditCategory.Streaming, AuditEvent.StreamMetaSent, title);
        streaming.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(StreamingViewModel.IsConnected))
                OnPropertyChanged(nameof(StreamingButtonText));
        };

        Audit(AuditCategory.System, AuditEvent.AppStarted, $"EvreRia v{AppInfo.DisplayVersion}");

        _ = schedule.LoadAsync();
        // Pautas pendientes que quedaron del cierre anterior.
        _ = reloj.RunStartupCatchUpIfNeededAsync();

        if (_settings.Settings.AutoPlayOnStartup)
            player.Play();
    }

    private void AddToPlayer(AudioFile f)
    {
        var duration = f.Duration > 0 ? TimeSpan.FromSeconds(f.Duration) : TimeSpan.Zero;
        var title = f.Title ?? f.FileName ?? System.IO.Path.GetFileNameWithoutExtension(f.FilePath);
        Player.AddFile(f.FilePath, title, duration, -1,
            f.Artist ?? string.Empty, f.Format ?? string.Empty, f.FileName ?? string.Empty,
            f.Album ?? string.Empty, f.Genre ?? string.Empty, f.Year ?? string.Empty);
    }

    /// <summary>Revisión a mano de la pauta: el bloque anterior o siguiente al que está en turno.</summary>
    [RelayCommand]
    private Task PreviousPautaBlock() => BrowsePautasAsync(-1);

    [RelayCommand]
    private Task NextPautaBlock() => BrowsePautasAsync(+1);

    private async Task BrowsePautasAsync(int direction)
    {
        var block = await _pautasRepo.GetAdjacentBlockAsync(Pautas.CurrentBlock?.FechaHora, direction);
        if (block is not null) Pautas.BrowseTo(block);
    }

    /// <summary>Un solo botón: conecta si no está al aire, desconecta si lo está.</summary>
    [RelayCommand]
    public void ToggleStreaming()
    {
        if (Streaming.IsStreaming) Streaming.StopStreaming();
        else Streaming.StartStreaming();
        OnPropertyChanged(nameof(StreamingButtonText));
    }

    /// <summary>Al cerrar la ventana principal: baja el stream, detiene el aire, cierra la sesión y deja constancia.</summary>
    public void Shutdown()
    {
        if (Streaming.IsStreaming) Streaming.StopStreaming();
        Player.Stop();
        Pautas.Stop();
        _session.Logout();
        Audit(AuditCategory.System, AuditEvent.AppClosed, string.Empty);
    }

    private void Audit(AuditCategory category, AuditEvent ev, string details, string? extra = null)
        => _audit.Log(category, ev, details, extra);
}
