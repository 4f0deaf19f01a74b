/*
 * Holds compressor settings and wraps the input in a new CompressorProcessor on each pipeline
 * build; the processor reads these properties on every buffer, so threshold, ratio, times and
 * makeup gain can change live. Makeup gain has no counterpart in DspPreset, so ApplyPreset and
 * GetCurrentPreset leave it at its current value.
 */
using App2;
using NAudio.Wave;

namespace EvreRia.Core.DSP.Effects;

/// <summary>
/// Compressor designed for live talk radio.
/// Uses a smoothed envelope detector and a gain reduction ratio.
/// </summary>
public class CompressorEffect : IDspEffect
{
    /// <inheritdoc/>
    public bool IsEnabled { get; set; } = false;

    /// <summary>Threshold in dBFS above which gain reduction begins.</summary>
    public float ThresholdDb { get; set; } = -18f;

    /// <summary>Compression ratio (e.g., 4.0 means 4 dB in -> 1 dB out).</summary>
    public float Ratio { get; set; } = 4.0f;

    /// <summary>Attack time in milliseconds (how fast compression kicks in).</summary>
    public float AttackMs { get; set; } = 10.0f;

    /// <summary>Release time in milliseconds (how fast compression lets off).</summary>
    public float ReleaseMs { get; set; } = 200.0f;

    /// <summary>Makeup gain applied after compression, in dB.</summary>
    public float MakeupGainDb { get; set; } = 6.0f;

    /// <inheritdoc/>
    public ISampleProvider Process(ISampleProvider input)
    {
        return new CompressorProcessor(input, this);
    }
}
