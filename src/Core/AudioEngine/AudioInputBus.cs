/*
 * Captures one WASAPI input device and sends each captured block to up to two playback chains, a
 * cue output and a main output, while publishing per-channel peaks and float samples to listeners.
 * The capture callback copies the same raw bytes into a separate buffer for each enabled output.
 * Each output pulls from its buffer through mono-to-stereo widening, the shared gain and a
 * three-band EQ, and the main chain also passes through a physical channel router. Start must run
 * before volume or EQ changes reach the audio path, and Stop tears the chains down so the next
 * Start rebuilds them.
 */
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System;
using System.Threading;
using NAudio.Wave.SampleProviders;
using NAudio.Lame;
using NAudio.Dsp;

namespace EvreRia.Core.AudioEngine
{
    public sealed class AudioInputBus : IDisposable
    {
        /// <summary>
        /// Created in Start, then disposed and nulled by the RecordingStopped handler, by a failed
        /// Start or by Dispose.
        /// </summary>
        private WasapiCapture? _capture;
        /// <summary>
        /// Each enabled output gets its own buffer because every Read consumes buffered data, so
        /// two chains sharing one buffer would each get only part of the samples.
        /// </summary>
        private BufferedWaveProvider? _cueBuffer;
        private BufferedWaveProvider? _mainBuffer;
        private WasapiOut? _cueOutput;
        private WasapiOut? _mainOutput;
        private ChannelEqProvider? _cueMic;
        private ChannelEqProvider? _mainMic;
        private VolumeSampleProvider? _volCueProvider;
        private VolumeSampleProvider? _volMainProvider;
        /// <summary>
        /// Written by Start, Stop and the RecordingStopped handler, and read by callers, hence
        /// volatile.
        /// </summary>
        private volatile bool _isActive;
        /// <summary>
        /// Stays 0 until Dispose first runs; it is swapped atomically so a second Dispose returns
        /// at once.
        /// </summary>
        private int _disposed;
        /// <summary>
        /// Kept outside the chains so a gain set before Start is applied when Start builds the
        /// volume providers; SetGain clamps it to 0–2.
        /// </summary>
        private float _micGain = 1f;

        public bool IsActive => _isActive;

        /// <summary>
        /// Raised from the capture callback with interleaved float samples and the number of
        /// samples, not frames, in the array. A new array is allocated for each block, and formats
        /// other than 32-bit float or 16-bit PCM raise nothing.
        /// </summary>
        public event Action<float[], int>? SamplesAvailable;

        public void Start(string captureDeviceId, string? cueDeviceId = null, float cueVolume = 1f, 
            string? mainDeviceId = null, float mainVolume = 1f, int mainChL = 0, int mainChR = 1)
        {
            // A second Start while running is ignored, so Stop must be called first to change
            // devices.
            if (_isActive) return;

            using var enumerator = new MMDeviceEnumerator();
            // A null or empty id selects the default multimedia capture endpoint.
            using MMDevice captureDevice = string.IsNullOrEmpty(captureDeviceId) 
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)
                : enumerator.GetDevice(captureDeviceId);

            _capture = new WasapiCapture(captureDevice);
            var sourceFormat = _capture.WaveFormat;
            
            // Handlers are attached before recording starts so no block is missed.
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;

            try
            {
                // Output 1 (Cue/Monitoreo)
                if (!string.IsNullOrEmpty(cueDeviceId))
                {
                    // Dropping overflow instead of throwing keeps the capture callback working if
                    // the cue device stops pulling or falls behind.
                    _cueBuffer = new BufferedWaveProvider(sourceFormat) { DiscardOnBufferOverflow = true };
                    var cueSample = _cueBuffer.ToSampleProvider();
                
                    // Mono captures are widened to stereo so the EQ and the output see two
                    // channels; other channel counts pass through unchanged.
                    if (sourceFormat.Channels == 1)
                        cueSample = cueSample.ToStereo();

                    // Starts at the stored gain so earlier SetGain calls take effect.
                    _volCueProvider = new VolumeSampleProvider(cueSample)
                    {
                        Volume = _micGain
                    };
                    // EQ gains begin at 0 dB on every Start, so SetEq calls made before Start are
                    // not carried over.
                    _cueMic = new ChannelEqProvider(_volCueProvider);
                    _cueOutput = WasapiHelper.CreateOutput(cueDeviceId, 200);
                    _cueOutput.Init(_cueMic);
                    _cueOutput.Volume = cueVolume;
                    _cueOutput.Play();
                }

                // Output 2 (Main)
                if (!string.IsNullOrEmpty(mainDeviceId))
                {
                    _mainBuffer = new BufferedWaveProvider(sourceFormat) { DiscardOnBufferOverflow = true };
                    var mainSample = _mainBuffer.ToSampleProvider();
                
                    if (sourceFormat.Channels == 1)
                        mainSample = mainSample.ToStereo();

                    _volMainProvider = new VolumeSampleProvider(mainSample)
                    {
                        Volume = _micGain
                    };
                    _mainMic = new ChannelEqProvider(_volMainProvider);
                
                    // The router maps the stereo chain onto mainChL and mainChR within the device's
                    // full channel count and clamps out-of-range indices.
                    var router = new PhysicalChannelRouter(
                        _mainMic, WasapiHelper.GetOutputChannelCount(mainDeviceId!), mainChL, mainChR);

                    _mainOutput = WasapiHelper.CreateOutput(mainDeviceId!, 200);
                    _mainOutput.Init(router);
                    _mainOutput.Volume = mainVolume;
                    _mainOutput.Play();
                }

                // Recording begins only after the outputs are playing, and _isActive is set last,
                // so an exception above leaves the bus reporting inactive.
                _capture.StartRecording();
            }
            catch
            {
                // A failed Start releases what it had built: Stop needs the bus marked active,
                // and the capture, never started, raises no RecordingStopped to dispose it.
                _isActive = true;
                Stop();
                _capture?.Dispose();
                _capture = null;
                throw;
            }
            _isActive = true;
        }

        public void Stop()
        {
            if (!_isActive) return;
            // Cleared first so IsActive reads false during teardown; the capture object itself is
            // disposed later by the RecordingStopped handler.
            _isActive = false;
            
            // Errors from stopping a stopped or removed device are swallowed so the outputs still
            // get released.
            try { _capture?.StopRecording(); } catch { }
            
            _cueOutput?.Stop();
            _cueOutput?.Dispose();
            _cueOutput = null;
            
            _mainOutput?.Stop();
            _mainOutput?.Dispose();
            _mainOutput = null;
            
            _cueBuffer?.ClearBuffer();
            _cueBuffer = null;
            
            _mainBuffer?.ClearBuffer();
            _mainBuffer = null;
            
            // With the providers dropped, SetGain only stores the value and SetEq does nothing
            // until the next Start.
            _cueMic = null;
            _mainMic = null;
            _volCueProvider = null;
            _volMainProvider = null;
        }

        public void SetCueVolume(float volume)
        {
            // Device volume applies after gain and EQ. Before Start or after Stop the value is
            // ignored and not remembered, unlike gain.
            if (_cueOutput != null)
                _cueOutput.Volume = volume;
        }

        public void SetMainVolume(float volume)
        {
            if (_mainOutput != null)
                _mainOutput.Volume = volume;
        }

        public void SetGain(float gain)
        {
            // Out-of-range values are clamped, so 2.5 becomes 2 and -1 becomes 0; both chains
            // share this gain.
            _micGain = Math.Clamp(gain, 0f, 2f);
            if (_volCueProvider != null)
                _volCueProvider.Volume = _micGain;
            if (_volMainProvider != null)
                _volMainProvider.Volume = _micGain;
        }

        public void SetEq(int bassDb, int midDb, int trebleDb)
        {
            // Both chains get identical gains, and each ChannelEqProvider rebuilds only the bands
            // whose value changed.
            _cueMic?.SetGains(bassDb, midDb, trebleDb);
            _mainMic?.SetGains(bassDb, midDb, trebleDb);
        }

        private volatile float _peakL;
        private volatile float _peakR;

        /// <summary>Pico absoluto del canal izquierdo capturado (0-1).</summary>
        public float PeakL => System.Threading.Volatile.Read(ref _peakL);
        /// <summary>Pico absoluto del canal derecho capturado (0-1). En mono = PeakL.</summary>
        public float PeakR => System.Threading.Volatile.Read(ref _peakR);

        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            // Each enabled buffer gets its own copy of the block so cue and main consume it
            // independently.
            // Each field is read once, since Stop may null it on another thread.
            _cueBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
            _mainBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
            
            // Peaks are recomputed for every block, so PeakL and PeakR reflect only the latest
            // block, not a held maximum.
            UpdatePeak(e.Buffer, e.BytesRecorded, _capture!.WaveFormat);
            
            var format = _capture.WaveFormat;
            if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
            {
                // Float blocks are copied bit for bit: 3840 bytes become 960 samples.
                int count = e.BytesRecorded / 4;
                float[] floatBuffer = new float[count];
                System.Buffer.BlockCopy(e.Buffer, 0, floatBuffer, 0, e.BytesRecorded);
                SamplesAvailable?.Invoke(floatBuffer, count);
            }
            else if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
            {
                // Here count is frames: 1920 bytes of stereo 16-bit give 480, floatBuffer holds
                // 960 samples, and the event receives 960.
                int count = e.BytesRecorded / 2 / format.Channels;
                float[] floatBuffer = new float[count * format.Channels];
                for (int i = 0; i < count * format.Channels; i++)
                {
                    // Dividing by 32768 maps the 16-bit range to about -1..1, so 16384 becomes
                    // 0.5.
                    floatBuffer[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
                }
                SamplesAvailable?.Invoke(floatBuffer, count * format.Channels);
            }
        }

        /// <summary>Calcula pico de amplitud por canal desde el buffer raw de NAudio.</summary>
        private void UpdatePeak(byte[] buffer, int bytes, WaveFormat format)
        {
            // Both peaks start at zero, so an empty block or an unsupported format publishes 0 for
            // both channels.
            float peakL = 0, peakR = 0;
            if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
            {
                int ch = format.Channels;
                int frames = bytes / 4;
                // i indexes samples and advances one whole frame per step; the left sample is at
                // byte i*4, the right one follows it, and channels beyond two are ignored.
                for (int i = 0; i < frames; i += ch)
                {
                    float sampleL = System.MathF.Abs(BitConverter.ToSingle(buffer, i * 4));
                    if (sampleL > peakL) peakL = sampleL;
                    if (ch >= 2)
                    {
                        float sampleR = System.MathF.Abs(BitConverter.ToSingle(buffer, (i + 1) * 4));
                        if (sampleR > peakR) peakR = sampleR;
                    }
                }
                // For mono input the right meter copies the left peak.
                if (format.Channels < 2) peakR = peakL;
            }
            else if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
            {
                int ch = format.Channels;
                // Here frames are whole frames: 1920 bytes of stereo 16-bit give 480, and frame 3
                // reads left at byte 12 and right at byte 14.
                int frames = bytes / (2 * ch);
                for (int i = 0; i < frames; i++)
                {
                    float sampleL = System.MathF.Abs(BitConverter.ToInt16(buffer, i * 2 * ch) / 32768f);
                    if (sampleL > peakL) peakL = sampleL;
                    if (ch >= 2)
                    {
                        float sampleR = System.MathF.Abs(BitConverter.ToInt16(buffer, i * 2 * ch + 2) / 32768f);
                        if (sampleR > peakR) peakR = sampleR;
                    }
                }
                if (format.Channels < 2) peakR = peakL;
            }
            // Volatile writes let other threads read the peaks through PeakL and PeakR without
            // locking.
            System.Threading.Volatile.Write(ref _peakL, peakL);
            System.Threading.Volatile.Write(ref _peakR, peakR);
        }

        private void OnRecordingStopped(object? sender, StoppedEventArgs e)
        {
            // Also runs when the device stops on its own, so IsActive turns false without a Stop
            // call. A capture ended by Stop may report after a prompt Start made a new one, so it
            // disposes only itself and leaves the new capture and the flag alone.
            (sender as IDisposable)?.Dispose();
            if (!ReferenceEquals(sender, _capture)) return;
            _isActive = false;
            _capture = null;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Stop();
            // Handles the case where Stop returned early because the bus was inactive but a
            // capture object still exists.
            _capture?.Dispose();
            _capture = null;
        }
    }
}
