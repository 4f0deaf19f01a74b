/*
 * The DSP preset assigned to the output bus, kept in the settings' BusPresets under "OutputBus".
 * Changing it raises PresetChanged with the bus key and the preset name; SaveBusPresets writes the
 * assignments to the settings file.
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
        get => _settingsService.Settings.BusPresets.TryGetValue("OutputBus", out var preset) ? preset : "None";
        set
        {
            _settingsService.SetBusPreset("OutputBus", value);
            PresetChanged?.Invoke("OutputBus", value);
        }
    }

    public void SaveBusPresets() => _settingsService.SaveQuiet();
}
