/*
 * Plain settable objects holding one snapshot of a chain's settings, one section per effect, each
 * with an enable flag. DspChain.ApplyPreset copies them onto the chain's effects and
 * GetCurrentPreset fills them from those effects; the defaults here apply only to freshly
 * constructed presets. Every section object is created on construction, so a new preset has no
 * null sections.
 */
using System.Collections.Generic;

namespace EvreRia.Core.DSP;

/// <summary>
/// Container holding per-effect presets for an entire <see cref="DspChain"/>.
/// Used for per-channel preset management.
/// </summary>
public class DspPreset
{
    /// <summary>Human-readable preset label.</summary>
    public string Name { get; set; } = "Unnamed";

    /// <summary>Equalizer band settings.</summary>
    public EqualizerPreset Equalizer { get; set; } = new();

    /// <summary>Compressor parameter settings.</summary>
    public CompressorPreset Compressor { get; set; } = new();

    /// <summary>Limiter parameter settings.</summary>
    public LimiterPreset Limiter { get; set; } = new();

    /// <summary>Automatic Gain Control settings.</summary>
    public AgcPreset Agc { get; set; } = new();

    /// <summary>Fade in/out settings.</summary>
    public FadePreset Fade { get; set; } = new();
}

/// <summary>Stores state for the 5-band parametric EQ.</summary>
public class EqualizerPreset
{
    /// <summary>True when the EQ stage is active.</summary>
    public bool IsEnabled { get; set; }
    /// <summary>Five band definitions (matching <see cref="Effects.EqualizerEffect.Bands"/>).</summary>
    public List<EqBandPreset> Bands { get; set; } = new()
    {
        new EqBandPreset { Frequency = 60f, Bandwidth = 1.0f, Gain = 0f },
        new EqBandPreset { Frequency = 250f, Bandwidth = 1.0f, Gain = 0f },
        new EqBandPreset { Frequency = 1000f, Bandwidth = 1.0f, Gain = 0f },
        new EqBandPreset { Frequency = 4000f, Bandwidth = 1.0f, Gain = 0f },
        new EqBandPreset { Frequency = 12000f, Bandwidth = 1.0f, Gain = 0f }
    };
}

/// <summary>Single parametric EQ band.</summary>
public class EqBandPreset
{
    /// <summary>
    /// Filled by GetCurrentPreset; ApplyPreset copies only Gain and Bandwidth back, matching bands
    /// by position.
    /// </summary>
    public float Frequency { get; set; }
    public float Bandwidth { get; set; } = 1.0f;
    public float Gain { get; set; }
}

/// <summary>Dynamic range compressor parameters.</summary>
public class CompressorPreset
{
    public bool IsEnabled { get; set; }
    public float Threshold { get; set; } = -20f;  // dBFS
    /// <summary>
    /// Copied as-is to CompressorEffect.Ratio, where the output rises 1 dB for every Ratio dB the
    /// envelope is above threshold.
    /// </summary>
    public float Ratio { get; set; } = 2f;
    public float AttackMs { get; set; } = 20f;
    public float ReleaseMs { get; set; } = 150f;
}

/// <summary>Peak limiter parameters.</summary>
public class LimiterPreset
{
    public bool IsEnabled { get; set; }
    public float Threshold { get; set; } = -0.5f;  // dBFS
    /// <summary>
    /// Applied to the limiter's LookaheadMs, not to an attack time.
    /// </summary>
    public float AttackMs { get; set; } = 0.5f;
    public float ReleaseMs { get; set; } = 50f;
}

/// <summary>Automatic Gain Control parameters.</summary>
public class AgcPreset
{
    public bool IsEnabled { get; set; }
    public float TargetLevel { get; set; } = -18f;  // dBFS
    /// <summary>
    /// Sets both AGC attack and release, divided by 1000 into seconds: 200 gives 0.2 s each.
    /// </summary>
    public float ResponseTimeMs { get; set; } = 200f;
}

/// <summary>Fade-in / fade-out parameters.</summary>
public class FadePreset
{
    public bool IsEnabled { get; set; }
    /// <summary>
    /// Sets both fade-in and fade-out length, 1000 meaning one second each.
    /// </summary>
    public int FadeDurationMs { get; set; } = 1000;
}
