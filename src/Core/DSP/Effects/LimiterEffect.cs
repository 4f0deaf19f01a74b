/*
 * Caps sample peaks at a threshold that is read from LimiterEffect on each Read, so threshold
 * changes apply from the next buffer. Each output sample is the input times a running gain. When
 * the result exceeds the limit, the gain is cut so the sample lands exactly on the limit.
 * Otherwise, the gain grows by 0.1% per sample back toward 1.
 */
using NAudio.Wave;
using System;
using App2;
using EvreRia.Core.DSP.Effects;

namespace EvreRia.Core.DSP.Effects
{
    public class LimiterEffect : IDspEffect
    {
        public bool IsEnabled { get; set; } = false;
        public float ThresholdDb { get; set; } = -0.1f;
        public float LookaheadMs { get; set; } = 5f;

        public ISampleProvider Process(ISampleProvider input)
        {
            return new LimiterSampleProvider(input, this);
        }
    }
}

namespace App2
{
    internal class LimiterSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly LimiterEffect _effect;
        /// <summary>
        /// One gain is shared by all interleaved channels and persists between Read calls.
        /// </summary>
        private float _currentGain = 1.0f;
        public WaveFormat WaveFormat => _source.WaveFormat;

        public LimiterSampleProvider(ISampleProvider source, LimiterEffect effect)
        {
            _source = source;
            _effect = effect;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int r = _source.Read(buffer, offset, count);
            // Converts decibels to linear amplitude; the default of -0.1 dB gives about 0.9886.
            float limit = (float)Math.Pow(10, _effect.ThresholdDb / 20.0);

            // This simple implementation is a sample-by-sample peak limiter.
            for (int i = 0; i < r; i++)
            {
                float val = buffer[offset + i] * _currentGain;
                
                if (Math.Abs(val) > limit)
                {
                    // Instant attack
                    _currentGain = limit / Math.Abs(val);
                    // The clamped sample keeps its sign.
                    val = Math.Sign(val) * limit;
                }
                else
                {
                    // Fast release
                    _currentGain = Math.Min(1.0f, _currentGain * 1.001f);
                }

                buffer[offset + i] = val;
            }

            return r;
        }
    }
}
