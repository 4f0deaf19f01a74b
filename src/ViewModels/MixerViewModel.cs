/*
 * Franja del mixer al pie de la ventana principal (Views/Panels/MixerPanel). Reúne las columnas
 * de audio (Player, Shots, Pautas, Schedule), la salida al aire, las entradas y el cue; el panel
 * sólo cambia IsExpanded y se redimensiona al recibir el cambio.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvreRia.Core;
using EvreRia.Core.AudioEngine;
using EvreRia.Core.Streaming;

namespace EvreRia.ViewModels;

public partial class MixerViewModel : ObservableObject
{
    private readonly AppSettingsService _settings;
    private readonly PlayerViewModel _player;
    private readonly ShotsViewModel _shots;
    private readonly PautasPlayerViewModel _pautas;
    private readonly ScheduleViewModel _schedule;
    private readonly BroadcastMixer _broadcast;
    private readonly AudioInputService _inputs;
    private readonly CueMixerEngine _cue;

    /// <summary>Panel desplegado (canales visibles) o sólo la pestaña.</summary>
    [ObservableProperty] private bool _isExpanded;

    public MixerViewModel(AppSettingsService settings, PlayerViewModel player, ShotsViewModel shots,
        PautasPlayerViewModel pautas, ScheduleViewModel schedule, BroadcastMixer broadcast,
        AudioInputService inputs, CueMixerEngine cue)
    {
        _settings = settings;
        _player = player;
        _shots = shots;
        _pautas = pautas;
        _schedule = schedule;
        _broadcast = broadcast;
        _inputs = inputs;
        _cue = cue;
    }
}
