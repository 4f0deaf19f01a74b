/*
 * Franja del mixer al pie de la ventana principal (Views/Panels/MixerPanel). Reúne las columnas
 * de audio (Player, Shots, Pautas, Schedule), la salida al aire, las entradas y el cue; el panel
 * sólo cambia IsExpanded y se redimensiona al recibir el cambio. Cada columna es una tira con su
 * fader y sus medidores, que se releen cada 50 ms mientras el panel está desplegado.
 */
using System.Windows.Threading;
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

    /// <summary>Tiras del panel: las cuatro columnas y la salida al aire (sin fader).</summary>
    public IReadOnlyList<MixerChannel> Channels { get; }
    private readonly DispatcherTimer _meterTimer;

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

        Channels =
        [
            new("Player", () => player.Volume, v => player.Volume = v, () => (player.LevelL, player.LevelR, player.PeakL, player.PeakR)),
            new("Shots", () => shots.Volume, v => shots.Volume = v, () => (shots.LevelL, shots.LevelR, shots.PeakL, shots.PeakR)),
            new("Pautas", () => pautas.Volume, v => pautas.Volume = v, () => (pautas.LevelL, pautas.LevelR, pautas.PeakL, pautas.PeakR)),
            new("Schedule", () => schedule.Volume, v => schedule.Volume = v, () => (schedule.LevelL, schedule.LevelR, schedule.PeakL, schedule.PeakR)),
            new("Aire", () => settings.Settings.MasterVolume, null, () => (broadcast.LevelL, broadcast.LevelR, broadcast.PeakL, broadcast.PeakR)),
        ];
        _meterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _meterTimer.Tick += (_, _) =>
        {
            if (!IsExpanded) return;
            foreach (var channel in Channels) channel.Refresh();
        };
        _meterTimer.Start();
    }
}
