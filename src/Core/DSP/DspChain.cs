/*
 * Keeps a channel's effects in a list whose order is the processing order, and wraps an upstream
 * sample provider in one processor per enabled effect, exposing the last stage as Output. SetInput
 * must come first: until then AddEffect and RemoveEffect only edit the list and RebuildChain does
 * nothing. Every rebuild asks each enabled effect for a new processor, so enabling or disabling
 * only takes hold after a rebuild. ApplyPreset and GetCurrentPreset copy settings between the
 * named effects and a DspPreset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;
using EvreRia.Core.DSP.Effects;

namespace EvreRia.Core.DSP;

/// <summary>
/// Holds a per-channel ordered chain of <see cref="IDspEffect"/> components
/// and converts it into a live NAudio ISampleProvider pipeline.
/// </summary>
public class DspChain
{
    private readonly string _channelName;
    private readonly List<IDspEffect> _effects = new();
    private ISampleProvider? _inputSource;
    private ISampleProvider? _output;

    /// <summary>Channel name this chain serves.</summary>
    public string ChannelName => _channelName;

    /// <summary>
    /// Current output stage. Null until <see cref="SetInput"/> is called.
    /// </summary>
    public ISampleProvider? Output
    {
        get => _output;
        private set => _output = value!;
    }

    /// <summary>True when any effect is currently enabled.</summary>
    public bool HasActiveEffects => _effects.Exists(e => e.IsEnabled);

    // -- Well-known effect accessors ------------------------------------------
    public EqualizerEffect Equalizer { get; } = new();
    public CompressorEffect Compressor { get; } = new();
    public LimiterEffect Limiter { get; } = new();
    public AgcEffect Agc { get; } = new();
    public FadeEffect Fade { get; } = new();

    /// <param name="channelName">Channel label.</param>
    public DspChain(string channelName)
    {
        _channelName = channelName;
        // Adding in this order sends the signal through the equalizer, then the compressor, then
        // AGC, then the limiter; AddEffect appends after the limiter.
        _effects.Add(Equalizer);
        _effects.Add(Compressor);
        _effects.Add(Agc);
        _effects.Add(Limiter);
    }

    /// <summary>
    /// Sets the upstream provider and rebuilds the effect chain.
    /// </summary>
    public void SetInput(ISampleProvider input)
    {
        _inputSource = input;
        RebuildChain();
    }

    /// <summary>
    /// Appends an effect to the chain. Re-builds the pipeline immediately
    /// if an input is already wired.
    /// </summary>
    public void AddEffect(IDspEffect effect)
    {
        _effects.Add(effect);
        // Without an input the effect just waits in the list and is wired in on the next SetInput.
        if (_inputSource is not null)
            RebuildChain();
    }

    /// <summary>
    /// Removes an effect. Re-builds the pipeline if wired.
    /// </summary>
    public void RemoveEffect(IDspEffect effect)
    {
        // Removing an effect that is not in the list is ignored, but the chain is still rebuilt
        // when an input exists.
        _effects.Remove(effect);
        if (_inputSource is not null)
            RebuildChain();
    }

    /// <summary>
    /// Builds the NAudio processing chain from the current input through all
    /// <em>enabled</em> effects in order. The resulting <see cref="Output"/>
    /// is a live provider any downstream consumer can read from.
    /// </summary>
    public void RebuildChain()
    {
        // Leaves the previous Output in place, which is null if SetInput was never called.
        if (_inputSource is null)
            return;

        ISampleProvider current = _inputSource;

        // Each pass calls Process again, so the new processors start with fresh envelope, gain and
        // volume state; a consumer still holding the old Output keeps reading the old chain.
        foreach (var effect in _effects)
        {
            // Disabled effects are left out of the pipeline rather than bypassed inside it, so
            // flipping IsEnabled changes nothing audible until the next rebuild.
            if (!effect.IsEnabled)
                continue;

            current = effect.Process(current);
        }

        Output = current;
    }

    /// <summary>
    /// Builds and returns a fresh, independent chain from the given input
    /// without touching the shared internal one.
    /// </summary>
    public ISampleProvider BuildFor(ISampleProvider input)
    {
        // Shares the effect objects with the main chain and leaves Output alone, but an effect
        // that remembers its latest processor, such as ducking, will afterwards control this
        // pipeline.
        ISampleProvider current = input;

        foreach (var effect in _effects)
        {
            if (!effect.IsEnabled)
                continue;

            current = effect.Process(current);
        }

        return current;
    }

    /// <summary>
    /// Applies a <see cref="DspPreset"/> snapshot, enabling/disabling and
    /// configuring each effect accordingly.
    /// </summary>
    public void ApplyPreset(DspPreset preset)
    {
        // Each section sets IsEnabled first and copies parameters only when enabled, so a disabled
        // section keeps the effect's existing parameters.
        Equalizer.IsEnabled = preset.Equalizer.IsEnabled;

        if (preset.Equalizer.IsEnabled)
        {
            // Bands are matched by position up to the shorter list: a three-band preset
            // updates bands 0 to 2 and leaves the other two unchanged; band frequencies are
            // not copied.
            for (int i = 0; i < Math.Min(preset.Equalizer.Bands.Count, Equalizer.Bands.Count); i++)
            {
                Equalizer.Bands[i].Gain = preset.Equalizer.Bands[i].Gain;
                Equalizer.Bands[i].Bandwidth = preset.Equalizer.Bands[i].Bandwidth;
            }
        }

        Compressor.IsEnabled = preset.Compressor.IsEnabled;
        if (preset.Compressor.IsEnabled)
        {
            Compressor.ThresholdDb = preset.Compressor.Threshold;
            Compressor.Ratio = preset.Compressor.Ratio;
            Compressor.AttackMs = preset.Compressor.AttackMs;
            Compressor.ReleaseMs = preset.Compressor.ReleaseMs;
        }

        Limiter.IsEnabled = preset.Limiter.IsEnabled;
        if (preset.Limiter.IsEnabled)
        {
            Limiter.ThresholdDb = preset.Limiter.Threshold;
            // The preset's AttackMs is used as the limiter's lookahead.
            Limiter.LookaheadMs = preset.Limiter.AttackMs;
        }

        Agc.IsEnabled = preset.Agc.IsEnabled;
        if (preset.Agc.IsEnabled)
        {
            Agc.TargetDb = preset.Agc.TargetLevel;
            // One response time drives both AGC time constants, converted from milliseconds to
            // seconds: 200 becomes 0.2 s.
            Agc.AttackSec = preset.Agc.ResponseTimeMs / 1000f;
            Agc.ReleaseSec = preset.Agc.ResponseTimeMs / 1000f;
        }

        Fade.IsEnabled = preset.Fade.IsEnabled;
        if (preset.Fade.IsEnabled)
        {
            // The single duration sets both fade directions, so 1000 ms gives 1 s in and 1 s
            // out.
            var s = preset.Fade.FadeDurationMs / 1000f;
            Fade.FadeInSeconds = s;
            Fade.FadeOutSeconds = s;
        }

        RebuildChain();
    }

    /// <summary>
    /// Returns a <see cref="DspPreset"/> snapshot reflecting the current state.
    /// </summary>
    public DspPreset GetCurrentPreset()
    {
        // Band entries are new objects, so editing the returned preset does not touch the live EQ.
        // The AGC response time comes from AttackSec alone and the fade duration from
        // FadeInSeconds alone, each cast to int so fractions of a millisecond are dropped:
        // AttackSec 0.01 gives 10.
        return new DspPreset
        {
            Name = ChannelName + "_Current",
            Equalizer = new EqualizerPreset
            {
                IsEnabled = Equalizer.IsEnabled,
                Bands = Equalizer?.Bands.Select(b => new EqBandPreset
                {
                    Frequency = b.Frequency,
                    Bandwidth = b.Bandwidth,
                    Gain = b.Gain
                }).ToList() ?? new List<EqBandPreset>()
            },
            Compressor = new CompressorPreset
            {
                IsEnabled = Compressor.IsEnabled,
                Threshold = Compressor?.ThresholdDb ?? -20,
                Ratio = Compressor?.Ratio ?? 4,
                AttackMs = Compressor?.AttackMs ?? 5,
                ReleaseMs = Compressor?.ReleaseMs ?? 50
            },
            Limiter = new LimiterPreset
            {
                IsEnabled = Limiter.IsEnabled,
                Threshold = Limiter?.ThresholdDb ?? -0.5f,
                AttackMs = Limiter?.LookaheadMs ?? 5
            },
            Agc = new AgcPreset
            {
                IsEnabled = Agc.IsEnabled,
                TargetLevel = Agc?.TargetDb ?? -18,
                ResponseTimeMs = (int)((Agc?.AttackSec ?? 0.1f) * 1000)
            },
            Fade = new FadePreset
            {
                IsEnabled = Fade.IsEnabled,
                FadeDurationMs = (int)((Fade?.FadeInSeconds ?? 1f) * 1000)
            }
        };
    }
}
