/*
 * Runs each sample through a chain of peaking biquad filters, with one chain per channel and one
 * filter per band. The filters are built from the shared band list at construction. Each Read
 * first checks whether any band's gain has changed and, if so, recomputes coefficients for every
 * filter while keeping its sample history. Samples are interleaved, so each sample's channel is
 * its index, counted from offset, modulo the channel count.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;
using EvreRia.Core.DSP.Effects;

namespace App2
{
    // Applies the EQ curve of all bands to every channel of the signal
    internal class EqualizerSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly List<EqBand> _bands;
        private int _channels;
        /// <summary>
        /// Each BiquadFilter is a struct stored in place in these arrays, so Update and Process
        /// calls through _states[c][b] change the stored filter itself.
        /// </summary>
        private BiquadFilter[][] _states = Array.Empty<BiquadFilter[]>(); // [channel][band]
        /// <summary>
        /// Band gains that the current coefficients were built from, compared against _bands in
        /// UpdateStates.
        /// </summary>
        private float[] _currentGains = Array.Empty<float>();

        public WaveFormat WaveFormat => _source.WaveFormat;

        public EqualizerSampleProvider(ISampleProvider source, List<EqBand> bands)
        {
            _source = source;
            _bands = bands;
            _channels = source.WaveFormat.Channels;

            InitStates();
        }

        private void InitStates()
        {
            _channels = _source.WaveFormat.Channels;
            _states = new BiquadFilter[_channels][];
            _currentGains = new float[_bands.Count];
            
            int sr = _source.WaveFormat.SampleRate;

            for (int c = 0; c < _channels; c++)
            {
                _states[c] = new BiquadFilter[_bands.Count];
                for (int b = 0; b < _bands.Count; b++)
                {
                    _states[c][b] = BiquadFilter.Create(sr, _bands[b].Frequency, _bands[b].Bandwidth, _bands[b].Gain);
                }
            }
            for (int i = 0; i < _bands.Count; i++) _currentGains[i] = _bands[i].Gain;
        }

        private void UpdateStates()
        {
            bool needsUpdate = false;
            // Only Gain is compared here, so a change to Frequency or Bandwidth alone does not
            // rebuild coefficients.
            for (int b = 0; b < _bands.Count && !needsUpdate; b++)
            {
                // Differences of 0.0001 or less count as unchanged.
                if (Math.Abs(_currentGains[b] - _bands[b].Gain) > 0.0001f)
                {
                    needsUpdate = true;
                }
            }
            if (!needsUpdate) return;

            int sr = _source.WaveFormat.SampleRate;
            for (int c = 0; c < _channels; c++)
            {
                for (int b = 0; b < _bands.Count; b++)
                {
                    // Update rewrites only the coefficients, so the X and Y history carries over
                    // and the filter does not restart from silence.
                    _states[c][b].Update(sr, _bands[b].Frequency, _bands[b].Bandwidth, _bands[b].Gain);
                }
            }
            for (int b = 0; b < _bands.Count; b++) _currentGains[b] = _bands[b].Gain;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // Gain changes take effect at buffer boundaries, never in the middle of a buffer.
            UpdateStates();

            int samplesRead = _source.Read(buffer, offset, count);

            // Apply the filters
            for (int i = 0; i < samplesRead; i++)
            {
                // Example: stereo with i = 5 gives channel 1.
                int ch = i % _channels;
                float sample = buffer[offset + i];

                // Bands run in series, with the output of one feeding the next.
                for (int b = 0; b < _states[ch].Length; b++)
                {
                    sample = _states[ch][b].Process(sample);
                }

                buffer[offset + i] = sample;
            }

            return samplesRead;
        }
    }

    // Simple DF1 Peaking EQ Biquad for NAudio
    internal struct BiquadFilter
    {
        /// <summary>
        /// Coefficients are already divided by a0, so Process needs no normalising division.
        /// </summary>
        private double B0, B1, B2, A1, A2;
        private double X1, X2, Y1, Y2; // History

        public static BiquadFilter Create(int sr, float f0, float bandwidth, float gainDb)
        {
            var s = new BiquadFilter();
            s.Update(sr, f0, bandwidth, gainDb);
            return s;
        }

        public void Update(int sr, float f0, float bandwidth, float gainDb)
        {
            // A is the square root of the linear amplitude gain; for example, +6 dB gives
            // 10^(6/40) ≈ 1.413.
            double A = Math.Pow(10, gainDb / 40.0);
            // w0 is the centre frequency in radians per sample; for example, 1000 Hz at 48000 Hz
            // gives about 0.131.
            double w0 = 2 * Math.PI * f0 / sr;
            // This sinh form is the bandwidth-in-octaves peaking formula.
            double alpha = Math.Sin(w0) * Math.Sinh(Math.Log(2) / 2 * bandwidth * w0 / Math.Sin(w0));

            double a0 = 1 + alpha / A;

            B0 = (1 + alpha * A) / a0;
            B1 = (-2 * Math.Cos(w0)) / a0;
            B2 = (1 - alpha * A) / a0;
            // At 0 dB, A is 1, so B0 is 1 and B2 equals A2, and the filter passes the signal
            // unchanged.
            this.A1 = (-2 * Math.Cos(w0)) / a0; 
            this.A2 = (1 - alpha / A) / a0;
        }

        public float Process(float x)
        {
            double y = B0 * x + B1 * X1 + B2 * X2 - A1 * Y1 - A2 * Y2;

            X2 = X1;
            X1 = x;
            Y2 = Y1;
            Y1 = y;

            return (float)y;
        }
    }
}
