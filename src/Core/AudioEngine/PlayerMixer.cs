/*
 * Builds the player's mixing bus: sources are converted to stereo IEEE float, given per-source
 * gain and summed. The sum then gets headroom, an optional "PlayerBus" DSP chain, a three-band EQ,
 * a fader and metering, and is read from WindowOutput. With a settings service, presets stored or
 * changed for the "PlayerBus" key are applied to the chain until disposal.
 */
using App2;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using EvreRia.Core.DSP;

namespace EvreRia.Core.AudioEngine;

/// <summary>
/// Player mixer bus — same architecture as ScheduleMixer but scoped to
/// the Player window's audio pipeline with its own DSP chain.
/// </summary>
public sealed class PlayerMixer : IDisposable, IWindowMixer
{
    private readonly MixingSampleProvider _mixer;
    private readonly WaveFormat _mixingFormat;
    private readonly DspChain _dspChain;
    private readonly ChannelEqProvider _channelEq;
    private readonly VolumeSampleProvider _faderStage;
    private readonly MeteringSampleProvider _meter;
    private readonly ISampleProvider _output;
    /// <summary>
    /// Each wrapper from AddSource or ReAddSource; the lock lets InputGain walk the list while
    /// sources come and go.
    /// </summary>
    private readonly List<VolumeSampleProvider> _inputGainStages = new();
    private readonly object _inputGainGate = new();
    private float _inputGain = 1.0f;
    private EventHandler<ISampleProvider>? _sourceEnded;
    private readonly AppSettingsService? _settingsService;

    public PlayerMixer(ISampleProvider primaryInput, AppSettingsService? settingsService = null, int sampleRate = 44100)
    {
        _settingsService = settingsService;
        _mixingFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        // With ReadFully the mixer fills every request with silence when idle, so downstream
        // stages never see end of stream.
        _mixer = new MixingSampleProvider(_mixingFormat) { ReadFully = true };
        // Handlers receive the ended provider, which for added sources is the wrapper returned by
        // AddSource.
        _mixer.MixerInputEnded += (_, e) => _sourceEnded?.Invoke(this, e.SampleProvider);
        // Not converted and not gain-staged, so it must already be in the mixing format and
        // ignores InputGain.
        _mixer.AddMixerInput(primaryInput);

        _dspChain = new DspChain("PlayerBus");
        // The meter sits last, after EQ and fader, so its levels reflect what leaves the bus.
        _channelEq = new ChannelEqProvider(new PlayerEffectsProvider(_mixer, _dspChain, _mixingFormat, masterHeadroom: 0.95f));
        _faderStage = new VolumeSampleProvider(_channelEq) { Volume = 1.0f };
        _meter = new MeteringSampleProvider(_faderStage);
        _output = _meter;

        if (_settingsService is not null)
        {
            _settingsService.DspPresetChanged += OnDspPresetChanged;
            // A missing key or the name "None" skips the initial preset.
            if (_settingsService.Settings.BusPresets.TryGetValue("PlayerBus", out var initialPreset)
                && initialPreset != "None")
                OnDspPresetChanged("PlayerBus", initialPreset);
        }
    }

    public DspChain DspChain => _dspChain;
    public float Fader { get => _faderStage.Volume; set => _faderStage.Volume = Math.Clamp(value, 0.0f, 2.0f); }
    public float InputGain
    {
        get => _inputGain;
        set
        {
            // Out-of-range values are clamped, e.g. 2.4 becomes 2.0, and then applied to all
            // listed wrappers.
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
    public ISampleProvider WindowOutput => _output;
    public event EventHandler<ISampleProvider>? SourceEnded
    {
        add => _sourceEnded += value;
        remove => _sourceEnded -= value;
    }

    public void SetEq(int bassDb, int midDb, int trebleDb) => _channelEq.SetGains(bassDb, midDb, trebleDb);

    public ISampleProvider AddSource(ISampleProvider source)
    {
        // Falls back to the unconverted source if conversion returns null.
        var converted = WaveFormatConverter.ConvertTo(source, _mixingFormat) ?? source;
        var vol = new VolumeSampleProvider(converted) { Volume = _inputGain };
        lock (_inputGainGate) { _inputGainStages.Add(vol); }
        // The returned wrapper, not the caller's source, is what the mixer holds and what
        // RemoveSource must receive.
        _mixer.AddMixerInput(vol);
        return vol;
    }

    public void RemoveSource(ISampleProvider converted)
    {
        // Removes the given wrapper from the mix and from the gain list, so later InputGain
        // changes skip it.
        _mixer.RemoveMixerInput(converted);
        if (converted is VolumeSampleProvider vol)
            lock (_inputGainGate) { _inputGainStages.Remove(vol); }
    }

    public void ReAddSource(ISampleProvider source)
    {
        // The wrapper returns with the volume it held when removed; the next InputGain change
        // brings it in line.
        _mixer.AddMixerInput(source);
        if (source is VolumeSampleProvider vol)
            lock (_inputGainGate) { _inputGainStages.Add(vol); }
    }

    private void OnDspPresetChanged(string bus, string presetName)
    {
        // Only "PlayerBus" events act; an unknown preset name changes nothing.
        if (bus != "PlayerBus" || _settingsService is null) return;
        var preset = _settingsService.Settings.DspPresets.FirstOrDefault(p => p.Name == presetName);
        if (preset is not null) _dspChain.ApplyPreset(preset);
    }

    public void Dispose()
    {
        // Detaching the handler lets the mixer be collected without the settings service
        // referencing it.
        if (_settingsService is not null)
            _settingsService.DspPresetChanged -= OnDspPresetChanged;
        GC.SuppressFinalize(this);
    }

    private sealed class PlayerEffectsProvider : ISampleProvider
    {
        private readonly ISampleProvider _inner;
        private readonly DspChain _chain;
        private readonly float _headroom;
        private readonly PlayerBufferProvider _snapshot;
        public WaveFormat WaveFormat { get; }

        private float[] _dspBuf = Array.Empty<float>();

        public PlayerEffectsProvider(ISampleProvider inner, DspChain chain, WaveFormat format, float masterHeadroom)
        {
            _inner = inner;
            _chain = chain;
            _headroom = masterHeadroom;
            WaveFormat = format;
            _snapshot = new PlayerBufferProvider(format);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var read = _inner.Read(buffer, offset, count);
            if (read <= 0) return read;

            for (int i = 0; i < read; i++)
                buffer[offset + i] = Math.Clamp(buffer[offset + i] * _headroom, -1.0f, 1.0f);

            // Without active effects, the bus output is just the scaled and clamped mix.
            if (!_chain.HasActiveEffects) return read;

            _snapshot.SetSource(buffer, offset, read);
            var processed = _chain.BuildFor(_snapshot);
            // Separate output array because the chain reads its input from buffer through the
            // snapshot; it grows only when a block exceeds its length.
            if (_dspBuf.Length < read) _dspBuf = new float[read];
            processed.Read(_dspBuf, 0, read);
            Array.Copy(_dspBuf, 0, buffer, offset, read);
            return read;
        }
    }

    private sealed class PlayerBufferProvider : ISampleProvider
    {
        private float[] _data = Array.Empty<float>();
        private int _offset, _count, _pos;
        public WaveFormat WaveFormat { get; }
        public PlayerBufferProvider(WaveFormat f) { WaveFormat = f; }
        /// <summary>
        /// References the caller's array without copying and restarts reading at its first sample.
        /// </summary>
        public void SetSource(float[] b, int o, int c) { _data = b; _offset = o; _count = c; _pos = 0; }
        public int Read(float[] buffer, int offset, int count)
        {
            // Returns what remains of the block; e.g. 882 set and 500 read leaves 382, then 0.
            var avail = Math.Min(count, _count - _pos);
            if (avail <= 0) return 0;
            Array.Copy(_data, _offset + _pos, buffer, offset, avail);
            _pos += avail;
            return avail;
        }
    }
}
