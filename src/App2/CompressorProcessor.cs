/*
 * Reduces level above a threshold by a ratio, following the signal with an attack/release
 * envelope, then applies makeup gain and a hard clamp to [-1, 1]. Coefficients are recomputed from
 * the effect's properties at the start of each Read; the envelope carries across reads.
 */
using System;
using NAudio.Wave;
using EvreRia.Core.DSP.Effects;

namespace App2;

internal class CompressorProcessor : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly CompressorEffect _effect;
    private float envelope;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public CompressorProcessor(ISampleProvider source, CompressorEffect effect)
    {
        _source = source;
        _effect = effect;
        envelope = 0;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int samplesRead = _source.Read(buffer, offset, count);
        int sampleRate = _source.WaveFormat.SampleRate;

        float attackCoeff = (float)Math.Exp(-1.0 / (sampleRate * _effect.AttackMs * 0.001));
        float releaseCoeff = (float)Math.Exp(-1.0 / (sampleRate * _effect.ReleaseMs * 0.001));

        float thresholdLinear = (float)Math.Pow(10.0, _effect.ThresholdDb / 20.0);
        float makeupLinear = (float)Math.Pow(10.0, _effect.MakeupGainDb / 20.0);
        float ratio = _effect.Ratio;

        for (int i = 0; i < samplesRead; i++)
        {
            float sample = buffer[offset + i];
            float absVal = Math.Abs(sample);

            // Envelope follower
            if (absVal > envelope)
                envelope = attackCoeff * envelope + (1f - attackCoeff) * absVal;
            else
                envelope = releaseCoeff * envelope + (1f - releaseCoeff) * absVal;

            // Gain computation
            float gain = 1.0f;
            if (envelope > thresholdLinear && thresholdLinear > 0)
            {
                float overThreshLinear = envelope / thresholdLinear;
                // Gain is (envelope/threshold)^(1/ratio - 1): with threshold -18 dB (0.126),
                // envelope 0.5 (12 dB over) and ratio 4 the exponent is -0.75 and gain about
                // 0.355, a 9 dB cut leaving 3 dB over; a ratio of 1 gives gain 1.
                gain = (float)Math.Pow(overThreshLinear, (1f / ratio) - 1f);
            }

            buffer[offset + i] = Math.Clamp(sample * gain * makeupLinear, -1f, 1f);
        }

        return samplesRead;
    }
}
