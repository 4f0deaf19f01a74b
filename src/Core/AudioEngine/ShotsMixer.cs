/*
 * The shots' mixing bus, built like its siblings PlayerMixer, PautasMixer and ScheduleMixer: every
 * shot is converted to stereo IEEE float, given the input gain and summed over the primary input.
 * The sum gets headroom, an optional "ShotsBus" DSP chain, a three-band EQ, a fader and metering,
 * and is read from WindowOutput. With a settings service, presets stored or changed for the
 * "ShotsBus" key are applied to the chain until disposal.
 */
using App2;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using EvreRia.Core.DSP;

namespace EvreRia.Core.AudioEngine;

/// <summary>
/// Reading WindowOutput pulls samples through the chain in this order: mixer, headroom and DSP, EQ,
/// fader, then meter. The reported levels are therefore measured after the fader.
/// </summary>
public sealed class ShotsMixer : IDisposable, IWindowMixer
{
    private readonly MixingSampleProvider _mixer;
    private readonly WaveFormat _mixingFormat;
    private readonly DspChain _dspChain;
    private readonly ChannelEqProvider _channelEq;
    private readonly VolumeSampleProvider _faderStage;
    private readonly MeteringSampleProvider _meter;
    /// <summary>
    /// Holds one entry per wrapper from AddSource or ReAddSource, so that InputGain can retune
    /// every live source. _inputGainGate guards it because the setter enumerates the list while
    /// sources are added or removed.
    /// </summary>
    private readonly List<VolumeSampleProvider> _inputGainStages = new();
    private readonly object _inputGainGate = new();
    private float _inputGain = 1.0f;
    private EventHandler<ISampleProvider>? _sourceEnded;
    private readonly AppSettingsService? _settingsService;

    public ShotsMixer(ISampleProvider primaryInput, AppSettingsService? settingsService = null, int sampleRate = 44100)
    {
        _settingsService = settingsService;
        _mixingFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        // ReadFully makes the mixer always return the full count, padded with zeros, so the bus
        // keeps running after every shot has ended.
        _mixer = new MixingSampleProvider(_mixingFormat) { ReadFully = true };
        // The event is forwarded with this mixer as sender. The provider passed on is the one that
        // was added, which for shots is the VolumeSampleProvider wrapper returned by AddSource.
        _mixer.MixerInputEnded += (_, e) => _sourceEnded?.Invoke(this, e.SampleProvider);
        _mixer.AddMixerInput(primaryInput);

        _dspChain = new DspChain("ShotsBus");
        // A headroom of 0.95 scales the sum before clamping: two shots peaking together at 1.2
        // become 1.14, which is then clamped to 1.0.
        _channelEq = new ChannelEqProvider(new ShotsEffectsProvider(_mixer, _dspChain, _mixingFormat, masterHeadroom: 0.95f));
        _faderStage = new VolumeSampleProvider(_channelEq) { Volume = 1.0f };
        _meter = new MeteringSampleProvider(_faderStage);

        if (_settingsService is not null)
        {
            _settingsService.DspPresetChanged += OnDspPresetChanged;
            // A stored preset is applied at once unless the key is missing or holds "None". A name
            // that is not found among DspPresets leaves the chain as it is.
            if (_settingsService.Settings.BusPresets.TryGetValue("ShotsBus", out var initialPreset)
                && initialPreset != "None")
                OnDspPresetChanged("ShotsBus", initialPreset);
        }
    }

    public DspChain DspChain => _dspChain;
    /// <summary>
    /// The value is clamped to 0..2, so 3.0 becomes 2.0 and -0.5 becomes 0.
    /// </summary>
    public float Fader { get => _faderStage.Volume; set => _faderStage.Volume = Math.Clamp(value, 0.0f, 2.0f); }
    public float InputGain
    {
        get => _inputGain;
        set
        {
            // Sources added later take this clamped value in AddSource. A source taken out with
            // RemoveSource is no longer in the list, so it misses gain changes until it is added
            // back.
            _inputGain = Math.Clamp(value, 0.0f, 2.0f);
            lock (_inputGainGate)
            {
                foreach (var stage in _inputGainStages)
                    stage.Volume = _inputGain;
            }
        }
    }
    public float LevelL => _meter.LevelL;
    public float LevelR => _meter.LevelR;
    public float PeakL => _meter.PeakL;
    public float PeakR => _meter.PeakR;
    public ISampleProvider WindowOutput => _meter;
    public event EventHandler<ISampleProvider>? SourceEnded
    {
        add => _sourceEnded += value;
        remove => _sourceEnded -= value;
    }

    public void SetEq(int bassDb, int midDb, int trebleDb) => _channelEq.SetGains(bassDb, midDb, trebleDb);

    public ISampleProvider AddSource(ISampleProvider source)
    {
        var converted = WaveFormatConverter.ConvertTo(source, _mixingFormat) ?? source;
        var vol = new VolumeSampleProvider(converted) { Volume = _inputGain };
        lock (_inputGainGate) { _inputGainStages.Add(vol); }
        _mixer.AddMixerInput(vol);
        // Callers must keep this wrapper, because RemoveSource, ReAddSource and SourceEnded all
        // identify the source by it and not by the original.
        return vol;
    }

    public void RemoveSource(ISampleProvider converted)
    {
        _mixer.RemoveMixerInput(converted);
        if (converted is VolumeSampleProvider vol)
            lock (_inputGainGate) { _inputGainStages.Remove(vol); }
    }

    public void ReAddSource(ISampleProvider source)
    {
        // The object is added as given, with no conversion and no new gain stage. A wrapper from
        // AddSource keeps the volume it had when it was removed.
        _mixer.AddMixerInput(source);
        if (source is VolumeSampleProvider vol)
            lock (_inputGainGate) { _inputGainStages.Add(vol); }
    }

    private void OnDspPresetChanged(string bus, string presetName)
    {
        // Every bus shares the DspPresetChanged event, so changes for other bus keys are ignored.
        if (bus != "ShotsBus" || _settingsService is null) return;
        var preset = _settingsService.Settings.DspPresets.FirstOrDefault(p => p.Name == presetName);
        if (preset is not null) _dspChain.ApplyPreset(preset);
    }

    public void Dispose()
    {
        if (_settingsService is not null)
            _settingsService.DspPresetChanged -= OnDspPresetChanged;
        GC.SuppressFinalize(this);
    }

    private sealed class ShotsEffectsProvider : ISampleProvider
    {
        private readonly ISampleProvider _inner;
        private readonly DspChain _chain;
        private readonly float _headroom;
        private readonly ShotsBufferProvider _snapshot;
        public WaveFormat WaveFormat { get; }

        private float[] _dspBuf = Array.Empty<float>();

        public ShotsEffectsProvider(ISampleProvider inner, DspChain chain, WaveFormat format, float masterHeadroom)
        {
            _inner = inner;
            _chain = chain;
            _headroom = masterHeadroom;
            WaveFormat = format;
            _snapshot = new ShotsBufferProvider(format);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var read = _inner.Read(buffer, offset, count);
            if (read <= 0) return read;

            // Headroom and clamping are applied before the DSP chain, so the effects always
            // receive samples within -1..1.
            for (int i = 0; i < read; i++)
                buffer[offset + i] = Math.Clamp(buffer[offset + i] * _headroom, -1.0f, 1.0f);

            if (!_chain.HasActiveEffects) return read;

            // On every read the chain is rebuilt over a view of this same buffer. Its output goes
            // to _dspBuf and is then copied back, because writing into buffer directly would
            // overwrite input the effects are still reading.
            _snapshot.SetSource(buffer, offset, read);
            var processed = _chain.BuildFor(_snapshot);
            // The buffer only grows: after a 1024-sample read, it is reused for any later read of
            // up to 1024 samples.
            if (_dspBuf.Length < read) _dspBuf = new float[read];
            processed.Read(_dspBuf, 0, read);
            Array.Copy(_dspBuf, 0, buffer, offset, read);
            return read;
        }
    }

    /// <summary>
    /// Serves one window of the caller's buffer and then reports the end. After SetSource(b, 100,
    /// 512), reads of 300 return 300 samples from b[100], then 212, then 0.
    /// </summary>
    private sealed class ShotsBufferProvider : ISampleProvider
    {
        private float[] _data = Array.Empty<float>();
        private int _offset, _count, _pos;
        public WaveFormat WaveFormat { get; }
        public ShotsBufferProvider(WaveFormat f) { WaveFormat = f; }
        public void SetSource(float[] b, int o, int c) { _data = b; _offset = o; _count = c; _pos = 0; }
        public int Read(float[] buffer, int offset, int count)
        {
            var avail = Math.Min(count, _count - _pos);
            if (avail <= 0) return 0;
            Array.Copy(_data, _offset + _pos, buffer, offset, avail);
            _pos += avail;
            return avail;
        }
    }
}
