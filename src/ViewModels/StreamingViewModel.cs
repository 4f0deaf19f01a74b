/*
 * Backs the streaming settings panel. It copies the stream section of the app settings into
 * observable properties, turns them into one config per server for the encoder when a connect
 * command runs, and reports the result through status text, flags and events. LoadSettings runs
 * once in the constructor, and SaveSettings copies values back only when it is called.
 * StartStreaming and Reconnect both end in Connect, which is the only place the encoder is
 * started. A timer polls the mixer for signal levels, and the last song title is kept so Connect
 * can resend it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreRia.Core;
using EvreRia.Core.Streaming;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace EvreRia.ViewModels
{
    public partial class StreamingViewModel : ObservableObject
    {
        /// <summary>
        /// Required. Connect configures and starts this encoder, and every disconnect path stops
        /// it.
        /// </summary>
        private readonly StreamEncoder _encoder;
        /// <summary>
        /// Optional. When null, no level timer is created and Connect uses a default source format
        /// instead of the mixer's.
        /// </summary>
        private readonly BroadcastMixer? _broadcastMixer;
        /// <summary>
        /// Optional. When null, the constructor loads nothing and SaveSettings returns at once.
        /// </summary>
        private readonly AppSettingsService? _appSettings;

        // ── Toggles ────────────────────────────────────────────────────────────
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAnyStreamingEnabled))]
        private bool _icecastEnabled;

        /// <summary>
        /// Changing any of the three toggles also raises a change for IsAnyStreamingEnabled, so
        /// controls bound to it update with the checkbox.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAnyStreamingEnabled))]
        private bool _shoutcastEnabled;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAnyStreamingEnabled))]
        private bool _shoutcastV2Enabled;

        // ── Conexión ───────────────────────────────────────────────────────────
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStreaming))] private bool _isConnected;
        /// <summary>
        /// Set by a failed Connect or by ReportError, and cleared at the start of Connect and by
        /// Disconnect.
        /// </summary>
        [ObservableProperty] private bool _hasError;
        [ObservableProperty] private double _levelL;
        [ObservableProperty] private double _levelR;

        /// <summary>
        /// Exists only when a mixer was given. At 50 ms it copies levels 20 times a second.
        /// </summary>
        private readonly DispatcherTimer? _vuTimer;

        // ── Icecast ────────────────────────────────────────────────────────────
        [ObservableProperty] private string _icecastHost = "localhost";
        [ObservableProperty] private int _icecastPort = 8000;
        [ObservableProperty] private string _icecastUsername = "source";
        [ObservableProperty] private string _icecastPassword = string.Empty;
        [ObservableProperty] private string _icecastMount = "/stream";

        // ── Shoutcast v1 ───────────────────────────────────────────────────────
        [ObservableProperty] private string _shoutcastHost = "localhost";
        [ObservableProperty] private int _shoutcastPort = 8001;
        [ObservableProperty] private string _shoutcastPassword = string.Empty;

        // ── Shoutcast v2 ───────────────────────────────────────────────────────
        [ObservableProperty] private string _shoutcastV2Host = "localhost";
        [ObservableProperty] private int _shoutcastV2Port = 8000;
        [ObservableProperty] private string _shoutcastV2Username = "admin";
        [ObservableProperty] private string _shoutcastV2Password = string.Empty;
        [ObservableProperty] private int _shoutcastV2StreamId = 1;

        // ── Info compartida ────────────────────────────────────────────────────
        [ObservableProperty] private string _stationName = "EvreRia";
        [ObservableProperty] private string _genre = "Music";
        [ObservableProperty] private string _connectionStatus = "Desconectado";
        /// <summary>
        /// Holds the most recent title even while offline, so a later successful Connect can send
        /// it right away.
        /// </summary>
        private string _lastTitle = string.Empty;

        // ── Test results ───────────────────────────────────────────────────────
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IcecastTestOk), nameof(IcecastTestFail))]
        private string _icecastTestResult = string.Empty;

        /// <summary>
        /// Each test result string drives its Ok/Fail pair by its first character. "Probando…" and
        /// the initial empty string make both false.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShoutcastTestOk), nameof(ShoutcastTestFail))]
        private string _shoutcastTestResult = string.Empty;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShoutcastV2TestOk), nameof(ShoutcastV2TestFail))]
        private string _shoutcastV2TestResult = string.Empty;

        public bool IcecastTestOk => IcecastTestResult.StartsWith("✓");
        public bool IcecastTestFail => IcecastTestResult.StartsWith("✗");
        public bool ShoutcastTestOk => ShoutcastTestResult.StartsWith("✓");
        public bool ShoutcastTestFail => ShoutcastTestResult.StartsWith("✗");
        public bool ShoutcastV2TestOk => ShoutcastV2TestResult.StartsWith("✓");
        public bool ShoutcastV2TestFail => ShoutcastV2TestResult.StartsWith("✗");

        /// <summary>
        /// True when at least one server is enabled. With all three off, Connect sets every config
        /// to null before it starts the encoder.
        /// </summary>
        public bool IsAnyStreamingEnabled => IcecastEnabled || ShoutcastEnabled || ShoutcastV2Enabled;
        public bool IsStreaming => IsConnected;

        // ── Bitrate combo ──────────────────────────────────────────────────────
        public IReadOnlyList<int> BitrateOptions { get; } = [32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
        /// <summary>
        /// Options for the panel's combo boxes. Connect passes the selected sample rate and channel
        /// count to the encoder but does not check them against these lists.
        /// </summary>
        public IReadOnlyList<int> SampleRateOptions { get; } = [22050, 44100, 48000];
        public IReadOnlyList<string> ChannelOptions { get; } = ["Mono", "Stereo"];

        [ObservableProperty] private int _selectedBitrate = 128;
        [ObservableProperty] private int _selectedSampleRate = 44100;
        [ObservableProperty] private string _selectedChannels = "Stereo";

        /// <summary>
        /// Each event's string is the server description from BuildServerInfo. StreamError is the
        /// exception and carries the encoder's error text.
        /// </summary>
        public event System.Action<string>? Connected;
        public event System.Action<string>? Disconnected;
        public event System.Action<string>? StreamError;
        /// <summary>Se activa cada vez que se envía un título al servidor.</summary>
        public event System.Action<string>? MetaSent;

        public StreamingViewModel(
            StreamEncoder encoder,
            BroadcastMixer? mixer = null,
            AppSettingsService? settings = null)
        {
            _encoder = encoder;
            _broadcastMixer = mixer;
            _appSettings = settings;

            if (settings != null)
                LoadSettings(settings.Settings.Streaming);

            if (mixer != null)
            {
                // DispatcherTimer raises Tick on the dispatcher of the thread that creates it.
                // When that is the UI thread, the level properties change there too.
                _vuTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = System.TimeSpan.FromMilliseconds(50) };
                _vuTimer.Tick += (_, _) =>
                {
                    LevelL = _broadcastMixer.LevelL;
                    LevelR = _broadcastMixer.LevelR;
                };
                _vuTimer.Start();
            }
        }

        /// <summary>
        /// Assigns through the generated properties rather than the fields, so bound controls and
        /// dependent properties get change notifications.
        /// </summary>
        private void LoadSettings(StreamingSettings s)
        {
            IcecastEnabled = s.IcecastEnabled;
            IcecastHost = s.IcecastHost;
            IcecastPort = s.IcecastPort;
            IcecastUsername = s.IcecastUsername;
            IcecastPassword = s.IcecastPassword;
            IcecastMount = s.IcecastMount;

            ShoutcastEnabled = s.ShoutcastEnabled;
            ShoutcastHost = s.ShoutcastHost;
            ShoutcastPort = s.ShoutcastPort;
            ShoutcastPassword = s.ShoutcastPassword;

            ShoutcastV2Enabled = s.ShoutcastV2Enabled;
            ShoutcastV2Host = s.ShoutcastV2Host;
            ShoutcastV2Port = s.ShoutcastV2Port;
            ShoutcastV2Username = s.ShoutcastV2Username;
            ShoutcastV2Password = s.ShoutcastV2Password;
            ShoutcastV2StreamId = s.ShoutcastV2StreamId;

            SelectedBitrate = s.BitRate;
            SelectedSampleRate = s.SampleRate;
            SelectedChannels = s.Channels;

            StationName = s.StationName;
            Genre = s.Genre;
        }

        /// <summary>Copia la configuración actual a AppSettingsService.</summary>
        public void SaveSettings()
        {
            if (_appSettings == null) return;
            // Changes the settings service's own Streaming object in place. Nothing here writes it
            // to storage.
            var s = _appSettings.Settings.Streaming;
            s.IcecastEnabled = IcecastEnabled;
            s.IcecastHost = IcecastHost;
            s.IcecastPort = IcecastPort;
            s.IcecastUsername = IcecastUsername;
            s.IcecastPassword = IcecastPassword;
            s.IcecastMount = IcecastMount;

            s.ShoutcastEnabled = ShoutcastEnabled;
            s.ShoutcastHost = ShoutcastHost;
            s.ShoutcastPort = ShoutcastPort;
            s.ShoutcastPassword = ShoutcastPassword;

            s.ShoutcastV2Enabled = ShoutcastV2Enabled;
            s.ShoutcastV2Host = ShoutcastV2Host;
            s.ShoutcastV2Port = ShoutcastV2Port;
            s.ShoutcastV2Username = ShoutcastV2Username;
            s.ShoutcastV2Password = ShoutcastV2Password;
            s.ShoutcastV2StreamId = ShoutcastV2StreamId;

            s.BitRate = SelectedBitrate;
            s.SampleRate = SelectedSampleRate;
            s.Channels = SelectedChannels;
            s.StationName = StationName;
            s.Genre = Genre;
        }

        [RelayCommand]
        public void Connect()
        {
            // Stops a running stream first, so calling Connect while live restarts the encoder
            // with the new values instead of starting a second one.
            if (IsConnected)
                _encoder.Stop();

            HasError = false;
            _encoder.BitRate = SelectedBitrate;
            // A disabled server gets a null config. Shoutcast v1 has no username, mount point or
            // stream id. All three share the name, genre, bitrate and sample rate.
            _encoder.IcecastConfig = IcecastEnabled ? new StreamConfig
            {
                Host = IcecastHost, Port = IcecastPort,
                Username = IcecastUsername, Password = IcecastPassword,
                MountPoint = IcecastMount, Name = StationName, Genre = Genre,
                BitRate = SelectedBitrate, SampleRate = SelectedSampleRate
            } : null;
            _encoder.ShoutcastConfig = ShoutcastEnabled ? new StreamConfig
            {
                Host = ShoutcastHost, Port = ShoutcastPort,
                Password = ShoutcastPassword,
                Name = StationName, Genre = Genre,
                BitRate = SelectedBitrate, SampleRate = SelectedSampleRate
            } : null;
            _encoder.ShoutcastV2Config = ShoutcastV2Enabled ? new StreamConfig
            {
                Host = ShoutcastV2Host, Port = ShoutcastV2Port,
                Username = ShoutcastV2Username, Password = ShoutcastV2Password,
                StreamId = ShoutcastV2StreamId, Name = StationName, Genre = Genre,
                BitRate = SelectedBitrate, SampleRate = SelectedSampleRate
            } : null;

            // Only the exact text "Stereo" gives 2 channels. "Mono" or any other value gives 1.
            int channels = SelectedChannels == "Stereo" ? 2 : 1;
            // Without a mixer, the encoder is told its input is 32-bit float stereo at the
            // selected rate, for example 44100 Hz with 2 channels.
            var sourceFormat = _broadcastMixer?.NativeFormat
                ?? NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(SelectedSampleRate, 2);

            _encoder.Start(sourceFormat, SelectedSampleRate, channels);

            // Success is read from the encoder right after Start, so a failure to go live shows up
            // here in the same call.
            IsConnected = _encoder.IsStreaming;
            if (IsConnected)
            {
                ConnectionStatus = $"Transmitiendo @ {SelectedBitrate} kbps";
                var serverInfo = BuildServerInfo();
                Connected?.Invoke(serverInfo);
                // Resends a title stored while offline. Unlike UpdateSongTitle, this path does not
                // raise MetaSent.
                if (!string.IsNullOrWhiteSpace(_lastTitle))
                    _encoder.UpdateMetadata(_lastTitle);
            }
            else
            {
                HasError = true;
                // Falls back to a fixed message when the encoder gives no error text. The status
                // and the StreamError event get the same string.
                ConnectionStatus = _encoder.LastError ?? "Error de conexión";
                StreamError?.Invoke(_encoder.LastError ?? "Error de conexión");
            }
        }

        [RelayCommand]
        public void StartStreaming() => Connect();

        /// <summary>Desconecta y reconecta con la configuración actual.</summary>
        [RelayCommand]
        public void Reconnect()
        {
            // Setting IsConnected to false here means Connect skips its own Stop, so the encoder
            // is stopped only once.
            _encoder.Stop();
            IsConnected = false;
            Connect();
        }

        [RelayCommand]
        public void Disconnect()
        {
            // Built from the current toggles and hosts, so if they were edited after connecting,
            // this text can differ from what Connected reported.
            var serverInfo = BuildServerInfo();
            _encoder.Stop();
            IsConnected = false;
            HasError = false;
            ConnectionStatus = "Desconectado";
            Disconnected?.Invoke(serverInfo);
        }

        [RelayCommand]
        public void StopStreaming() => Disconnect();

        [RelayCommand]
        public async Task TestIcecastAsync()
        {
            IcecastTestResult = "Probando…";
            try
            {
                using var tcp = new TcpClient();
                // Checks only that a TCP connection opens, with no login or protocol exchange.
                // WaitAsync throws TimeoutException after 5 seconds, and the catch below shows
                // that as a ✗ result.
                await tcp.ConnectAsync(IcecastHost, IcecastPort).WaitAsync(System.TimeSpan.FromSeconds(5));
                IcecastTestResult = $"✓ {IcecastHost}:{IcecastPort} accesible";
            }
            catch (System.Exception ex)
            {
                // Any exception, whether refused, unresolved host or timeout, becomes "✗ " plus
                // its message, which makes IcecastTestFail true.
                IcecastTestResult = $"✗ {ex.Message}";
            }
        }

        [RelayCommand]
        public async Task TestShoutcastAsync()
        {
            ShoutcastTestResult = "Probando…";
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(ShoutcastHost, ShoutcastPort).WaitAsync(System.TimeSpan.FromSeconds(5));
                ShoutcastTestResult = $"✓ {ShoutcastHost}:{ShoutcastPort} accesible";
            }
            catch (System.Exception ex)
            {
                ShoutcastTestResult = $"✗ {ex.Message}";
            }
        }

        [RelayCommand]
        public async Task TestShoutcastV2Async()
        {
            ShoutcastV2TestResult = "Probando…";
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(ShoutcastV2Host, ShoutcastV2Port).WaitAsync(System.TimeSpan.FromSeconds(5));
                ShoutcastV2TestResult = $"✓ {ShoutcastV2Host}:{ShoutcastV2Port} accesible";
            }
            catch (System.Exception ex)
            {
                ShoutcastV2TestResult = $"✗ {ex.Message}";
            }
        }

        /// <summary>
        /// Marks the error and changes the status text only. IsConnected and the encoder are left
        /// as they are.
        /// </summary>
        public void ReportError(string message)
        {
            HasError = true;
            ConnectionStatus = "Error: " + message;
        }

        public void UpdateSongTitle(string title)
        {
            _lastTitle = title;
            // IsStreaming mirrors IsConnected, so the title goes to the server only while live.
            // Otherwise it is just stored for Connect.
            if (IsStreaming)
            {
                _encoder.UpdateMetadata(title);
                MetaSent?.Invoke(title);
            }
        }

        /// <summary>
        /// Lists the enabled servers in a fixed order. For example, with only Icecast on at
        /// localhost, 8000 and /stream, it returns "Icecast localhost:8000/stream". With none
        /// enabled, it returns "servidor".
        /// </summary>
        private string BuildServerInfo()
        {
            var parts = new List<string>();
            if (IcecastEnabled) parts.Add($"Icecast {IcecastHost}:{IcecastPort}{IcecastMount}");
            if (ShoutcastEnabled) parts.Add($"Shoutcast {ShoutcastHost}:{ShoutcastPort}");
            if (ShoutcastV2Enabled) parts.Add($"Shoutcast v2 {ShoutcastV2Host}:{ShoutcastV2Port}");
            return parts.Count > 0 ? string.Join(", ", parts) : "servidor";
        }
    }
}
