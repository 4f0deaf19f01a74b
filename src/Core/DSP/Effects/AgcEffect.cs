/*
 * Holds the AGC settings and, on each pipeline build, wraps the input in a new AgcProcessor that
 * reads these properties on every buffer, so changes take hold on the next read without a rebuild.
 * Envelope and gain state live in each processor, not here.
 */
using App2;
using NAudio.Wave;

namespace EvreRia.Core.DSP.Effects;

/// <summary>
/// Automatic Gain Control (AGC) that maintains a consistent output level by
/// continuously adjusting gain toward a target level.
/// </summary>
public class AgcEffect : IDspEffect
{
    /// <inheritdoc/>
    public bool IsEnabled { get; set; } = false;

    /// <summary>Target output level in dBFS (default -12).</summary>
    public float TargetDb { get; set; } = -12f;

    /// <summary>Maximum gain boost allowed, in dB (default 24).</summary>
    public float MaxGainDb { get; set; } = 24f;

    /// <summary>Attack time in seconds — how fast the envelope rises when signal rises.</summary>
    public float AttackSec { get; set; } = 0.01f;

    /// <summary>Release time in seconds — how fast the envelope falls when signal drops.</summary>
    public float ReleaseSec { get; set; } = 0.5f;

    /// <inheritdoc/>
    public ISampleProvider Process(ISampleProvider input)
    {
        return new AgcProcessor(input, this);
    }
}
