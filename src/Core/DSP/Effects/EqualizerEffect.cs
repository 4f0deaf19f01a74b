/*
 * Keeps five bands, seeded from 60 Hz to 12 kHz with flat gain, in a list that is handed to
 * EqualizerSampleProvider on each Process call; ApplyPreset edits the gain and bandwidth of these
 * same band objects in place.
 */
using System.Collections.Generic;
using App2;
using NAudio.Wave;

namespace EvreRia.Core.DSP.Effects;

/// <summary>
/// 5-band parametric equalizer.
/// Each band supports independent centre frequency, bandwidth (Q), and gain.
/// </summary>
public class EqualizerEffect : IDspEffect
{
    /// <inheritdoc/>
    public bool IsEnabled { get; set; } = false;

    /// <summary>The five EQ bands in ascending frequency order.</summary>
    public List<EqBand> Bands { get; } = new()
    {
        new EqBand { Frequency = 60f, Bandwidth = 1.0f, Gain = 0f },
        new EqBand { Frequency = 250f, Bandwidth = 1.0f, Gain = 0f },
        new EqBand { Frequency = 1000f, Bandwidth = 1.0f, Gain = 0f },
        new EqBand { Frequency = 4000f, Bandwidth = 1.0f, Gain = 0f },
        new EqBand { Frequency = 12000f, Bandwidth = 1.0f, Gain = 0f }
    };

    /// <inheritdoc/>
    public ISampleProvider Process(ISampleProvider input)
    {
        return new EqualizerSampleProvider(input, Bands);
    }
}
