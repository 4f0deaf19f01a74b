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

    /// <summary>Tiras del panel: las cuatro columnas, la salida al aire (sin fader), las entradas y el cue.</summary>
    public IReadOnlyList<MixerChannel> Channels { get; }
    private readonly DispatcherTimer _meterTimer;
    /// <summary>Volumen de las entradas al aire: el bus sólo lo aplica mientras suena, así que se guarda aquí.</summary>
    private float _micVolume = 1f, _auxVolume = 1f;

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
            new("Mic", () => _micVolume, v => inputs.Mic.SetMainVolume(_micVolume = v), () => InputPeaks(inputs.Mic, inputs.MicCue),
                on => SwitchInput(inputs.Mic, on, _micVolume, toAir: true), on => SwitchInput(inputs.MicCue, on, 1f, toAir: false)),
            new("Aux", () => _auxVolume, v => inputs.Aux.SetMainVolume(_auxVolume = v), () => InputPeaks(inputs.Aux, inputs.AuxCue),
                on => SwitchInput(inputs.Aux, on, _auxVolume, toAir: true), on => SwitchInput(inputs.AuxCue, on, 1f, toAir: false)),
            new("CUE", () => cue.Volume, v => cue.Volume = v, () => (cue.PeakL, cue.PeakR, cue.PeakL, cue.PeakR),
                cueSwitch: on =>
                {
                    // El CUE escucha lo que sale al aire: captura del dispositivo Master hacia el del CUE.
                    if (on) inputs.MasterLoopback.Start(settings.Settings.MasterBus.DeviceId, settings.Settings.CueBus.DeviceId);
                    else inputs.MasterLoopback.Stop();
                    return inputs.MasterLoopback.IsActive;
                }),
        ];
        _meterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _meterTimer.Tick += (_, _) =>
        {
            if (!IsExpanded) return;
            foreach (var channel in Channels) channel.Refresh();
        };
        _meterTimer.Start();
    }

    private static (float, float, float, float) InputPeaks(AudioInputBus air, AudioInputBus cue)
    {
        float l = Math.Max(air.PeakL, cue.PeakL), r = Math.Max(air.PeakR, cue.PeakR);
        return (l, r, l, r);
    }

    /// <summary>
    /// Enciende una entrada con la captura por defecto hacia el dispositivo y canales del bus Master
    /// (al aire) o hacia el del CUE, o la apaga. Sin dispositivo elegido, o si no arranca, queda apagada.
    /// </summary>
    private bool SwitchInput(AudioInputBus bus, bool on, float volume, bool toAir)
    {
        if (!on) { bus.Stop(); return false; }
        var b = toAir ? _settings.Settings.MasterBus : _settings.Settings.CueBus;
        if (string.IsNullOrEmpty(b.DeviceId)) return false;
        try
        {
            if (toAir) bus.Start(string.Empty, mainDeviceId: b.DeviceId, mainVolume: volume, mainChL: b.ChannelL, mainChR: b.ChannelR);
            else bus.Start(string.Empty, cueDeviceId: b.DeviceId);
            return bus.IsActive;
        }
        catch { return false; }
    }
}
