/*
 * Expands a stereo signal (mono sources are widened first) into an interleaved float stream with
 * the device's full channel count, placing left and right on chosen physical channels and
 * silencing the rest. SetChannels can change the channel choices and the mono fold-down during
 * playback, and the audio thread reads those volatile fields once per block. A two-channel device
 * is processed in place in the caller's buffer, while wider devices read into a reusable stereo
 * scratch buffer and write whole frames.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;

namespace EvreRia.Core.AudioEngine
{
    /// <summary>Enruta una fuente mono o estéreo a canales físicos de un dispositivo multicanal.</summary>
    public sealed class PhysicalChannelRouter : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _totalChannels;
        /// <summary>
        /// Always within 0 to _totalChannels-1; volatile so SetChannels calls from another thread
        /// are seen by Read.
        /// </summary>
        private volatile int _channelL, _channelR;
        private volatile bool _isMono;
        private readonly WaveFormat _waveFormat;
        /// <summary>
        /// Scratch space for stereo source reads on the multichannel path; it grows when a larger
        /// block is needed and is otherwise reused.
        /// </summary>
        private float[] _stereoBuf = Array.Empty<float>();

        public WaveFormat WaveFormat => _waveFormat;

        public PhysicalChannelRouter(ISampleProvider source, int totalChannels = 2,
                                      int channelL = 0, int channelR = 1, bool isMono = false)
        {
            if (source.WaveFormat.Channels == 1)
                source = new MonoToStereoSampleProvider(source);
            else if (source.WaveFormat.Channels != 2)
                throw new NotSupportedException("PhysicalChannelRouter solo acepta fuentes mono o estéreo.");

            _source        = source;
            // At least two output channels; with totalChannels 4, a channelL of 7 is clamped to 3.
            _totalChannels = Math.Max(2, totalChannels);
            _channelL      = Math.Clamp(channelL, 0, _totalChannels - 1);
            _channelR      = Math.Clamp(channelR, 0, _totalChannels - 1);
            _isMono        = isMono;

            // The output is always 32-bit float at the source rate, whatever the device channel
            // count.
            _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, _totalChannels);
        }

        /// <summary>Actualiza las salidas físicas en tiempo real.</summary>
        public void SetChannels(bool isMono, int channelL, int channelR)
        {
            _isMono  = isMono;
            _channelL = Math.Clamp(channelL, 0, _totalChannels - 1);
            _channelR = Math.Clamp(channelR, 0, _totalChannels - 1);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // Read once so a block is never half mono and half stereo if SetChannels runs during
            // Read.
            bool isMono = _isMono;

            // ── Ruta estéreo normal ─────
            if (_totalChannels == 2)
            {
                // With two device channels, the source and the output share a layout, so it reads
                // straight into the caller's buffer and rewrites the pairs in place.
                int readCount = _source.Read(buffer, offset, count);
                if (readCount == 0) return 0;

                int cL = _channelL, cR = _channelR;
                if (isMono)
                {
                    for (int i = offset; i < offset + readCount; i += 2)
                    {
                        float left = buffer[i], right = buffer[i + 1];
                        // Mono folds each pair to its average, so 0.4 and 0.2 give 0.3, placed
                        // only on channel cL with the other silent; cR is unused here.
                        float mono = (left + right) * 0.5f;
                        buffer[i]     = (cL == 0) ? mono : 0;
                        buffer[i + 1] = (cL == 1) ? mono : 0;
                    }
                    return readCount;
                }

                // No mono: si cL==0,cR==1 es identidad estéreo.
                if (cL == 0 && cR == 1) return readCount;

                // Each output slot takes left when its chosen channel is 0 and right otherwise, so
                // cL=1, cR=0 swaps sides and cL=cR=0 puts left on both.
                for (int i = offset; i < offset + readCount; i += 2)
                {
                    float left = buffer[i], right = buffer[i + 1];
                    buffer[i]     = (cL == 0) ? left : right;
                    buffer[i + 1] = (cR == 0) ? left : right;
                }
                return readCount;
            }

            // ── Ruta genérica multicanal ──────
            int frames = count / _totalChannels;
            // If less than one whole frame is requested, it returns silence for the full count.
            if (frames == 0) { Array.Clear(buffer, offset, count); return count; }

            int wanted = frames * 2; // siempre estéreo en la fuente
            if (_stereoBuf.Length < wanted) _stereoBuf = new float[wanted];

            // Source reads are stereo, so halving the sample count gives frames; count 1600 on 4
            // channels asks for 400 frames, that is 800 stereo samples.
            int read = _source.Read(_stereoBuf, 0, wanted) / 2; // frames realmente leídos

            int l = _channelL, r = _channelR;
            for (int f = 0; f < read; f++)
            {
                float left  = _stereoBuf[f * 2];
                float right = _stereoBuf[f * 2 + 1];
                int baseIdx = offset + f * _totalChannels;

                if (isMono)
                {
                    float mono = (left + right) * 0.5f;
                    for (int ch = 0; ch < _totalChannels; ch++)
                        buffer[baseIdx + ch] = (ch == l) ? mono : 0f;
                }
                else
                {
                    // If l and r are the same channel, left wins and right is dropped.
                    for (int ch = 0; ch < _totalChannels; ch++)
                        buffer[baseIdx + ch] = (ch == l) ? left : (ch == r) ? right : 0f;
                }
            }

            // Silenciar el resto del frame si read < frames
            int written = read * _totalChannels;
            if (written < count) Array.Clear(buffer, offset + written, count - written);
            // Always reports the full count, padded with silence, so the output device never sees
            // the stream end even when the source runs dry.
            return count;
        }
    }
}
