/*
 * Passes audio through unchanged while measuring it, so a meter can sit anywhere in a sample
 * chain. Each Read pulls a block from the source, then computes RMS and absolute peak for the
 * first two channels of that block. The results are published with volatile writes so another
 * thread can poll them. Every non-empty block overwrites the previous values.
 */
using NAudio.Wave;

namespace EvreRia.Core.AudioEngine;

/// <summary>
/// Calculates RMS and peak levels from the audio stream.
/// </summary>
public sealed class MeteringSampleProvider : ISampleProvider
{
    private readonly ISampleProvider source;

    // Current RMS levels (0.0 to 1.0)
    private float levelL;
    private float levelR;

    // Peak levels of the last read block (0.0 to 1.0)
    private float peakL;
    private float peakR;

    public MeteringSampleProvider(ISampleProvider source)
    {
        this.source = source;
    }

    public WaveFormat WaveFormat => source.WaveFormat;

    /// <summary>Left channel RMS level (0.0-1.0).</summary>
    public float LevelL => Volatile.Read(ref levelL);

    /// <summary>Right channel RMS level (0.0-1.0).</summary>
    public float LevelR => Volatile.Read(ref levelR);

    /// <summary>Left channel peak level (0.0-1.0).</summary>
    public float PeakL => Volatile.Read(ref peakL);

    /// <summary>Right channel peak level (0.0-1.0).</summary>
    public float PeakR => Volatile.Read(ref peakR);

    /// <summary>Reset peak values to zero.</summary>
    public void ResetPeaks()
    {
        Volatile.Write(ref peakL, 0f);
        Volatile.Write(ref peakR, 0f);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int samplesRead = source.Read(buffer, offset, count);

        // An empty read leaves the last published levels in place.
        if (samplesRead <= 0)
            return samplesRead;

        int channels = WaveFormat.Channels;

        // Accumulators for RMS calculation
        double sumL = 0, sumR = 0;
        int countL = 0, countR = 0;

        // Peak tracking (absolute max)
        float maxPeakL = 0, maxPeakR = 0;

        // Stepping by the channel count visits one frame at a time; channels beyond the second are
        // not measured.
        for (int i = 0; i < samplesRead; i += channels)
        {
            // Left channel (or mono)
            float sampleL = buffer[offset + i];
            sumL += sampleL * sampleL;
            countL++;

            float absL = MathF.Abs(sampleL);
            if (absL > maxPeakL) maxPeakL = absL;

            // Right channel (if stereo)
            if (channels >= 2)
            {
                float sampleR = buffer[offset + i + 1];
                sumR += sampleR * sampleR;
                countR++;

                float absR = MathF.Abs(sampleR);
                if (absR > maxPeakR) maxPeakR = absR;
            }
        }

        // Calculate RMS (Root Mean Square)
        if (countL > 0)
        {
            // For left samples 0.5 and -0.5, sumL is 0.5 over 2 samples, giving an RMS of 0.5.
            float rmsL = MathF.Sqrt((float)(sumL / countL));
            Volatile.Write(ref levelL, rmsL);

            // A mono stream copies its left values into the right-channel level and peak.
            float rmsR = countR > 0 ? MathF.Sqrt((float)(sumR / countR)) : rmsL;
            Volatile.Write(ref levelR, rmsR);

            // Update peaks
            Volatile.Write(ref peakL, maxPeakL);
            Volatile.Write(ref peakR, countR > 0 ? maxPeakR : maxPeakL);
        }

        return samplesRead;
    }
}
