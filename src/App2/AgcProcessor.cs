/*
 * Rides a stream's gain toward a target level: an envelope follower tracks sample magnitude, and
 * the gain drifts toward target divided by envelope, capped at the maximum boost. Envelope and
 * gain carry across Read calls within one processor instance.
 */
using System;
using NAudio.Wave;
using EvreRia.Core.DSP.Effects;

namespace App2;

internal class AgcProcessor : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly AgcEffect _effect;
    private float _envelope;
    private float _currentGain = 1.0f;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public AgcProcessor(ISampleProvider source, AgcEffect effect)
    {
        _source = source;
        _effect = effect;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int samplesRead = _source.Read(buffer, offset, count);
        int sampleRate = _source.WaveFormat.SampleRate;

        float targetLinear = (float)Math.Pow(10.0, _effect.TargetDb / 20.0);
        float maxGainLinear = (float)Math.Pow(10.0, _effect.MaxGainDb / 20.0);

        // Per-sample smoothing factor: at 48000 Hz with AttackSec 0.01 it is exp(-1/480), about
        // 0.998; a zero time gives 0, so the envelope follows the signal instantly.
        float attackCoeff = (float)Math.Exp(-1.0 / (sampleRate * _effect.AttackSec));
        float releaseCoeff = (float)Math.Exp(-1.0 / (sampleRate * _effect.ReleaseSec));

        for (int i = 0; i < samplesRead; i++)
        {
            float sample = buffer[offset + i];
            float absVal = Math.Abs(sample);

            // Envelope follower
            if (absVal > _envelope)
                _envelope = attackCoeff * _envelope + (1f - attackCoeff) * absVal;
            else
                _envelope = releaseCoeff * _envelope + (1f - releaseCoeff) * absVal;

            // Slowly interpolate toward desired gain
            if (_envelope > 1e-6f)
            {
                // Target -12 dB is about 0.251 linear, so an envelope of 0.05 asks for gain 5.0,
                // under the 24 dB cap of about 15.85; below an envelope of 1e-6 the gain is held.
                float desiredGain = targetLinear / _envelope;
                desiredGain = Math.Min(desiredGain, maxGainLinear);

                // Smooth transition: slowly move _currentGain toward desiredGain
                _currentGain += (0.001f * (desiredGain - _currentGain)); 
            }

            buffer[offset + i] = Math.Clamp(sample * _currentGain, -1f, 1f);
        }

        return samplesRead;
    }
}
