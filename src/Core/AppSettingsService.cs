/*
 * Carga la configuración de settings.json (carpeta de datos del usuario, junto a las bases) al
 * construirse y la guarda con Save/SaveQuiet. Save además avisa con SettingsChanged; SaveQuiet no.
 * Los Notify* avisan a mezcladores y vistas de cambios de dispositivos, buses y presets DSP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvreRia.Core.DSP;

namespace EvreRia.Core;

public class AppSettingsService
{
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvreRia");

    /// <summary>Carpeta con una subcarpeta de audios de la hora por locutor.</summary>
    public static string DecirHoraDir => Path.Combine(DataDir, "DecirHora");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly object _lock = new();

    public AppSettings Settings { get; private set; }

    public event Action? SettingsChanged;
    public event Action? AllAudioDevicesChanged;
    public event Action? BusPreviewChanged;
    public event Action<string, string>? DspPresetChanged;
    public event Action? DspPresetsListChanged;

    public AppSettingsService()
    {
        Directory.CreateDirectory(DataDir);
        _filePath = Path.Combine(DataDir, "settings.json");
        Settings = Load();
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(_filePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath), JsonOptions) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        SaveQuiet();
        SettingsChanged?.Invoke();
    }

    public void SaveQuiet()
    {
        lock (_lock)
        {
            try { File.WriteAllText(_filePath, JsonSerializer.Serialize(Settings, JsonOptions)); }
            catch { }
        }
    }

    /// <summary>Borra settings.json y vuelve a los valores por defecto.</summary>
    public void ResetToDefaults()
    {
        try { File.Delete(_filePath); } catch { }
        Settings = new AppSettings();
    }

    /// <summary>Nombres de las subcarpetas de DecirHoraDir.</summary>
    public List<string> GetLocutors()
    {
        if (!Directory.Exists(DecirHoraDir)) return new List<string>();
        return Directory.GetDirectories(DecirHoraDir).Select(Path.GetFileName).OfType<string>().OrderBy(n => n).ToList();
    }

    /// <summary>Crea la carpeta de audio FolderName en cada unidad usable.</summary>
    public void EnsureAudioFoldersExist()
    {
        foreach (var drive in DriveInfo.GetDrives().Where(DriveHelper.IsUsable))
        {
            try { Directory.CreateDirectory(Path.Combine(drive.RootDirectory.FullName, Settings.FolderName)); }
            catch { }
        }
    }

    public void AddOrUpdatePreset(DspPreset preset)
    {
        int i = Settings.DspPresets.FindIndex(p => p.Name == preset.Name);
        if (i >= 0) Settings.DspPresets[i] = preset;
        else Settings.DspPresets.Add(preset);
    }

    public bool DeletePreset(string name) => Settings.DspPresets.RemoveAll(p => p.Name == name) > 0;

    public void SetBusPreset(string busKey, string presetName) => Settings.BusPresets[busKey] = presetName;

    /// <summary>Guarda y avisa que cambiaron los dispositivos de audio.</summary>
    public void NotifyAudioDevicesChanged()
    {
        Save();
        AllAudioDevicesChanged?.Invoke();
    }

    public void NotifyDspPresetChanged(string busKey, string presetName) => DspPresetChanged?.Invoke(busKey, presetName);

    public void NotifyDspPresetsListChanged() => DspPresetsListChanged?.Invoke();

    public void RaiseBusPreview() => BusPreviewChanged?.Invoke();

    public void NotifyReload() => SettingsChanged?.Invoke();
}
