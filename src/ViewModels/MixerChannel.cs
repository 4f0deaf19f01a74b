/*
 * Una tira del mixer: el nombre de la columna, su fader y sus medidores. El fader lee y escribe
 * el volumen del view model de la columna; Refresh vuelve a leer los niveles, que los mixers de
 * audio no notifican. Sin setter de volumen la tira sólo mide.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvreRia.ViewModels;

public partial class MixerChannel : ObservableObject
{
    private readonly Func<float> _getVolume;
    private readonly Action<float>? _setVolume;
    private readonly Func<(float levelL, float levelR, float peakL, float peakR)> _levels;

    [ObservableProperty] private float _levelL;
    [ObservableProperty] private float _levelR;
    [ObservableProperty] private float _peakL;
    [ObservableProperty] private float _peakR;

    public MixerChannel(string name, Func<float> getVolume, Action<float>? setVolume,
        Func<(float, float, float, float)> levels)
    {
        Name = name;
        _getVolume = getVolume;
        _setVolume = setVolume;
        _levels = levels;
    }

    public string Name { get; }
    public bool HasFader => _setVolume != null;

    public float Volume
    {
        get => _getVolume();
        set { _setVolume?.Invoke(value); OnPropertyChanged(); }
    }

    public void Refresh() => (LevelL, LevelR, PeakL, PeakR) = _levels();
}
