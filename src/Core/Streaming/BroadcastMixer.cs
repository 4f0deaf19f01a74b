/*
 * The air bus: the outputs of the four window mixers (Shots, Player, Pautas, Schedule) summed in
 * stereo IEEE float at the master rate, scaled by the master volume, passed through the output DSP
 * chain (MixerEngine.OutputDsp, which follows the "OutputBus" preset) when Preferencias turns it
 * on, and metered. Every block that
 * is read is handed to StreamEncoder.OnSamplesAvailable, and the settings' master bus device reads
 * the sum through a PhysicalChannelRouter. A device change rebuilds that output; if the device
 * can't be opened, nothing reads the bus until the next change.
 */
using App2;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using EvreRia.Core.AudioEngine;
using EvreRia.Core.DSP;
using MeteringSampleProvider = EvreRia.Core.AudioEngine.MeteringSampleProvider;

namespace EvreRia.Core.Streaming;

public sealed class BroadcastMixer : IDisposable
{
    private readonly AppSettingsService _settingsService;
    private readonly VolumeSampleProvider _masterVolume;
    private readonly MeteringSampleProvider _meter;
    private PhysicalChannelRouter? _busRouter;
    private WasapiOut? _busOutput;
    private readonly object _busLock = new();

    public BroadcastMixer(StreamEncoder encoder, ShotsMixer shots, PlayerMixer player, PautasMixer pautas,
        ScheduleMixer schedule, AppSettingsService settingsService, int sampleRate = 44100, DspChain? outputDsp = null)
    {
        _settingsService = settingsService;
        NativeFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        var mixer = new MixingSampleProvider(NativeFormat) { ReadFully = true };
        foreach (IWindowMixer window in new IWindowMixer[] { shots, player, pautas, schedule })
            mixer.AddMixerInput(WaveFormatConverter.ConvertTo(window.WindowOutput, NativeFormat));
        _masterVolume = new VolumeSampleProvider(mixer) { Volume = settingsService.Settings.MasterVolume };
        ISampleProvider processed = _masterVolume;
        if (outputDsp is not null)
        {
            outputDsp.SetInput(_masterVolume);
            processed = new OutputDspProvider(_masterVolume, outputDsp, () => _settingsService.Settings.OutputDspEnabled);
        }
        _meter = new MeteringSampleProvider(processed);
        Output = new SamplesAvailableProvider(_meter, encoder.OnSamplesAvailable);

        _settingsService.SettingsChanged += OnSettingsChanged;
        _settingsService.BusPreviewChanged += OnBusPreviewChanged;
        _settingsService.AllAudioDevicesChanged += RebuildBusOutput;
        RebuildBusOutput();
    }

    /// <summary>Formato de la mezcla al aire, el que recibe StreamEncoder.</summary>
    public WaveFormat NativeFormat { get; }
    /// <summary>La mezcla al aire; la lee la salida del bus Master.</summary>
    public ISampleProvider Output { get; }
    public float LevelL => _meter.LevelL;
    public float LevelR => _meter.LevelR;
    public float PeakL => _meter.PeakL;
    public float PeakR => _meter.PeakR;

    private void OnSettingsChanged() => _masterVolume.Volume = _settingsService.Settings.MasterVolume;

    private void OnBusPreviewChanged()
    {
        var b = _settingsService.Settings.MasterBus;
        _busRouter?.SetChannels(b.IsMono, b.ChannelL, b.ChannelR);
    }

    private void RebuildBusOutput()
    {
        lock (_busLock)
        {
            try { _busOutput?.Stop(); } catch { }
            _busOutput?.Dispose();
            _busOutput = null;
            _busRouter = null;

            var b = _settingsService.Settings.MasterBus;
            try
            {
                int totalChannels = WasapiHelper.GetOutputChannelCount(b.DeviceId);
                _busRouter = new PhysicalChannelRouter(Output, totalChannels, b.ChannelL, b.ChannelR, b.IsMono);
                _busOutput = WasapiHelper.CreateOutput(b.DeviceId, 200);
                _busOutput.Init(_busRouter);
                _busOutput.Play();
            }
            catch { _busOutput?.Dispose(); _busOutput = null; _busRouter = null; }
        }
    }

    public void Dispose()
    {
        _settingsService.SettingsChanged -= OnSettingsChanged;
        _settingsService.BusPreviewChanged -= OnBusPreviewChanged;
        _settingsService.AllAudioDevicesChanged -= RebuildBusOutput;
        lock (_busLock)
        {
            try { _busOutput?.Stop(); } catch { }
            _busOutput?.Dispose();
            _busOutput = null;
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>Lee la cadena de salida si el DSP de salida está activado y tiene efectos; si no, la mezcla tal cual.</summary>
    private sealed class OutputDspProvider(ISampleProvider dry, DspChain chain, Func<bool> enabled) : ISampleProvider
    {
        public WaveFormat WaveFormat => dry.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
            => (enabled() && chain.HasActiveEffects && chain.Output is { } wet ? wet : dry).Read(buffer, offset, count);
    }
}
