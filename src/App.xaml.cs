/*
 * Boots the application: the constructor hooks three unhandled-exception sources so crashes are
 * appended to crash_log.txt under the roaming application-data folder, and OnStartup then runs a
 * splash-screen sequence. OnStartup builds the dependency-injection container, publishes it
 * through the static Services property and initialises the three databases. It then runs either
 * the first-run setup dialog, when there are no operators or an installation is pending, or a
 * licence check followed by a mandatory login. Any cancelled dialog closes the splash and shuts
 * the app down before the main window exists. Most registrations are singletons created lazily on
 * first resolution, and each audio mixer reads the master device's sample rate at that moment.
 */
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using EvreRia.ViewModels;
using EvreRia.Core.AudioEngine;
using EvreRia.Core.Indexer;
using EvreRia.Core.Streaming;
using EvreRia.Data.Repositories;
using EvreRia.Data;

namespace EvreRia;

public partial class App : Application
{
    /// <summary>
    /// Gives container access to code the container does not build. It is null-forgiven and stays
    /// null until OnStartup assigns it right after building the provider.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Kept so OnExit can dispose the container and, with it, the disposable singletons it created.
    /// </summary>
    private ServiceProvider _serviceProvider   = null!;
    /// <summary>
    /// Set to null once the main window is shown. Every cancelled-dialog path closes it before
    /// calling Shutdown.
    /// </summary>
    private Views.Dialogs.SplashWindow?   _splash;

    /// <summary>
    /// The handlers are attached here so they are in place before OnStartup does any startup work.
    /// </summary>
    public App()
    {
        // Sin esto no queda ningún rastro de un cierre inesperado — la app
        // simplemente desaparecía, sin forma de diagnosticarlo. Registramos TODAS
        // las excepciones no controladas (incluso en hilos de fondo y Tasks sin
        // esperar) a un archivo antes de dejar que el proceso termine.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            RegistrarCrash("AppDomain.UnhandledException", e.ExceptionObject as Exception, e.IsTerminating);

        // UI-thread exceptions are logged and reported to the operator with the log path. The
        // exception is then marked handled so WPF does not raise its own crash, and Shutdown(-1)
        // ends the app with exit code -1 instead of letting it continue.
        DispatcherUnhandledException += (_, e) =>
        {
            RegistrarCrash("Dispatcher.UnhandledException (hilo de UI)", e.Exception, terminando: true);
            System.Windows.MessageBox.Show(
                $"EvreRia encontró un error inesperado y debe cerrarse.\n\n" +
                $"Se guardó el detalle en:\n{CrashLogFile}\n\n" +
                $"Comparte ese archivo con soporte para poder diagnosticarlo.",
                "Error inesperado", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
            Shutdown(-1);
        };

        // A faulted task that nobody awaited is logged with terminando=false. SetObserved marks it
        // as observed, so the app keeps running.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            RegistrarCrash("TaskScheduler.UnobservedTaskException (Task sin esperar)", e.Exception, terminando: false);
            e.SetObserved();
        };
    }

    /// <summary>
    /// Escribe el detalle de un crash a crash_log.txt. Se mantiene durante toda
    /// la vida de la app y siempre tiene que poder ejecutarse (incluso si el
    /// crash es precisamente un fallo del logging), por eso va dentro de un
    /// try/catch silencioso.
    /// </summary>
    private static readonly string ConfigDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Milatra", "EvreRia");
    /// <summary>
    /// Both paths are static fields, so the crash handlers can use them without the container or
    /// any settings service. The file is only ever appended to, so it accumulates entries across
    /// runs.
    /// </summary>
    private static readonly string CrashLogFile = System.IO.Path.Combine(ConfigDir, "crash_log.txt");

    /// <summary>
    /// Builds the whole entry in memory and writes it with a single append call. When the
    /// AppDomain's ExceptionObject is not an Exception, ex is null and a placeholder line is logged
    /// instead.
    /// </summary>
    private static void RegistrarCrash(string origen, Exception? ex, bool terminando)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so repeated crashes are
            // harmless.
            System.IO.Directory.CreateDirectory(ConfigDir);
            var sb = new System.Text.StringBuilder();
            // Each entry starts with a header holding the local time, the source and the
            // terminating flag, and ends with a blank line that separates it from the next entry.
            sb.AppendLine($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} — {origen} (terminando={terminando}) ===");
            sb.AppendLine($"Versión: {Core.AppInfo.DisplayVersion}");
            sb.AppendLine(ex?.ToString() ?? "(sin objeto de excepción disponible)");
            sb.AppendLine();
            File.AppendAllText(CrashLogFile, sb.ToString());
        }
        catch
        {
            // Si ni siquiera el log está disponible, no se puede hacer más.
        }
    }

    /// <summary>
    /// This is async void because it is an event handler, so exceptions thrown in it surface on the
    /// UI dispatcher, where the DispatcherUnhandledException handler logs them and shuts down.
    /// </summary>
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        // Mantener la app viva mientras se muestra el diálogo (es la ventana principal aún no creada)
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The splash appears before the container is built so the operator sees progress during
        // database initialisation.
        _splash = new Views.Dialogs.SplashWindow();
        _splash.Show();

        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();
        // Assigned immediately after building, so dialogs and other code created later can reach
        // the container through App.Services.
        Services = _serviceProvider;

        // ── Inicializar DB ──
        _splash.SetStatus("Inicializando base de datos...");
        // All three contexts are initialised before any repository query below, starting with
        // operatorsRepo.AnyAsync.
        _serviceProvider.GetRequiredService<DatabaseContext>().Initialize();
        _serviceProvider.GetRequiredService<SecurityDatabaseContext>().Initialize();
        _serviceProvider.GetRequiredService<AuditDatabaseContext>().Initialize();

        // ── Gestor de sesión de operadores ──
        var operatorsRepo  = _serviceProvider.GetRequiredService<OperatorsRepository>();
        var session        = _serviceProvider.GetRequiredService<Core.OperatorSession>();
        var licenseService = _serviceProvider.GetRequiredService<Core.Licensing.LicenseService>();

        // Setup runs when no operator exists or the licence service reports a pending
        // installation. Otherwise the licence is checked and a login is required.
        var hayOperadores = await operatorsRepo.AnyAsync();
        if (!hayOperadores || licenseService.TieneInstalacionPendiente)
        {
            // The splash is hidden rather than closed so it can be shown again for the loading
            // phase.
            _splash.Hide();
            var setup = new Views.Dialogs.FirstRunSetupDialog(operatorsRepo, session, licenseService);
            // Any result other than true, whether cancelled or closed, ends the app. Shutdown is
            // called explicitly because OnExplicitShutdown will not end the app on its own.
            if (setup.ShowDialog() != true) { _splash.Close(); Shutdown(); return; }

            // When operators already existed, setup ran only because of a pending installation, so
            // a login is still required unless setup left a session logged in.
            if (hayOperadores && !session.IsLoggedIn)
            {
                var loginDialog = new Views.Dialogs.LoginDialog(new LoginViewModel(operatorsRepo, session), canCancel: false);
                if (loginDialog.ShowDialog() != true) { _splash.Close(); Shutdown(); return; }
            }
        }
        else
        {
            _splash.SetStatus("Verificando licencia...");
            // The licence startup check runs only on this path, while the splash is still visible.
            // The setup path does not call it.
            await _serviceProvider.GetRequiredService<RelojViewModel>().RunLicenseStartupCheckAsync();
            _splash.Hide();
            var loginDialog = new Views.Dialogs.LoginDialog(new LoginViewModel(operatorsRepo, session), canCancel: false);
            if (loginDialog.ShowDialog() != true) { _splash.Close(); Shutdown(); return; }
        }

        // ── Inicializar VMs y ventana principal ──
        _splash.SetStatus("Cargando...");
        // Shown again because both dialog paths hid it.
        _splash.Show();

        var settings = _serviceProvider.GetRequiredService<Core.AppSettingsService>();
        // Audio folders are ensured before the file browser loads them below.
        settings.EnsureAudioFoldersExist();

        // Cargar ordenamiento de columnas guardado antes de crear la UI
        Views.ColumnLayout.Initialize(settings);

        // Resolving MainViewModel builds its whole graph before the window exists: mixers,
        // streaming, view models and AuditService, which attaches itself to OperatorSession. The
        // instance is discarded here because the container keeps the singleton.
        _serviceProvider.GetRequiredService<MainViewModel>();
        
        var browserVm = _serviceProvider.GetRequiredService<FileBrowserViewModel>();
        browserVm.LoadAllFolders();   // carga RAÍZ + IMPORTACIONES en paralelo
        // Not awaited, so the main window opens without waiting for the cleanup to finish.
        browserVm.CleanupOrphansAsync(); // limpieza de marcadores huérfanos, en segundo plano

        // MainWindow is a singleton, so this is the same instance for the whole run.
        _serviceProvider.GetRequiredService<Views.MainWindow>().Show();

        _splash.Close();
        _splash = null;

        // Switched only after the main window is open, so closing the splash cannot end the app.
        // From here on, closing the last window shuts it down.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The null-conditional covers an exit that happens before OnStartup built the provider.
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Registration order does not affect resolution; for example, AppSettingsService is registered
    /// after the mixers that need it. Factories run only when a type is first resolved.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        // ── Database ──
        services.AddSingleton<DatabaseContext>();
        services.AddSingleton<SecurityDatabaseContext>();
        services.AddSingleton<AuditDatabaseContext>();
        services.AddSingleton<AuditLogRepository>();

        // ── Repositories ──
        services.AddSingleton<AudioFileRepository>();
        services.AddSingleton<PlaylistRepository>();
        services.AddSingleton<CommercialRepository>();
        services.AddSingleton<DspRepository>();
        services.AddSingleton<FolderRepository>();
        services.AddSingleton<ShotRepository>();
        services.AddSingleton<PautasRepository>();
        services.AddSingleton<OperatorsRepository>();
        services.AddSingleton<ScheduledProgramRepository>();

        // ── Audio engine ──
        services.AddSingleton<MixerEngine>(sp =>
            new MixerEngine(sp.GetRequiredService<Core.AppSettingsService>()));

        // Each mixer queries the master device's sample rate once, when it is first resolved, and
        // uses it for a stereo format and its sampleRate argument. The mixers therefore match only
        // if the device is unchanged between their resolutions, and a later device change does not
        // update them.
        services.AddSingleton<ShotsMixer>(sp => { int sr = GetMasterOutputSampleRate(sp); return new ShotsMixer(new App2.AudioFormat(sr, 2), sp.GetRequiredService<Core.AppSettingsService>(), sampleRate: sr); });
        services.AddSingleton<PlayerMixer>(sp => { int sr = GetMasterOutputSampleRate(sp); return new PlayerMixer(new App2.AudioFormat(sr, 2), sp.GetRequiredService<Core.AppSettingsService>(), sampleRate: sr); });
        services.AddSingleton<PautasMixer>(sp => { int sr = GetMasterOutputSampleRate(sp); return new PautasMixer(new App2.AudioFormat(sr, 2), sp.GetRequiredService<Core.AppSettingsService>(), sampleRate: sr); });
        services.AddSingleton<ScheduleMixer>(sp => { int sr = GetMasterOutputSampleRate(sp); return new ScheduleMixer(new App2.AudioFormat(sr, 2), sp.GetRequiredService<Core.AppSettingsService>(), sampleRate: sr); });
        services.AddSingleton<AudioInputService>(sp => new AudioInputService(sp.GetRequiredService<Core.AppSettingsService>()));
        // The cue engine receives the same master-device rate, read at its own resolution time.
        services.AddSingleton<CueMixerEngine>(sp => new CueMixerEngine(sp.GetRequiredService<Core.AppSettingsService>(), GetMasterOutputSampleRate(sp)));

        // ── Indexer ──
        services.AddSingleton<FileIndexer>();

        // ── Streaming ──
        services.AddSingleton<StreamEncoder>();
        // Resolving BroadcastMixer also creates the encoder and all four source mixers, so each of
        // them reads the sample rate at that point if it has not been resolved yet.
        services.AddSingleton<BroadcastMixer>(sp =>
            new BroadcastMixer(
                sp.GetRequiredService<StreamEncoder>(),
                sp.GetRequiredService<ShotsMixer>(),
                sp.GetRequiredService<PlayerMixer>(),
                sp.GetRequiredService<PautasMixer>(),
                sp.GetRequiredService<ScheduleMixer>(),
                sp.GetRequiredService<Core.AppSettingsService>(),
                GetMasterOutputSampleRate(sp),
                sp.GetRequiredService<MixerEngine>().OutputDsp));

        // ── Licencias ──
        services.AddSingleton<Core.OperatorSession>();
        services.AddSingleton<Core.Licensing.LicenseService>();

        // ── Auditoría ──
        services.AddSingleton<Core.AuditService>(sp =>
        {
            // AuditService is attached to OperatorSession only inside this factory. The session
            // therefore has no audit service until something resolves AuditService, which
            // MainViewModel does.
            var svc = new Core.AuditService(
                sp.GetRequiredService<AuditLogRepository>(),
                sp.GetRequiredService<Core.OperatorSession>());
            sp.GetRequiredService<Core.OperatorSession>().AttachAuditService(svc);
            return svc;
        });

        // ── ViewModels ──
        services.AddSingleton<Core.AppSettingsService>();
        services.AddSingleton<PlaylistViewModel>();
        services.AddSingleton<RelojViewModel>(sp =>
            new RelojViewModel(
                sp.GetRequiredService<Core.AppSettingsService>(),
                sp.GetRequiredService<Core.Licensing.LicenseService>()));
        services.AddSingleton<ScheduleViewModel>(sp =>
            new ScheduleViewModel(
                sp.GetRequiredService<ScheduledProgramRepository>(),
                sp.GetRequiredService<ScheduleMixer>(),
                sp.GetRequiredService<Core.AppSettingsService>()));
        services.AddSingleton<StreamingViewModel>(sp =>
            new StreamingViewModel(
                sp.GetRequiredService<StreamEncoder>(),
                sp.GetRequiredService<BroadcastMixer>(),
                sp.GetRequiredService<Core.AppSettingsService>()));

        // Transient, so each PreferencesViewModel receives its own BusPresetManager.
        services.AddTransient<BusPresetManager>(sp =>
            new BusPresetManager(sp.GetRequiredService<Core.AppSettingsService>()));

        services.AddSingleton<FileBrowserViewModel>(sp =>
            new FileBrowserViewModel(
                sp.GetRequiredService<AudioFileRepository>(),
                sp.GetRequiredService<FileIndexer>(),
                sp.GetRequiredService<Core.AppSettingsService>()));
        services.AddSingleton<ShotsViewModel>(sp =>
            new ShotsViewModel(
                sp.GetRequiredService<ShotRepository>(),
                sp.GetRequiredService<Core.AppSettingsService>(),
                sp.GetRequiredService<ShotsMixer>()));
        services.AddSingleton<PautasPlayerViewModel>(sp =>
            new PautasPlayerViewModel(
                sp.GetRequiredService<Core.AppSettingsService>(),
                sp.GetRequiredService<PautasMixer>()));
        services.AddSingleton<PautasAdminViewModel>(sp =>
            new PautasAdminViewModel(sp.GetRequiredService<PautasRepository>()));
        services.AddSingleton<ScheduleAdminViewModel>(sp =>
            new ScheduleAdminViewModel(sp.GetRequiredService<ScheduledProgramRepository>()));
        // MixerViewModel depends on PlayerViewModel, which is registered below; this works because
        // resolution happens later, not at registration.
        services.AddSingleton<MixerViewModel>(sp =>
            new MixerViewModel(
                sp.GetRequiredService<Core.AppSettingsService>(),
                sp.GetRequiredService<PlayerViewModel>(),
                sp.GetRequiredService<ShotsViewModel>(),
                sp.GetRequiredService<PautasPlayerViewModel>(),
                sp.GetRequiredService<ScheduleViewModel>(),
                sp.GetRequiredService<BroadcastMixer>(),
                sp.GetRequiredService<AudioInputService>(),
                sp.GetRequiredService<CueMixerEngine>()));
        services.AddSingleton<PlayerViewModel>(sp =>
            new PlayerViewModel(
                sp.GetRequiredService<PlayerMixer>(),
                sp.GetRequiredService<Core.AppSettingsService>(),
                sp.GetRequiredService<AudioFileRepository>()));
        // Transient, so each request gets a fresh view model, while the repository and settings it
        // receives are the shared singletons.
        services.AddTransient<ReportsViewModel>(sp =>
            new ReportsViewModel(
                sp.GetRequiredService<AuditLogRepository>(),
                sp.GetRequiredService<Core.AppSettingsService>()));
        // Each preferences view model is new, but the StreamingViewModel it receives is the shared
        // singleton that MainViewModel also uses.
        services.AddTransient<PreferencesViewModel>(sp =>
            new PreferencesViewModel(
                sp.GetRequiredService<Core.AppSettingsService>(),
                sp.GetRequiredService<AudioFileRepository>(),
                sp.GetRequiredService<StreamingViewModel>(),
                sp.GetRequiredService<BusPresetManager>()));

        services.AddSingleton<MainViewModel>(sp =>
            new MainViewModel(
                sp.GetRequiredService<StreamEncoder>(),
                sp.GetRequiredService<AudioFileRepository>(),
                sp.GetRequiredService<FileBrowserViewModel>(),
                sp.GetRequiredService<PlaylistViewModel>(),
                sp.GetRequiredService<StreamingViewModel>(),
                sp.GetRequiredService<ShotsViewModel>(),
                sp.GetRequiredService<PlayerViewModel>(),
                sp.GetRequiredService<PautasPlayerViewModel>(),
                sp.GetRequiredService<PautasAdminViewModel>(),
                sp.GetRequiredService<MixerViewModel>(),
                sp.GetRequiredService<RelojViewModel>(),
                sp.GetRequiredService<PautasRepository>(),
                sp.GetRequiredService<Core.OperatorSession>(),
                sp.GetRequiredService<Core.AppSettingsService>(),
                sp.GetRequiredService<ScheduleViewModel>(),
                sp.GetRequiredService<AudioInputService>(),
                sp.GetRequiredService<Core.AuditService>()));

        // ── Views ──
        services.AddSingleton<Views.MainWindow>(sp =>
            new Views.MainWindow(
                sp.GetRequiredService<MainViewModel>(),
                sp.GetRequiredService<Core.AppSettingsService>()));

        // Transient and built by the container's constructor selection, so every resolution yields
        // a new window.
        services.AddTransient<Views.PreferencesWindow>();
    }

    /// <summary>
    /// Reads the master bus device id from the settings singleton on every call, so the rate
    /// reflects the settings at the moment each audio factory runs.
    /// </summary>
    internal static int GetMasterOutputSampleRate(IServiceProvider sp) =>
        WasapiHelper.GetOutputSampleRate(sp.GetRequiredService<Core.AppSettingsService>().Settings.MasterBus.DeviceId);
}
