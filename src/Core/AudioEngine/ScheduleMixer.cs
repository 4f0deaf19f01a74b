/*
 * Builds the schedule mixing bus that sums converted, individually gain-staged sources into stereo
 * IEEE float. It then applies headroom, an optional "ScheduleBus" DSP chain, a three-band EQ and a
 * fader, and meters the result exposed by WindowOutput. A settings service, when supplied, sets
 * the chain from the stored "ScheduleBus" preset and from later changes to it, until Dispose
 * unsubscribes.
 */
using App2;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using EvreRia.Core.DSP;

namespace EvreRia.Core.AudioEngine;

public sealed class ScheduleMixer : IDisposable, IWindowMixer
{
    private readonly MixingSampleProvider _mixer;
    private readonly WaveFormat _mixingFormat;
    private readonly DspChain _dspChain;
    private readonly ChannelEqProvider _channelEq;
    private readonly VolumeSampleProvider _faderStage;
    private readonly MeteringSampleProvider _meter;
    private readonly ISampleProvider _output;
    /// <summary>
    /// Lock-guarded so InputGain can update every wrapper while AddSource, RemoveSource or
    /// ReAddSource change the list.
    /// </summary>
    private readonly List<VolumeSampleProvider> _inputGainStages = new();
    private readonly object _inputGainGate = new();
    private float _inputGain = 1.0f;
    private EventHandler<ISampleProvider>? _sourceEnded;
    private readonly AppSettingsService? _settingsService;

    public ScheduleMixer(ISampleProvider primaryInput, AppSettingsService? settingsService = null, int sampleRate = 44100)
    {
        _settingsService = settingsService;
        _mixingFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        _mixer = new MixingSampleProvider(_mixingFormat) { ReadFully = true };
        // ReadFully keeps the mixer returning full blocks of silence when idle; ended inputs are
        // reported here with the wrapper AddSource gave out.
        _mixer.MixerInputEnded += (_, e) => _sourceEnded?.Invoke(this, e.SampleProvider);
        // Bypasses conversion and per-source gain, so it must already be in the mixing format and
        // is unaffected by InputGain.
        _mixer.AddMixerInput(primaryInput);

        _dspChain = new DspChain("ScheduleBus");
        // Order: mix, headroom and DSP, EQ, fader, meter; the meter shows post-fader level.
        _channelEq = new ChannelEqProvider(new ScheduleEffectsProvider(_mixer, _dspChain, _mixingFormat, masterHeadroom: 0.95f));
        _faderStage = new VolumeSampleProvider(_channelEq) { Volume = 1.0f };
        _meter = new MeteringSampleProvider(_faderStage);
        _output = _meter;

        if (_settingsService is not null)
        {
            _settingsService.DspPresetChanged += OnDspPresetChanged;
            // Only a stored name other than "None" is applied at start.
            if (_settingsService.Settings.BusPresets.TryGetValue("ScheduleBus", out var initialPreset)
                && initialPreset != "None")
                OnDspPresetChanged("ScheduleBus", initialPreset);
        }
    }

    public DspChain DspChain => _dspChain;
    public float Fader { get => _faderStage.Volume; set => _faderStage.Volume = Math.Clamp(value, 0.0f, 2.0f); }
    public float InputGain
    {
        get => _inputGain;
        set
        {
            // Clamped to 0..2, e.g. -1 becomes 0, then written to each current wrapper.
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
        // A null conversion result leaves the source mixed as given.
        var converted = WaveFormatConverter.ConvertTo(source, _mixingFormat) ?? source;
        var vol = new VolumeSampleProvider(converted) { Volume = _inputGain };
        lock (_inputGainGate) { _inputGainStages.Add(vol); }
        // The wrapper is the mixer's input, so callers keep the returned value to remove it later.
        _mixer.AddMixerInput(vol);
        return vol;
    }

    public void RemoveSource(ISampleProvider converted)
    {
        // Needs the wrapper from AddSource; once it is removed, InputGain no longer reaches it.
        _mixer.RemoveMixerInput(converted);
        if (converted is VolumeSampleProvider vol)
            lock (_inputGainGate) { _inputGainStages.Remove(vol); }
    }

    public void ReAddSource(ISampleProvider source)
    {
        // No new conversion or gain stage; the wrapper keeps its last volume until InputGain is
        // next set.
        _mixer.AddMixerInput(source);
        if (source is VolumeSampleProvider vol)
            lock (_inputGainGate) { _inputGainStages.Add(vol); }
    }

    private void OnDspPresetChanged(string bus, string presetName)
    {
        // Ignores other buses and names with no stored preset.
        if (bus != "ScheduleBus" || _settingsService is null) return;
        var preset = _settingsService.Settings.DspPresets.FirstOrDefault(p => p.Name == presetName);
        if (preset is not null) _dspChain.ApplyPreset(preset);
    }

    public void Dispose()
    {
        // Stops preset events reaching this mixer; audio objects are left untouched.
        if (_settingsService is not null)
            _settingsService.DspPresetChanged -= OnDspPresetChanged;
        GC.SuppressFinalize(this);
    }

    private sealed class ScheduleEffectsProvider : ISampleProvider
    {
        private readonly ISampleProvider _inner;
        private readonly DspChain _chain;
        private readonly float _headroom;
        private readonly ScheduleBufferProvider _snapshot;
        public WaveFormat WaveFormat { get; }

        private float[] _dspBuf = Array.Empty<float>();

        public ScheduleEffectsProvider(ISampleProvider inner, DspChain chain, WaveFormat format, float masterHeadroom)
        {
            _inner = inner;
            _chain = chain;
            _headroom = masterHeadroom;
            WaveFormat = format;
            _snapshot = new ScheduleBufferProvider(format);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var read = _inner.Read(buffer, offset, count);
            if (read <= 0) return read;

            // With 0.95 headroom, 1.2 becomes 1.14 and clamps to 1.0; -0.4 becomes -0.38.
            for (int i = 0; i < read; i++)
                buffer[offset + i] = Math.Clamp(buffer[offset + i] * _headroom, -1.0f, 1.0f);

            if (!_chain.HasActiveEffects) return read;

            // The snapshot exposes this block in place so BuildFor can feed it to the chain.
            _snapshot.SetSource(buffer, offset, read);
            var processed = _chain.BuildFor(_snapshot);
            // Output needs its own array because the chain reads from buffer through the snapshot;
            // the array is reallocated only when a larger block arrives.
            if (_dspBuf.Length < read) _dspBuf = new float[read];
            processed.Read(_dspBuf, 0, read);
            Array.Copy(_dspBuf, 0, buffer, offset, read);
            return read;
        }
    }

    private sealed class ScheduleBufferProvider : ISampleProvider
    {
        private float[] _data = Array.Empty<float>();
        private int _offset, _count, _pos;
        public WaveFormat WaveFormat { get; }
        public ScheduleBufferProvider(WaveFormat f) { WaveFormat = f; }
        /// <summary>
        /// Stores the caller's array by reference and rewinds to its start for each block.
        /// </summary>
        public void SetSource(float[] b, int o, int c) { _data = b; _offset = o; _count = c; _pos = 0; }
        public int Read(float[] buffer, int offset, int count)
        {
            // Never returns more than is left: 1764 set, 1764 read, so the next call returns 0.
            var avail = Math.Min(count, _count - _pos);
            if (avail <= 0) return 0;
            Array.Copy(_data, _offset + _pos, buffer, offset, avail);
            _pos += avail;
            return avail;
        }
    }
}
