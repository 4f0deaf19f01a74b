/*
 * Una tira del mixer: el nombre de la columna, su fader y sus medidores. El fader lee y escribe
 * el volumen del view model de la columna; Refresh vuelve a leer los niveles, que los mixers de
 * audio no notifican. Sin setter de volumen la tira sólo mide. Las entradas y el cue traen además
 * interruptores (al aire, CUE): cada uno recibe el estado pedido y devuelve el que quedó.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvreRia.ViewModels;

public partial class MixerChannel : ObservableObject
{
    private readonly Func<float> _getVolume;
    private readonly Action<float>? _setVolume;
    private readonly Func<(float levelL, float levelR, float peakL, float peakR)> _levels;
    private readonly Func<bool, bool>? _airSwitch;
    private readonly Func<bool, bool>? _cueSwitch;
    private bool _isOnAir;
    private bool _isCue;

    [ObservableProperty] private float _levelL;
    [ObservableProperty] private float _levelR;
    [ObservableProperty] private float _peakL;
    [ObservableProperty] private float _peakR;

    public MixerChannel(string name, Func<float> getVolume, Action<float>? setVolume,
        Func<(float, float, float, float)> levels, Func<bool, bool>? airSwitch = null, Func<bool, bool>? cueSwitch = null)
    {
        Name = name;
        _getVolume = getVolume;
        _setVolume = setVolume;
        _levels = levels;
        _airSwitch = airSwitch;
        _cueSwitch = cueSwitch;
    }

    public string Name { get; }
    public bool HasFader => _setVolume != null;

    public float Volume
    {
        get => _getVolume();
        set { _setVolume?.Invoke(value); OnPropertyChanged(); }
    }

    public bool HasAirSwitch => _airSwitch != null;
    public bool HasCueSwitch => _cueSwitch != null;

    /// <summary>Un bus que no arranca deja el interruptor apagado.</summary>
    public bool IsOnAir
    {
        get => _isOnAir;
        set { _isOnAir = _airSwitch?.Invoke(value) ?? false; OnPropertyChanged(); }
    }

    public bool IsCue
    {
        get => _isCue;
        set { _isCue = _cueSwitch?.Invoke(value) ?? false; OnPropertyChanged(); }
    }

    public void Refresh() => (LevelL, LevelR, PeakL, PeakR) = _levels();
}
