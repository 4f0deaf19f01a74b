/*
 * Turns float PCM pushed in by an audio source into MP3 and sends the bytes to up to three
 * broadcast servers. Start builds a chain from a bounded queue, read through
 * BlockingSampleProvider, with optional resampling and channel conversion, ending in a
 * LameMP3FileWriter that writes into a MemoryStream. It then connects each configured server and
 * starts the worker thread only if at least one accepted. OnSamplesAvailable copies each buffer
 * into the queue. The worker pulls fixed-size blocks through the chain, converts them to 16-bit
 * PCM, encodes them and hands any MP3 output to every streamer. Stop completes the queue to
 * unblock the worker before it closes the connections and the encoder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using App2;
using NAudio.Lame;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EvreRia.Core.Streaming
{
    /// <summary>
    /// Encodes PCM float samples to MP3 and broadcasts the bytes
    /// to the configured Icecast / Shoutcast v1 / Shoutcast v2 servers.
    ///
    /// Encoder: LameMP3FileWriter(stream, format, bitRate).
    /// A WdlResamplingSampleProvider runs first when needed so the LAME pipe
    /// receives audio at targetSampleRate.
    /// </summary>
    public class StreamEncoder : IDisposable
    {
        public StreamConfig?  IcecastConfig    { get; set; }
        public StreamConfig?  ShoutcastConfig  { get; set; }
        public StreamConfig?  ShoutcastV2Config { get; set; }
        /// <summary>
        /// Read only in Start, when the LAME writer is created, so a change takes effect at the
        /// next Start. The BitRate values in StreamConfig are separate and only go into server
        /// headers.
        /// </summary>
        public int            BitRate          { get; set; } = 128;
        /// <summary>
        /// Only stored by UpdateMetadata in this class; Start does not send it to the servers.
        /// </summary>
        public string         MetaTitle        { get; set; } = "EvreRia";

        public bool   IsStreaming         { get; private set; }
        public bool   IcecastConnected    { get; private set; }
        public bool   ShoutcastConnected  { get; private set; }   // v1
        public bool   ShoutcastV2Connected { get; private set; }  // v2
        /// <summary>
        /// Reset at Start, then holds one message per server that failed to connect, joined with "
        /// | ". It is set even when other servers succeeded.
        /// </summary>
        public string? LastError          { get; private set; }

        // ── Start / Stop ─────────────────────────────────────────────────────

        public void Start(WaveFormat nativeFormat, int? targetSampleRate = null, int? targetChannels = null)
        {
            // A second Start while running is ignored, so the queue, writer and worker in use are
            // never replaced under the worker thread.
            if (IsStreaming) return;

            // Missing targets fall back to the device format, so with no arguments neither
            // resampling nor channel conversion is added.
            int targetSr = targetSampleRate ?? nativeFormat.SampleRate;
            int targetCh = targetChannels   ?? nativeFormat.Channels;
            _mp3Format = new WaveFormat(targetSr, targetCh);

            IcecastConnected     = false;
            ShoutcastConnected   = false;
            ShoutcastV2Connected = false;
            LastError   = null;

            // Bounded to 50 buffers. When the worker falls behind, TryAdd in OnSamplesAvailable
            // fails at once and the new buffer is dropped instead of blocking the caller.
            _pcmQueue = new BlockingCollection<float[]>(boundedCapacity: 50);
            // Reports the native format, so queued buffers must be interleaved floats at the
            // device rate and channel count.
            var buffered = new BlockingSampleProvider(_pcmQueue, nativeFormat);

            // Step 1 — resample if device rate ≠ target rate
            ISampleProvider pipeline = nativeFormat.SampleRate != targetSr
                ? new WdlResamplingSampleProvider(buffered, targetSr)
                : buffered;

            // Step 2 — convert channels: downmix stereo→mono, upmix mono→stereo, or map the rest
            if (pipeline.WaveFormat.Channels != targetCh)
            {
                // 2→1 and 1→2 have their own converters; any other mismatch is mapped channel by
                // channel, output n taking source channel n modulo the source count, so a 6-channel
                // device aimed at stereo keeps its first two channels.
                if (pipeline.WaveFormat.Channels == 2 && targetCh == 1)
                    pipeline = new StereoToMonoSampleProvider(pipeline);
                else if (pipeline.WaveFormat.Channels == 1 && targetCh == 2)
                    pipeline = new MonoToStereoSampleProvider(pipeline);
                else
                    pipeline = new MultiplexingSampleProvider(new[] { pipeline }, targetCh);
            }

            _pipeProvider = pipeline;

            // LAME reads PCM16 from this pipe and writes MP3 into _lameMemory
            _lameMemory = new MemoryStream();
            // new WaveFormat(rate, channels) is 16-bit PCM, which is why WorkerLoop converts
            // floats to little-endian int16 bytes before writing.
            _lameWriter = new LameMP3FileWriter(_lameMemory, new WaveFormat(targetSr, targetCh), BitRate);

            // Servers are tried one after another and synchronously, so a refused or silent server
            // can hold up Start by its connect and 3 s response timeouts before the next is tried.
            if (IcecastConfig != null)
            {
                _icecast          = new IcecastStreamer(IcecastConfig);
                IcecastConnected  = _icecast.Connect();
                if (!IcecastConnected)
                    LastError = $"Icecast: {_icecast.ConnectError ?? $"no se pudo conectar a {IcecastConfig.Host}:{IcecastConfig.Port}"}";
            }
            if (ShoutcastConfig != null)
            {
                _shoutcast         = new ShoutcastStreamer(ShoutcastConfig);
                ShoutcastConnected = _shoutcast.Connect();
                if (!ShoutcastConnected)
                    LastError = (LastError == null ? string.Empty : LastError + " | ") +
                                $"Shoutcast v1: {_shoutcast.ConnectError ?? $"no se pudo conectar a {ShoutcastConfig.Host}:{ShoutcastConfig.Port}"}";
            }
            if (ShoutcastV2Config != null)
            {
                _shoutcastV2         = new ShoutcastV2Streamer(ShoutcastV2Config);
                ShoutcastV2Connected = _shoutcastV2.Connect();
                if (!ShoutcastV2Connected)
                    LastError = (LastError == null ? string.Empty : LastError + " | ") +
                                $"Shoutcast v2: {_shoutcastV2.ConnectError ?? $"no se pudo conectar a {ShoutcastV2Config.Host}:{ShoutcastV2Config.Port}"}";
            }

            // Streaming goes ahead if any one server accepted. Streamers that failed stay
            // assigned; the Icecast and v1 ones ignore Send while not connected.
            IsStreaming = IcecastConnected || ShoutcastConnected || ShoutcastV2Connected;
            if (!IsStreaming)
            {
                // If all servers failed to connect, tear down the encoder pipeline
                _lameWriter?.Dispose();
                _lameWriter = null;
                _lameMemory?.Dispose();
                _lameMemory = null;
                try { _pcmQueue?.CompleteAdding(); } catch { }
                _pcmQueue?.Dispose();
                _pcmQueue = null;
                _pipeProvider = null;
                return;
            }

            // Background thread, so it does not keep the process alive if Stop is never called.
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "StreamEncoderWorker" };
            _worker.Start();
        }

        public void Stop()
        {
            // Cleared first so OnSamplesAvailable stops queuing new buffers.
            IsStreaming = false;
            // Completing the queue makes the blocked TryTake in BlockingSampleProvider return
            // false once the queue is empty. Read then returns short or zero and WorkerLoop exits.
            try { _pcmQueue?.CompleteAdding(); } catch { }
            // If the worker has not finished within 2000 ms, Stop carries on regardless; the queue
            // is then left undisposed, since the worker still reads it once its send returns.
            bool ended = _worker?.Join(2000) ?? true;
            _worker = null;
            if (ended) _pcmQueue?.Dispose();
            _pcmQueue = null;
            _pipeProvider = null;

            // Streamers are disconnected but kept, so a later UpdateMetadata still reaches
            // UpdateTitle, which for Icecast and v1 returns early while disconnected.
            _icecast?.Disconnect();
            _shoutcast?.Disconnect();
            _shoutcastV2?.Disconnect();

            // Under the lock, so a worker still inside a send finishes with them first, and then
            // finds them null and ends.
            lock (_lameLock)
            {
                _lameWriter?.Dispose();
                _lameWriter = null;
                _lameMemory?.Dispose();
                _lameMemory = null;
            }
        }

        // ── Feed samples from AudioEngine ────────────────────────────────────

        public void OnSamplesAvailable(float[] buffer, int count)
        {
            // Samples are dropped when not streaming or after teardown has cleared the queue. The
            // field is read once, since Stop may clear it on another thread.
            var queue = _pcmQueue;
            if (!IsStreaming || queue == null) return;
            // Only the first count samples are copied into a new array, e.g. a 4096-float buffer
            // with count 1024 queues a 1024-float array, so the caller may reuse its buffer.
            var copy = new float[count];
            System.Array.Copy(buffer, copy, count);
            // TryAdd returns false without waiting when 50 buffers are queued, and throws
            // InvalidOperationException after CompleteAdding (ObjectDisposedException, a kind of
            // it, once Stop disposed the queue); in all cases this buffer is dropped.
            try { queue.TryAdd(copy); } catch (InvalidOperationException) { }
        }

        // ── Worker: reads the pipeline provider → LAME → servers ─────────────

        private void WorkerLoop()
        {
            // Captured once so Stop clearing the field does not affect the running loop.
            var src = _pipeProvider;
            if (src == null) return;

            // Holds interleaved samples. With no conversion at 44.1 kHz stereo, 4096 floats are
            // 2048 frames, about 46 ms per encode and send.
            var readBuffer = new float[4096];

            while (true)
            {
                // The buffered source blocks until the request is filled; it returns short only
                // after the queue is completed and drained.
                int read = src.Read(readBuffer, 0, readBuffer.Length);
                // Zero means the queue was completed and emptied, which ends the thread.
                if (read <= 0) break;

                lock (_lameLock)
                {
                    // Teardown may already have cleared the writer; this check ends the loop
                    // instead of writing to null.
                    if (_lameWriter == null || _lameMemory == null) break;

                    // float → int16 PCM bytes for LAME
                    var pcm16 = new byte[read * 2];
                    for (int i = 0; i < read; i++)
                    {
                        // Scales to the int16 range and clamps before the cast so out-of-range
                        // floats saturate: 0.5 → 16383.5 → 16383 (the cast truncates toward zero),
                        // and 1.2 → 39320.4 → 32767.
                        short s = (short)Math.Clamp(readBuffer[i] * 32767f, short.MinValue, short.MaxValue);
                        // Little-endian, low byte first: 16383 (0x3FFF) gives 0xFF then 0x3F.
                        pcm16[i * 2]     = (byte)(s & 0xFF);
                        pcm16[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
                    }

                    // Write PCM → LAME → MP3 output buffered in _lameMemory
                    _lameWriter.Write(pcm16, 0, pcm16.Length);

                    // Forward MP3 bytes to every configured server
                    if (_lameMemory.Position > 0)
                    {
                        // The writer can leave the stream empty after a write. When it did produce
                        // output, the bytes are copied out and the stream reset, so each chunk is
                        // sent once and the MemoryStream does not grow over the session.
                        var mp3 = _lameMemory.ToArray();
                        _lameMemory.SetLength(0);
                        _lameMemory.Position = 0;

                        // Sends run one after another on this thread inside the lock, so a stalled
                        // server write (up to the 8 s SendTimeout in the shown streamers) delays
                        // the others and the next encode.
                        _icecast?.Send(mp3);
                        _shoutcast?.Send(mp3);
                        _shoutcastV2?.Send(mp3);
                    }
                }
            }
        }

        // ── Dynamic metadata update ───────────────────────────────────────────

        public void UpdateMetadata(string title)
        {
            // The Icecast and v1 streamers return at once and post the title in the background.
            MetaTitle = title;
            _icecast?.UpdateTitle(title);
            _shoutcast?.UpdateTitle(title);
            _shoutcastV2?.UpdateTitle(title);
        }

        public void Dispose()
        {
            // Dispose just runs Stop; on an encoder that was never started, every teardown step
            // meets a null field and does nothing.
            Stop();
            GC.SuppressFinalize(this);
        }

        // ── Private ───────────────────────────────────────────────────────────

        private MemoryStream?   _lameMemory;
        private WaveFormat?     _mp3Format;
        private BlockingCollection<float[]>? _pcmQueue;
        private Thread?         _worker;
        /// <summary>
        /// The worker takes it around each convert, encode and send step, and Stop around
        /// disposing the writer and its stream.
        /// </summary>
        private readonly object _lameLock = new();
        private LameMP3FileWriter? _lameWriter;
        private IcecastStreamer? _icecast;
        private ShoutcastStreamer? _shoutcast;
        private ShoutcastV2Streamer? _shoutcastV2;
        private ISampleProvider? _pipeProvider;
    }
}

namespace App2
{
    /// <summary>
    /// Pulls float-sample arrays from the background PCM queue and exposes them
    /// as an ISampleProvider for the NAudio conversion chain.
    /// </summary>
    internal sealed class BlockingSampleProvider : ISampleProvider
    {
        private readonly BlockingCollection<float[]> _queue;
        /// <summary>
        /// Leftover of the last array taken; it starts empty so the first Read takes from the
        /// queue.
        /// </summary>
        private float[] _current = Array.Empty<float>();
        /// <summary>
        /// Next unread index in _current.
        /// </summary>
        private int     _pos;
        private readonly WaveFormat _format;

        public BlockingSampleProvider(BlockingCollection<float[]> queue, WaveFormat format)
        {
            _queue  = queue;
            _format = format;
        }

        public WaveFormat WaveFormat => _format;

        /// <summary>
        /// Fills count samples by draining _current and taking more arrays as needed, carrying any
        /// remainder into the next call. With 1000-float arrays and count 4096, it copies four
        /// whole arrays plus 96 samples of a fifth, leaving 904 for later.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int written = 0;
            while (written < count)
            {
                if (_pos >= _current.Length)
                {
                    // Blocks without limit until an array arrives. It returns false only when the
                    // queue is completed and empty, which ends the fill with a short count.
                    if (!_queue.TryTake(out var next, Timeout.Infinite)) break;
                    _current = next;
                    _pos = 0;
                }

                // A zero-length array copies nothing, and the loop simply takes the next one.
                int toCopy = Math.Min(_current.Length - _pos, count - written);
                Array.Copy(_current, _pos, buffer, offset + written, toCopy);
                _pos     += toCopy;
                written  += toCopy;
            }
            return written;
        }
    }
}
