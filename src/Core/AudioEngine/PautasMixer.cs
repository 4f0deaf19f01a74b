/*
 * Builds one mixing bus that sums its sources into stereo IEEE float and passes them through
 * headroom, an optional DSP chain, a three-band EQ, a fader and a meter, whose result is pulled
 * from WindowOutput. Each added source is converted to the mixing format and wrapped in its own
 * gain stage. The gain stages are kept in a locked list so InputGain can retune them all at once.
 * With a settings service, the bus applies the stored preset for the "CommercialsBus" key at
 * construction and follows later changes for that key until disposed. SamplesAvailableProvider
 * passes audio through unchanged and hands each block it reads to a callback.
 */
using App2;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using EvreRia.Core.DSP;

namespace EvreRia.Core.AudioEngine;

/// <summary>
/// Pautas bus mixer — identical to <see cref="ScheduleMixer"/> but routes
/// through a dedicated "PautasBus" DSP chain.
/// </summary>
public sealed class PautasMixer : IDisposable, IWindowMixer
{
    private readonly MixingSampleProvider _mixer;
    private readonly WaveFormat _mixingFormat;
    private readonly DspChain _dspChain;
    private readonly ChannelEqProvider _channelEq;
    private readonly VolumeSampleProvider _faderStage;
    private readonly MeteringSampleProvider _meter;
    private readonly ISampleProvider _output;
    /// <summary>
    /// Gain wrappers from AddSource or ReAddSource, guarded by _inputGainGate because InputGain
    /// iterates this list while sources may be added or removed.
    /// </summary>
    private readonly List<VolumeSampleProvider> _inputGainStages = new();
    private readonly object _inputGainGate = new();
    /// <summary>
    /// Copied into each new wrapper, so sources added later start at the current InputGain.
    /// </summary>
    private float _inputGain = 1.0f;
    private EventHandler<ISampleProvider>? _sourceEnded;
    private readonly AppSettingsService? _settingsService;

    public PautasMixer(ISampleProvider primaryInput, AppSettingsService? settingsService = null, int sampleRate = 44100)
    {
        _settingsService = settingsService;
        _mixingFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        // ReadFully makes the mixer return the full requested count, padding with silence even
        // when no input plays, so the chain below keeps running instead of seeing end of stream.
        _mixer = new MixingSampleProvider(_mixingFormat) { ReadFully = true };
        // Forwards the provider that finished; for sources from AddSource this is the wrapper
        // AddSource returned, so handlers can pass it to RemoveSource or ReAddSource.
        _mixer.MixerInputEnded += (_, e) => _sourceEnded?.Invoke(this, e.SampleProvider);
        // The primary input is added unconverted and without a gain stage, so it must already
        // match the mixing format and InputGain never changes it.
        _mixer.AddMixerInput(primaryInput);

        _dspChain = new DspChain("PautasBus");
        // Signal order is mixer, headroom and DSP, EQ, fader, then meter, so the meter reads
        // post-fader levels and the EQ shapes the effects output.
        _channelEq = new ChannelEqProvider(new PautasEffectsProvider(_mixer, _dspChain, _mixingFormat, masterHeadroom: 0.95f));
        _faderStage = new VolumeSampleProvider(_channelEq) { Volume = 1.0f };
        _meter = new MeteringSampleProvider(_faderStage);
        _output = _meter;

        if (_settingsService is not null)
        {
            _settingsService.DspPresetChanged += OnDspPresetChanged;
            // Looked up under "CommercialsBus", the same key OnDspPresetChanged accepts; an absent
            // key or "None" leaves the chain as built.
            if (_settingsService.Settings.BusPresets.TryGetValue("CommercialsBus", out var initialPreset)
                && initialPreset != "None")
                OnDspPresetChanged("CommercialsBus", initialPreset);
        }
    }

    public DspChain DspChain => _dspChain;
    /// <summary>
    /// Clamped to 0..2: 2.5 is stored as 2.0, and -0.1 as 0, which silences the bus.
    /// </summary>
    public float Fader { get => _faderStage.Volume; set => _faderStage.Volume = Math.Clamp(value, 0.0f, 2.0f); }
    public float InputGain
    {
        get => _inputGain;
        set
        {
            // A request of 3.0 is kept as 2.0, and that value is pushed to every current wrapper
            // under the lock.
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

    /// <summary>Set the 3-band EQ.</summary>
    public void SetEq(int bassDb, int midDb, int trebleDb) => _channelEq.SetGains(bassDb, midDb, trebleDb);

    public ISampleProvider AddSource(ISampleProvider source)
    {
        // If the converter yields null, the original source is mixed as it is.
        var converted = WaveFormatConverter.ConvertTo(source, _mixingFormat) ?? source;
        var vol = new VolumeSampleProvider(converted) { Volume = _inputGain };
        lock (_inputGainGate) { _inputGainStages.Add(vol); }
        // The mixer holds the wrapper, not the caller's source, so the returned wrapper is the
        // handle RemoveSource needs.
        _mixer.AddMixerInput(vol);
        return vol;
    }

    /// <summary>
    /// Expects the handle AddSource returned; the original source matches nothing in the mixer or
    /// the gain list.
    /// </summary>
    public void RemoveSource(ISampleProvider converted)
    {
        _mixer.RemoveMixerInput(converted);
        if (converted is VolumeSampleProvider vol)
            lock (_inputGainGate) { _inputGainStages.Remove(vol); }
    }

    /// <summary>
    /// Re-adds an earlier wrapper without converting it or making a new stage; it keeps the volume
    /// it had when removed, not necessarily the current InputGain.
    /// </summary>
    public void ReAddSource(ISampleProvider source)
    {
        _mixer.AddMixerInput(source);
        if (source is VolumeSampleProvider vol)
            lock (_inputGainGate) { _inputGainStages.Add(vol); }
    }

    private void OnDspPresetChanged(string bus, string presetName)
    {
        // Events for other keys are ignored, and a name with no matching preset leaves the chain
        // untouched.
        if (bus != "CommercialsBus" || _settingsService is null) return;
        var preset = _settingsService.Settings.DspPresets.FirstOrDefault(p => p.Name == presetName);
        if (preset is not null) _dspChain.ApplyPreset(preset);
    }

    public void Dispose()
    {
        // Unsubscribing stops the settings service from holding this mixer and from applying
        // presets to it; the pipeline itself is left as is.
        if (_settingsService is not null)
            _settingsService.DspPresetChanged -= OnDspPresetChanged;
        GC.SuppressFinalize(this);
    }

    // ── Master-bus effect wrapper ──────────────────────────────────────────

    /// <summary>
    /// Wraps the MixingSampleProvider so the DSP chain sits AFTER the
    /// entire mix, not per-source. This matches studio convention: effects
    /// on a bus act on the summed signal.
    /// </summary>
    private sealed class PautasEffectsProvider : ISampleProvider
    {
        private readonly ISampleProvider _inner;
        private readonly DspChain _chain;
        private readonly float _headroom;
        private readonly PautasBufferProvider _snapshot;
        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// Cached DSP output buffer — reused across Read() calls to avoid
        /// per-buffer allocations on the audio thread.
        /// </summary>
        private float[] _dspBuf = Array.Empty<float>();

        public PautasEffectsProvider(ISampleProvider inner, DspChain chain, WaveFormat format, float masterHeadroom)
        {
            _inner = inner;
            _chain = chain;
            _headroom = masterHeadroom;
            WaveFormat = format;
            _snapshot = new PautasBufferProvider(format);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // Example: a summed sample of 1.4 becomes 1.33 after the 0.95 headroom and is clamped
            // to 1.0, while 0.5 becomes 0.475.
            var read = _inner.Read(buffer, offset, count);
            if (read <= 0) return read;

            // Headroom is always applied — protects against pre-DSP clipping
            // when multiple sources converge on the bus. Hard-clamp to ±1.0 so
            // downstream compressor/limiter always see a bounded signal.
            for (int i = 0; i < read; i++)
                buffer[offset + i] = Math.Clamp(buffer[offset + i] * _headroom, -1.0f, 1.0f);

            // With no active effects, the headroomed and clamped mix is returned directly.
            if (!_chain.HasActiveEffects) return read;

            // The snapshot points at this same region of buffer, and BuildFor wraps it for this
            // block.
            _snapshot.SetSource(buffer, offset, read);
            var processed = _chain.BuildFor(_snapshot);
            // Output goes to a separate array because the chain still reads its input from buffer
            // through the snapshot, and writing in place would overwrite samples not yet
            // processed. The array only grows: after blocks of 1764 and then 882 samples, it stays
            // 1764 long.
            if (_dspBuf.Length < read) _dspBuf = new float[read];
            processed.Read(_dspBuf, 0, read);
            Array.Copy(_dspBuf, 0, buffer, offset, read);
            return read;
        }
    }

    /// <summary>
    /// Exposes the already-mixed upstream buffer as an ISampleProvider
    /// so DSP effects can pull from it without recursive pipe reads.
    /// </summary>
    private sealed class PautasBufferProvider : ISampleProvider
    {
        private float[] _data = Array.Empty<float>();
        private int _offset, _count, _pos;
        public WaveFormat WaveFormat { get; }
        public PautasBufferProvider(WaveFormat f) { WaveFormat = f; }
        /// <summary>
        /// Keeps a reference to the caller's array, not a copy, valid only during the Read that set
        /// it; resetting _pos lets one instance serve every block.
        /// </summary>
        public void SetSource(float[] b, int o, int c) { _data = b; _offset = o; _count = c; _pos = 0; }
        public int Read(float[] buffer, int offset, int count)
        {
            // With 1764 samples set and 1000 already read, a request for 1000 returns 764, and the
            // next request returns 0.
            var avail = Math.Min(count, _count - _pos);
            if (avail <= 0) return 0;
            Array.Copy(_data, _offset + _pos, buffer, offset, avail);
            _pos += avail;
            return avail;
        }
    }
}

/// <summary>
/// Wraps an ISampleProvider and publishes every buffer it reads through a callback
/// so the waveform visualiser can tap the audio stream without double-reading.
/// </summary>
public sealed class SamplesAvailableProvider : ISampleProvider
{
    private readonly ISampleProvider _inner;
    private readonly Action<float[], int> _callback;
    public WaveFormat WaveFormat => _inner.WaveFormat;
    public SamplesAvailableProvider(ISampleProvider inner, Action<float[], int> callback)
    { _inner = inner; _callback = callback; }
    public int Read(float[] buffer, int offset, int count)
    {
        var read = _inner.Read(buffer, offset, count);
        if (read > 0)
        {
            // At offset 0 the callback gets the caller's array itself, meaningful for the first
            // read samples and only until the next read; otherwise the read region is copied to a
            // new array starting at index 0.
            if (offset == 0) _callback(buffer, read);
            else { var copy = new float[read]; Array.Copy(buffer, offset, copy, 0, read); _callback(copy, read); }
        }
        return read;
    }
}
