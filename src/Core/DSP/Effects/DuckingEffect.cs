/*
 * Creates a DuckingProcessor on each Process call and keeps only the latest one, so StartDucking
 * and StopDucking steer whichever pipeline was built most recently. DuckLevel and FadeSeconds are
 * copied into the processor when it is created, so later changes need a new Process call. Before
 * any Process call the two methods only set IsDucking, and a processor created while IsDucking is
 * true starts its fade down to DuckLevel at once.
 */
using App2;
using NAudio.Wave;

namespace EvreRia.Core.DSP.Effects;

/// <summary>
/// Fades a source signal's volume down to <see cref="DuckLevel"/> when ducking starts,
/// then back up when ducking stops.
/// </summary>
public class DuckingEffect : IDspEffect
{
    /// <inheritdoc/>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Target linear volume multiplier during ducking (0.0-1.0).</summary>
    public float DuckLevel { get; set; } = 0.15f;

    /// <summary>Fade-in/out duration in seconds.</summary>
    public float FadeSeconds { get; set; } = 0.3f;

    /// <summary>True while ducking is active.</summary>
    public bool IsDucking { get; private set; }

    private DuckingProcessor? _processor;

    /// <inheritdoc/>
    public ISampleProvider Process(ISampleProvider input)
    {
        _processor = new DuckingProcessor(input, DuckLevel, FadeSeconds);
        if (IsDucking) _processor.SetDucking(true);
        return _processor;
    }

    /// <summary>Begin ducking — fade volume down to <see cref="DuckLevel"/>.</summary>
    public void StartDucking()
    {
        IsDucking = true;
        _processor?.SetDucking(true);
    }

    /// <summary>Stop ducking — fade volume back up to 1.0.</summary>
    public void StopDucking()
    {
        IsDucking = false;
        _processor?.SetDucking(false);
    }
}
