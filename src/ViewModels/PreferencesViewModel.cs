/*
 * Loads station, folder, announcer, startup and audio settings from AppSettingsService into
 * bindable properties, lets the screen edit them, and writes them back through
 * SaveWithMigrationAsync or SaveDirect. The Master and CUE bus rows are watched through
 * PropertyChanged: channel, mono and device edits are pushed straight into the settings bus
 * configs, and a mono clash on a shared device moves the other row's channel. The handler is
 * detached whenever this code writes row values itself, so its own writes do not loop back. DSP
 * presets are edited on a deep copy and only written on save, where a rename is carried over to
 * every bus using it.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using EvreRia.Core;
using EvreRia.Core.AudioEngine;
using EvreRia.Core.DSP;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels
{
    public partial class PreferencesViewModel : ObservableObject
    {
        private readonly AppSettingsService _settingsService;
        private readonly AudioFileRepository _repo;

        [ObservableProperty] private string _stationName = "EvreRia";
        /// <summary>
        /// Preview and HasPathChanged are both computed from FolderName, so both are re-notified
        /// whenever it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Preview))]
        [NotifyPropertyChangedFor(nameof(HasPathChanged))]
        private string _folderName  = "EvreRia";

        [ObservableProperty] private bool _startWithWindows;
        [ObservableProperty] private bool _autoPlayOnStartup;

        /// <summary>
        /// Baseline for HasPathChanged and the old folder name used by the migration; it changes
        /// only at the end of a save.
        /// </summary>
        public string OriginalFolderName { get; private set; } = "EvreRia";
        /// <summary>
        /// The name is trimmed and compared case-insensitively, so "evreria " against
        /// "EvreRia" counts as unchanged, and a blank name never counts as a change.
        /// </summary>
        public bool HasPathChanged => !string.IsNullOrWhiteSpace(FolderName) &&
                                      !FolderName.Trim().Equals(OriginalFolderName, StringComparison.OrdinalIgnoreCase);

        public ObservableCollection<string> Locutors { get; } = new();
        [ObservableProperty] private string _selectedLocutor = string.Empty;

        public string Preview
        {
            get
            {
                // Otherwise gives one line per usable drive: with drives C and D and folder
                // "Radio" the text is "C:\Radio" and "D:\Radio" on separate lines.
                if (string.IsNullOrWhiteSpace(FolderName)) return "(ninguna)";
                return string.Join("\n",
                    DriveInfo.GetDrives().Where(DriveHelper.IsUsable)
                             .Select(d => Path.Combine(d.RootDirectory.FullName, FolderName)));
            }
        }

        public ObservableCollection<AudioDeviceInfo> AudioOutputDevices { get; } = new();
        public ObservableCollection<AudioDeviceInfo> AudioInputDevices  { get; } = new();

        public ObservableCollection<AudioBusRow> AudioBuses { get; } = new();

        [ObservableProperty] private float _masterVolume = 1.0f;

        [ObservableProperty] private string _defaultMicDeviceName = "(ninguno)";
        [ObservableProperty] private string _defaultAuxDeviceName = "(ninguno)";

        [ObservableProperty] private bool _outputDspEnabled;

        public ObservableCollection<DspPreset> Presets { get; } = new();
        [ObservableProperty] private DspPreset? _selectedPreset;
        [ObservableProperty] private DspPreset? _editingPreset;
        [ObservableProperty] private bool _isEditingPreset;
        [ObservableProperty] private string _newPresetName = string.Empty;
        [ObservableProperty] private bool _isNewPresetDialogVisible;
        private string? _editingOriginalName;

        private const string RunRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string AppRegistryName = "EvreRia";

        /// <summary>
        /// The constructor assigns the argument with the null-forgiving operator, so this can still
        /// hold null when no streaming view model is passed; the save methods guard it with ?.
        /// </summary>
        public StreamingViewModel Streaming { get; }
        public BusPresetManager? BusPresetManager { get; }

        public PreferencesViewModel(AppSettingsService settingsService, AudioFileRepository repo, StreamingViewModel? streaming = null, BusPresetManager? busPresetManager = null)
        {
            _settingsService = settingsService;
            _repo = repo;
            Streaming = streaming!;
            BusPresetManager = busPresetManager;

            StationName       = _settingsService.Settings.StationName;
            FolderName        = _settingsService.Settings.FolderName;
            // Captured from the loaded settings, so the first HasPathChanged check compares
            // against the folder currently on disk.
            OriginalFolderName = FolderName;

            MasterVolume = _settingsService.Settings.MasterVolume;

            SelectedLocutor = _settingsService.Settings.SelectedLocutor;
            StartWithWindows = GetStartWithWindows();
            AutoPlayOnStartup = _settingsService.Settings.AutoPlayOnStartup;

            RefreshLocutors();

            // Exactly two rows exist; ResolveCrossRowMonoConflict depends on this, taking the
            // first row that is not the changed one as its only sibling.
            AudioBuses.Add(new AudioBusRow { BusKey = "Master", DisplayName = "Master (Salida a altavoces)" });
            AudioBuses.Add(new AudioBusRow { BusKey = "CUE",    DisplayName = "CUE / Monitor (Auriculares)" });
            foreach (var row in AudioBuses)
            {
                row.PropertyChanged += OnBusRowChannelChanged;
            }

            // Attached only when a manager is supplied; without one, preset changes made elsewhere
            // are neither saved nor forwarded from here.
            if (BusPresetManager != null)
            {
                BusPresetManager.PresetChanged += OnDspPresetChanged;
            }

            // The row handlers are already attached at this point, but RefreshAudioDevices
            // detaches them while restoring rows, so loading does not write back to settings.
            RefreshAudioDevices();
            RefreshPresets();
        }

        [RelayCommand]
        public void RefreshLocutors()
        {
            var locutors = _settingsService.GetLocutors();
            // The selection is taken before Clear so it can be kept when the same name is still
            // listed; otherwise the first announcer is chosen, or the empty string when the list
            // is empty.
            string previousSelection = SelectedLocutor;
            Locutors.Clear();
            foreach (var l in locutors) Locutors.Add(l);
            SelectedLocutor = Locutors.Contains(previousSelection)
                ? previousSelection
                : Locutors.FirstOrDefault() ?? string.Empty;
        }

        private void OnBusRowChannelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only routing properties matter; any other property change on a row is ignored.
            if (e.PropertyName is not (nameof(AudioBusRow.ChannelL) or nameof(AudioBusRow.ChannelR) or nameof(AudioBusRow.IsMono) or nameof(AudioBusRow.SelectedDevice)))
                return;
            if (sender is not AudioBusRow row) return;

            ResolveCrossRowMonoConflict(row);
            PushRowToSettings(row);
        }

        /// <summary>
        /// Two mono rows on the same device must not share a channel. Device ids are compared
        /// case-insensitively, and a row without a device counts as an empty id. Example: Master
        /// mono on channel 0, then CUE is set mono on channel 0 of the same device, so Master is
        /// moved to another channel by PickDifferentChannel and pushed to settings as well.
        /// </summary>
        private void ResolveCrossRowMonoConflict(AudioBusRow changed)
        {
            if (!changed.IsMono) return;
            var sibling = AudioBuses.FirstOrDefault(r => !ReferenceEquals(r, changed));
            if (sibling == null || !sibling.IsMono) return;
            if (!string.Equals(changed.SelectedDevice?.DeviceId ?? "",
                               sibling.SelectedDevice?.DeviceId ?? "", StringComparison.OrdinalIgnoreCase))
                return;
            // In mono only the left channel is routed, so only ChannelL is compared.
            if (sibling.ChannelL != changed.ChannelL) return;

            // Detaching stops the sibling's own change event from running this method again for
            // the sibling.
            sibling.PropertyChanged -= OnBusRowChannelChanged;
            sibling.ChannelL = sibling.PickDifferentChannel(changed.ChannelL);
            sibling.PropertyChanged += OnBusRowChannelChanged;
            PushRowToSettings(sibling);
        }

        [RelayCommand]
        public void SplitMasterCueInY()
        {
            var master = AudioBuses.FirstOrDefault(r => r.BusKey == "Master");
            var cue    = AudioBuses.FirstOrDefault(r => r.BusKey == "CUE");
            if (master == null || cue == null) return;

            var device = master.SelectedDevice ?? cue.SelectedDevice
                         ?? AudioOutputDevices.FirstOrDefault();
            if (device == null) return;

            // Handlers are off during the bulk edit so the partial states in between do not
            // trigger conflict handling; the finally block restores them even if a setter throws.
            master.PropertyChanged -= OnBusRowChannelChanged;
            cue.PropertyChanged    -= OnBusRowChannelChanged;
            try
            {
                master.SelectedDevice = device;
                cue.SelectedDevice    = device;

                master.IsMono = true;
                cue.IsMono    = true;
                master.ChannelL = 0;
                cue.ChannelL    = master.AvailableChannels.Count > 1 ? 1 : 0;
            }
            finally
            {
                master.PropertyChanged += OnBusRowChannelChanged;
                cue.PropertyChanged    += OnBusRowChannelChanged;
            }

            // Since the handlers were detached, both rows are pushed here explicitly.
            PushRowToSettings(master);
            PushRowToSettings(cue);
        }

        private void PushRowToSettings(AudioBusRow row)
        {
            var settings = _settingsService.Settings;
            AudioOutputConfig? cfg = row.BusKey switch
            {
                "CUE"    => settings.CueBus,
                "Master" => settings.MasterBus,
                _        => null,
            };
            if (cfg == null) return;
            cfg.DeviceId = row.SelectedDevice?.DeviceId ?? "";
            cfg.ChannelL = row.ChannelL;
            cfg.ChannelR = row.ChannelR;
            cfg.IsMono   = row.IsMono;
            _settingsService.RaiseBusPreview();
        }

        private void OnDspPresetChanged(string busKey, string presetName)
        {
            // The bus assignments are saved before listeners are told, so anything reacting to the
            // notification reads the stored state.
            BusPresetManager?.SaveBusPresets();
            _settingsService.NotifyDspPresetChanged(busKey, presetName);
        }

        [RelayCommand]
        public void RefreshAudioDevices()
        {
            AudioOutputDevices.Clear();
            AudioInputDevices.Clear();

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                foreach (var dev in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    using var _ = dev;
                    AudioOutputDevices.Add(new AudioDeviceInfo
                    {
                        DeviceId = dev.ID,
                        FriendlyName = dev.FriendlyName,
                        IsInput = false,
                    });
                }
            }
            catch { }

            try
            {
                foreach (var (id, name) in WasapiHelper.GetCaptureDevices())
                {
                    AudioInputDevices.Add(new AudioDeviceInfo
                    {
                        DeviceId = id,
                        FriendlyName = name,
                        IsInput = true,
                    });
                }
            }
            catch { }

            var s = _settingsService.Settings;
            RestoreBusRow("Master", s.MasterBus);
            RestoreBusRow("CUE",    s.CueBus);

            // Both names come from the same query for the default multimedia capture endpoint, so
            // they are always equal.
            DefaultMicDeviceName = GetDefaultCaptureDeviceName();
            DefaultAuxDeviceName = GetDefaultCaptureDeviceName();

            // The generated setter calls OnOutputDspEnabledChanged only when the value actually
            // differs from the current one.
            OutputDspEnabled = s.OutputDspEnabled;
        }

        private static string GetDefaultCaptureDeviceName()
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                return dev.FriendlyName;
            }
            catch { return "(dispositivo predeterminado no disponible)"; }
        }

        private void RestoreBusRow(string key, AudioOutputConfig cfg)
        {
            var row = AudioBuses.FirstOrDefault(r => r.BusKey == key);
            if (row == null) return;

            row.PropertyChanged -= OnBusRowChannelChanged;
            row.SelectedDevice = AudioOutputDevices.FirstOrDefault(d => d.DeviceId == cfg.DeviceId)
                                 ?? AudioOutputDevices.FirstOrDefault();
            row.IsMono = cfg.IsMono;
            row.ChannelL = cfg.ChannelL;
            row.ChannelR = cfg.ChannelR;
            row.PropertyChanged += OnBusRowChannelChanged;
        }

        public void SaveAudioSettings()
        {
            var s = _settingsService.Settings;
            s.MasterVolume = MasterVolume;
            SaveBusRow("Master", s.MasterBus);
            SaveBusRow("CUE",    s.CueBus);
            s.OutputDspEnabled = OutputDspEnabled;
        }

        private void SaveBusRow(string key, AudioOutputConfig cfg)
        {
            var row = AudioBuses.FirstOrDefault(r => r.BusKey == key);
            if (row == null) return;
            // A row without a device is stored as an empty id, which RestoreBusRow later fails to
            // match and replaces with the first output.
            cfg.DeviceId = row.SelectedDevice?.DeviceId ?? "";
            cfg.ChannelL = row.ChannelL;
            cfg.ChannelR = row.ChannelR;
            cfg.IsMono = row.IsMono;
        }

        public async Task SaveWithMigrationAsync(MigrationMode mode)
        {
            string newName = FolderName.Trim();
            string oldName = OriginalFolderName;

            if (mode is MigrationMode.MoveFiles or MigrationMode.PointOnly)
            {
                foreach (var drive in DriveInfo.GetDrives().Where(DriveHelper.IsUsable))
                {
                    string oldPath = Path.Combine(drive.RootDirectory.FullName, oldName);
                    string newPath = Path.Combine(drive.RootDirectory.FullName, newName);
                    if (!Directory.Exists(oldPath)) continue;

                    if (mode == MigrationMode.MoveFiles) MoveDirectoryContents(oldPath, newPath);
                    await _repo.UpdatePathPrefixAsync(oldPath, newPath);
                }
            }

            _settingsService.Settings.StationName   = StationName.Trim();
            _settingsService.Settings.FolderName    = newName;
            _settingsService.Settings.SelectedLocutor = SelectedLocutor;
            _settingsService.Settings.AutoPlayOnStartup = AutoPlayOnStartup;

            SaveAudioSettings();
            // Steps run in order: settings object, audio, streaming, registry, then the device
            // notification, so listeners see the updated settings.
            Streaming?.SaveSettings();
            ApplyStartWithWindows(StartWithWindows);
            _settingsService.NotifyAudioDevicesChanged();

            // Done last, so later HasPathChanged checks compare against the saved name.
            OriginalFolderName = newName;
        }

        public void SaveDirect()
        {
            if (string.IsNullOrWhiteSpace(FolderName)) return;

            _settingsService.Settings.StationName   = StationName.Trim();
            _settingsService.Settings.FolderName    = FolderName.Trim();
            _settingsService.Settings.SelectedLocutor = SelectedLocutor;
            _settingsService.Settings.AutoPlayOnStartup = AutoPlayOnStartup;

            SaveAudioSettings();
            Streaming?.SaveSettings();
            ApplyStartWithWindows(StartWithWindows);
            _settingsService.NotifyAudioDevicesChanged();

            OriginalFolderName = FolderName.Trim();
        }

        public async Task ResetDatabaseAsync()
        {
            // The repository is cleared first, then NotifyReload is sent so listeners reload from
            // the emptied database.
            await _repo.ClearAllAsync();
            _settingsService.NotifyReload();
        }

        [RelayCommand]
        public void OpenDecirHoraFolder()
        {
            string dir = AppSettingsService.DecirHoraDir;
            // CreateDirectory does nothing when the folder exists and lets Explorer open a folder
            // that was not there yet.
            Directory.CreateDirectory(dir);
            System.Diagnostics.Process.Start("explorer.exe", dir);
        }

        [RelayCommand]
        public void ResetDefaults()
        {
            // Resets the settings, starts a new instance of the current executable (falling back
            // to the assembly location when ProcessPath is null), then shuts down this one.
            _settingsService.ResetToDefaults();
            System.Diagnostics.Process.Start(
                Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location);
            Application.Current.Shutdown();
        }

        [RelayCommand]
        public void ShowNewPresetDialog()
        {
            NewPresetName = string.Empty;
            IsNewPresetDialogVisible = true;
        }

        [RelayCommand]
        public void CancelNewPreset()
        {
            IsNewPresetDialogVisible = false;
        }

        [RelayCommand]
        public void CreateNewPreset()
        {
            string name = NewPresetName.Trim();
            // A blank or already used name (compared case-sensitively) returns without closing the
            // dialog.
            if (string.IsNullOrWhiteSpace(name)) return;
            if (Presets.Any(p => p.Name == name)) return;

            var preset = new DspPreset { Name = name };
            _settingsService.AddOrUpdatePreset(preset);
            _settingsService.Save();

            RefreshPresets();
            // Selecting the new preset runs OnSelectedPresetChanged, which opens a copy of it for
            // editing.
            SelectedPreset = Presets.FirstOrDefault(p => p.Name == name);
            IsNewPresetDialogVisible = false;
        }

        [RelayCommand]
        public void SavePreset()
        {
            // IsEditingPreset is false for "None", so that preset can never be saved or renamed
            // here.
            if (EditingPreset == null || !IsEditingPreset) return;

            string newName = EditingPreset.Name.Trim();
            if (string.IsNullOrWhiteSpace(newName) || newName == "None") return;

            // Example: editing "Voz" and renaming it to "Voz2" makes isRename true; if "Voz2"
            // already exists the save stops. Otherwise buses assigned to "Voz" are switched to
            // "Voz2" and "Voz" is deleted.
            bool isRename = _editingOriginalName != null && _editingOriginalName != newName;
            if (isRename && Presets.Any(p => p.Name == newName)) return;

            EditingPreset.Name = newName;
            _settingsService.AddOrUpdatePreset(EditingPreset);

            if (isRename && _editingOriginalName != null)
            {
                string oldName = _editingOriginalName;
                // The keys are copied to a list so the loop is not disturbed if SetBusPreset
                // changes the dictionary.
                foreach (var busKey in _settingsService.Settings.BusPresets.Keys.ToList())
                {
                    if (_settingsService.Settings.BusPresets[busKey] == oldName)
                        _settingsService.SetBusPreset(busKey, newName);
                }
                _settingsService.DeletePreset(oldName);
            }

            _settingsService.Save();
            _settingsService.NotifyDspPresetsListChanged();

            // Each bus now using this preset is told, so listeners on it pick up the edited
            // values.
            foreach (var kvp in _settingsService.Settings.BusPresets)
            {
                if (kvp.Value == newName)
                    _settingsService.NotifyDspPresetChanged(kvp.Key, newName);
            }

            RefreshPresets();
            SelectedPreset = Presets.FirstOrDefault(p => p.Name == newName);
            // Also set here for the case where the reselected object is the same reference, when
            // the generated setter does not call OnSelectedPresetChanged.
            _editingOriginalName = newName;
        }

        [RelayCommand]
        public void CancelEdit()
        {
            // Clearing the selection discards the edited copy through OnSelectedPresetChanged.
            SelectedPreset = null;
        }

        [RelayCommand]
        public void DeleteSelectedPreset()
        {
            if (SelectedPreset == null || SelectedPreset.Name == "None") return;
            // Settings are saved and the list rebuilt only when DeletePreset reports success.
            if (_settingsService.DeletePreset(SelectedPreset.Name))
            {
                _settingsService.Save();
                SelectedPreset = null;
                RefreshPresets();
            }
        }

        private void RefreshPresets()
        {
            Presets.Clear();
            foreach (var p in _settingsService.Settings.DspPresets)
                Presets.Add(p);
        }

        partial void OnOutputDspEnabledChanged(bool value)
        {
            // Written to settings at once rather than on save, and the output bus is told its
            // current preset, or "None" without a manager.
            _settingsService.Settings.OutputDspEnabled = value;
            _settingsService.NotifyDspPresetChanged("OutputBus", BusPresetManager?.OutputBusPreset ?? "None");
        }

        partial void OnSelectedPresetChanged(DspPreset? value)
        {
            if (value == null)
            {
                EditingPreset = null;
                IsEditingPreset = false;
                _editingOriginalName = null;
                return;
            }

            EditingPreset = ClonePreset(value);
            _editingOriginalName = value.Name;
            IsEditingPreset = value.Name != "None";
        }

        private static DspPreset ClonePreset(DspPreset source)
        {
            return new DspPreset
            {
                Name = source.Name,
                Equalizer = new EqualizerPreset
                {
                    IsEnabled = source.Equalizer.IsEnabled,
                    Bands = source.Equalizer.Bands.Select(b => new EqBandPreset
                    {
                        Frequency = b.Frequency,
                        Bandwidth = b.Bandwidth,
                        Gain = b.Gain
                    }).ToList()
                },
                Compressor = new CompressorPreset
                {
                    IsEnabled = source.Compressor.IsEnabled,
                    Threshold = source.Compressor.Threshold,
                    Ratio = source.Compressor.Ratio,
                    AttackMs = source.Compressor.AttackMs,
                    ReleaseMs = source.Compressor.ReleaseMs
                },
                Limiter = new LimiterPreset
                {
                    IsEnabled = source.Limiter.IsEnabled,
                    Threshold = source.Limiter.Threshold,
                    AttackMs = source.Limiter.AttackMs,
                    ReleaseMs = source.Limiter.ReleaseMs
                },
                Agc = new AgcPreset
                {
                    IsEnabled = source.Agc.IsEnabled,
                    TargetLevel = source.Agc.TargetLevel,
                    ResponseTimeMs = source.Agc.ResponseTimeMs
                },
                Fade = new FadePreset
                {
                    IsEnabled = source.Fade.IsEnabled,
                    FadeDurationMs = source.Fade.FadeDurationMs
                }
            };
        }

        private static void MoveDirectoryContents(string src, string dst)
        {
            try { Directory.CreateDirectory(dst); } catch { return; }
            // A file that cannot be moved (already at the destination, or locked) keeps the source
            // folder, so it is not lost.
            bool allMoved = true;
            foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                try
                {
                    string rel = file[src.Length..].TrimStart(Path.DirectorySeparatorChar);
                    string dest = Path.Combine(dst, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Move(file, dest, overwrite: false);
                }
                catch { allMoved = false; }
            }
            if (allMoved)
                try { Directory.Delete(src, recursive: true); } catch { }
        }

        private static bool GetStartWithWindows()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, false);
                return key?.GetValue(AppRegistryName) != null;
            }
            catch { return false; }
        }

        private static void ApplyStartWithWindows(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, writable: true);
                if (key == null) return;
                if (enable)
                {
                    string exePath = Environment.ProcessPath
                                     ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
                    key.SetValue(AppRegistryName, $"\"{exePath}\"");
                }
                else
                {
                    key.DeleteValue(AppRegistryName, throwOnMissingValue: false);
                }
            }
            catch { }
        }
    }
}
