/*
 * The DSP preset assigned to each bus, kept in the settings' BusPresets under the bus key
 * ("OutputBus" for the air output, and the window mixers' keys). Changing one raises PresetChanged
 * with the bus key and the preset name; SaveBusPresets writes the assignments to the settings file.
 */
namespace EvreRia.Core.AudioEngine;

public class BusPresetManager
{
    private readonly AppSettingsService _settingsService;

    public event Action<string, string>? PresetChanged;

    public BusPresetManager(AppSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public string OutputBusPreset
    {
        get => this["OutputBus"];
        set => this["OutputBus"] = value;
    }

    /// <summary>
    /// Preset de cualquier bus por su clave de BusPresets: "OutputBus" o el de un mixer de ventana
    /// ("PlayerBus", "CommercialsBus", "ShotsBus", "ScheduleBus").
    /// </summary>
    public string this[string busKey]
    {
        get => _settingsService.Settings.BusPresets.TryGetValue(busKey, out var preset) ? preset : "None";
        set
        {
            _settingsService.SetBusPreset(busKey, value);
            PresetChanged?.Invoke(busKey, value);
        }
    }

    public void SaveBusPresets() => _settingsService.SaveQuiet();
}
