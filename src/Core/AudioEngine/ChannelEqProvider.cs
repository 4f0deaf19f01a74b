/*
 * Applies a three-band equaliser in the source's own format. Each sample passes through a low
 * shelf at 200 Hz, a peak at 1 kHz and a high shelf at 8 kHz, all with Q 0.7. SetGains swaps in
 * new filter arrays only for bands whose gain changed, and Read copies the three arrays into
 * locals so each block uses one consistent set.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Linq;
using NAudio.Dsp;

namespace EvreRia.Core.AudioEngine
{
    public sealed class ChannelEqProvider : ISampleProvider
    {
        private enum Band { Bass, Mid, Treble }

        private readonly ISampleProvider _source;
        /// <summary>
        /// One filter per channel, because a biquad keeps history between samples and interleaved
        /// channels must not share it.
        /// </summary>
        private BiQuadFilter[] _filtersLow;
        private BiQuadFilter[] _filtersMid;
        private BiQuadFilter[] _filtersHigh;
        private int _lowDb, _midDb, _highDb;
        private readonly int _channels;
        private readonly int _sampleRate;

        public WaveFormat WaveFormat => _source.WaveFormat;

        public ChannelEqProvider(ISampleProvider source)
        {
            _source = source;
            _channels = source.WaveFormat.Channels;
            _sampleRate = source.WaveFormat.SampleRate;
            // Filters at 0 dB leave the signal at unity until SetGains is called.
            _filtersLow = CreateFilters(Band.Bass, 0);
            _filtersMid = CreateFilters(Band.Mid, 0);
            _filtersHigh = CreateFilters(Band.Treble, 0);
        }
        
        public void SetGains(int bassDb, int midDb, int trebleDb)
        {
            // Rebuilding a band resets its filter history, so unchanged bands keep theirs and
            // repeated identical calls rebuild nothing.
            if (_lowDb != bassDb)
            {
                _lowDb = bassDb;
                _filtersLow = CreateFilters(Band.Bass, bassDb);
            }
            if (_midDb != midDb)
            {
                _midDb = midDb;
                _filtersMid = CreateFilters(Band.Mid, midDb);
            }
            if (_highDb != trebleDb)
            {
                _highDb = trebleDb;
                _filtersHigh = CreateFilters(Band.Treble, trebleDb);
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            
            var fLow = _filtersLow;
            var fMid = _filtersMid;
            var fHigh = _filtersHigh;
            
            for (int i = 0; i < read; i++)
            {
                // Samples are interleaved, so in stereo index 5 belongs to channel 1.
                int ch = i % _channels;
                float sample = buffer[offset + i];
                sample = fLow[ch].Transform(sample);
                sample = fMid[ch].Transform(sample);
                sample = fHigh[ch].Transform(sample);
                buffer[offset + i] = sample;
            }
            
            return read;
        }

        private BiQuadFilter[] CreateFilters(Band band, int db)
        {
            // Each channel gets its own filter instance with the same parameters; the default arm
            // is unreachable for the three defined bands.
            return Enumerable.Range(0, _channels).Select(_ => band switch
            {
                Band.Bass => BiQuadFilter.LowShelf(_sampleRate, 200, 0.7f, db),
                Band.Mid => BiQuadFilter.PeakingEQ(_sampleRate, 1000, 0.7f, db),
                Band.Treble => BiQuadFilter.HighShelf(_sampleRate, 8000, 0.7f, db),
                _ => throw new ArgumentOutOfRangeException()
            }).ToArray();
        }
    }
}
