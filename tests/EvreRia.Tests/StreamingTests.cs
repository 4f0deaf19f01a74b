/*
 * Streams a generated tone through StreamEncoder to a local Icecast server and checks the result
 * as a listener would see it: connection flags, LastError text, decoded audio level and the
 * server's status JSON. FeedTone produces the audio, and AssertListenerDecodesTone fetches a mount
 * over HTTP. It decodes the MP3 with NLayer through the two adapter classes at the end. For the
 * wrong Shoutcast v1 password, a throwaway TCP listener answers the way such a server replies.
 */
using System.Net.Http;
using EvreRia.Core.Streaming;
using NAudio.Wave;
using NLayer;
using Xunit;

namespace EvreRia.Tests;

/// <summary>
/// Contra el Icecast local que arranca .ci/run con stubs/icecast/icecast.xml (127.0.0.1:18000).
/// </summary>
public class StreamingTests
{
    private const string Server = "http://127.0.0.1:18000";

    /// <summary>
    /// The default password and port are the ones the server accepts. The Shoutcast tests reuse
    /// this config with another port or password.
    /// </summary>
    private static StreamConfig Icecast(string mount, string password = "evreria", int port = 18000) => new()
    {
        Host = "127.0.0.1", Port = port, Username = "source", Password = password,
        MountPoint = mount, Name = "EvreRia prueba", BitRate = 128, SampleRate = 44100
    };

    /// <summary>Empuja segundos de un tono de 440 Hz (amplitud 0,5) en bloques de 0,1 s; con más de
    /// dos canales, el tono va en los dos primeros y el resto calla.</summary>
    private static void FeedTone(StreamEncoder encoder, double seconds, int channels = 2)
    {
        // 4410 frames is 0.1 s at 44100 Hz, and the samples are interleaved, so the block holds
        // 4410 × channels floats.
        var block = new float[4410 * channels];
        // There are seconds × 10 blocks, so 3 s gives 30 blocks.
        for (int b = 0; b < seconds * 10; b++)
        {
            for (int i = 0; i < 4410; i++)
                block[channels * i] = block[channels * i + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * (b * 4410 + i) / 44100f);
            encoder.OnSamplesAvailable(block, block.Length);
            Thread.Sleep(20);
        }
    }

    [Fact]
    public async Task StreamEncoder_EnviaUnTonoAIcecast_ElOyenteLoDecodificaComoMp3()
    {
        using var encoder = new StreamEncoder { IcecastConfig = Icecast("/prueba-tono") };
        encoder.Start(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), 44100, 2);
        Assert.True(encoder.IcecastConnected, encoder.LastError);
        FeedTone(encoder, 3);
        await AssertListenerDecodesTone("/prueba-tono");
    }

    [Fact]
    public async Task StreamEncoder_DispositivoDeCuatroCanales_ElOyenteRecibeElTonoEnEstereo()
    {
        using var encoder = new StreamEncoder { IcecastConfig = Icecast("/prueba-canales") };
        // The source format has four channels while stereo is requested. The listener check then
        // expects the tone decoded at full level in stereo.
        encoder.Start(WaveFormat.CreateIeeeFloatWaveFormat(44100, 4), 44100, 2);
        Assert.True(encoder.IcecastConnected, encoder.LastError);
        FeedTone(encoder, 3, channels: 4);
        await AssertListenerDecodesTone("/prueba-canales");
    }

    [Fact]
    public async Task StreamEncoder_ShoutcastV1_TransmiteYRechazaLaContrasenaIncorrecta()
    {
        // El <shoutcast-mount> del Icecast local toma la fuente v1 en el puerto siguiente.
        using var encoder = new StreamEncoder { ShoutcastConfig = Icecast("", port: 18001) };
        encoder.Start(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), 44100, 2);
        Assert.True(encoder.ShoutcastConnected, encoder.LastError);
        FeedTone(encoder, 3);
        await AssertListenerDecodesTone("/shoutcast");

        // Icecast cierra sin responder a una contraseña v1 incorrecta; un DNAS responde así.
        var dnas = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        dnas.Start();
        _ = Task.Run(() =>
        {
            // The task accepts one client, reads its request, and replies with the rejection line.
            // It then keeps the socket open for 500 ms so the encoder can read that line before
            // the connection closes.
            using var client = dnas.AcceptTcpClient();
            var stream = client.GetStream();
            stream.Read(new byte[256]);
            stream.Write("invalid password\r\n"u8);
            Thread.Sleep(500);
        });
        using var wrong = new StreamEncoder
        {
            ShoutcastConfig = Icecast("", "otra", ((System.Net.IPEndPoint)dnas.LocalEndpoint).Port)
        };
        wrong.Start(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2));
        // The listener is stopped only after Start has returned, by which point the handshake has
        // already succeeded or failed.
        dnas.Stop();
        Assert.False(wrong.IsStreaming);
        // The server's reply appears in LastError after a protocol prefix.
        Assert.Equal("Shoutcast v1: invalid password", wrong.LastError);
    }

    /// <summary>Un oyente del montaje recibe lo que el servidor guarda del stream (burst-on-connect) y es el tono.</summary>
    private static async Task AssertListenerDecodesTone(string mount)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        await using var listen = await http.GetStreamAsync(Server + mount);
        var mp3 = new MemoryStream();
        var buf = new byte[4096];
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        // Reading stops at 24,000 bytes, at end of stream, or after 8 s. At 128 kbps, 24,000 bytes
        // is about 1.5 s of audio.
        while (mp3.Length < 24_000)
        {
            int n = await listen.ReadAsync(buf, cts.Token);
            if (n == 0) break;
            mp3.Write(buf, 0, n);
        }
        mp3.Position = 0;

        // NAudio parses the MP3 frames and hands each one to the NLayer-based decompressor defined
        // below.
        using var reader = new Mp3FileReader(mp3, f => new NLayerDecompressor(f));
        Assert.Equal(44100, reader.WaveFormat.SampleRate);
        var samples = reader.ToSampleProvider();
        // 44100 interleaved stereo floats hold 0.5 s of audio.
        var pcm = new float[44100];
        int read = samples.Read(pcm, 0, pcm.Length);
        // At least half of that buffer must decode.
        Assert.True(read > 22050, $"solo {read} muestras decodificadas");
        // El RMS de un seno de amplitud 0,5 es 0,354.
        double rms = Math.Sqrt(pcm.Take(read).Skip(4410).Average(s => (double)s * s));
        Assert.InRange(rms, 0.30, 0.40);
    }

    [Fact]
    public async Task StreamEncoder_IcecastAceptaLaFuenteYActualizaElTitulo()
    {
        using var encoder = new StreamEncoder { IcecastConfig = Icecast("/prueba-meta") };
        encoder.Start(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), 44100, 2);
        Assert.True(encoder.IsStreaming);
        Assert.Null(encoder.LastError);
        FeedTone(encoder, 1);

        // The title change goes to the server while the source connection is open.
        encoder.UpdateMetadata("Prueba - EvreRia 7");

        using var http = new HttpClient();
        string status = "";
        // Icecast aplica el título al siguiente bloque de audio: se sigue enviando mientras se espera.
        for (int i = 0; i < 25 && !status.Contains("\"title\":\"Prueba - EvreRia 7\""); i++)
        {
            FeedTone(encoder, 0.2);
            status = await http.GetStringAsync(Server + "/status-json.xsl");
        }
        // The status must list the mount's listen URL on the local server.
        Assert.Contains("\"listenurl\":\"http://127.0.0.1:18000/prueba-meta\"", status);
        Assert.Contains("\"title\":\"Prueba - EvreRia 7\"", status);
    }

    [Fact]
    public void StreamEncoder_ContrasenaIncorrecta_NoTransmiteYDiceElMotivo()
    {
        using var encoder = new StreamEncoder { IcecastConfig = Icecast("/prueba-mala", "otra") };
        encoder.Start(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2));

        Assert.False(encoder.IsStreaming);
        // A rejected source must leave IsStreaming false and put the server's 401 status line in
        // LastError.
        Assert.StartsWith("Icecast: HTTP/1.0 401", encoder.LastError);
    }

    /// <summary>Descomprime los cuadros de Mp3FileReader con NLayer, en float.</summary>
    private sealed class NLayerDecompressor(WaveFormat mp3Format) : IMp3FrameDecompressor
    {
        /// <summary>
        /// A single decoder is kept across frames, because MP3 frames can draw on data carried over
        /// from earlier ones.
        /// </summary>
        private readonly MpegFrameDecoder _decoder = new();
        private readonly NAudioFrame _frame = new();
        /// <summary>
        /// The output format is float at the source's sample rate and channel count.
        /// </summary>
        public WaveFormat OutputFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(mp3Format.SampleRate, mp3Format.Channels);

        public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset)
        {
            // The adapter is pointed at the current frame, and its bit reader is rewound before
            // each decode.
            _frame.Frame = frame;
            _frame.Reset();
            return _decoder.DecodeFrame(_frame, dest, destOffset);
        }

        /// <summary>
        /// Resetting clears the decoder's state carried between frames.
        /// </summary>
        public void Reset() => _decoder.Reset();
        public void Dispose() { }
    }

    /// <summary>Un cuadro de NAudio visto como IMpegFrame: cabecera y lectura de bits tras ella.</summary>
    private sealed class NAudioFrame : IMpegFrame
    {
        /// <summary>
        /// Frame must be set before Reset or ReadBits is called.
        /// </summary>
        public Mp3Frame Frame = null!;
        /// <summary>
        /// _offset is the next byte of RawData to load, and _bits is how many unread bits remain at
        /// the low end of _bucket.
        /// </summary>
        private int _offset, _bits;
        private ulong _bucket;

        public int SampleRate => Frame.SampleRate;
        /// <summary>
        /// The sample-rate index is bits 2–3 of header byte 2.
        /// </summary>
        public int SampleRateIndex => (Frame.RawData[2] >> 2) & 3;
        public int FrameLength => Frame.FrameLength;
        public int BitRate => Frame.BitRate;
        public NLayer.MpegVersion Version => Frame.MpegVersion switch
        {
            NAudio.Wave.MpegVersion.Version1 => NLayer.MpegVersion.Version1,
            NAudio.Wave.MpegVersion.Version2 => NLayer.MpegVersion.Version2,
            _ => NLayer.MpegVersion.Version25
        };
        public NLayer.MpegLayer Layer => Frame.MpegLayer switch
        {
            NAudio.Wave.MpegLayer.Layer1 => NLayer.MpegLayer.LayerI,
            NAudio.Wave.MpegLayer.Layer2 => NLayer.MpegLayer.LayerII,
            _ => NLayer.MpegLayer.LayerIII
        };
        /// <summary>
        /// This cast relies on both libraries giving the channel modes the same numeric values.
        /// </summary>
        public MpegChannelMode ChannelMode => (MpegChannelMode)(int)Frame.ChannelMode;
        /// <summary>
        /// The mode extension is bits 4–5 of header byte 3.
        /// </summary>
        public int ChannelModeExtension => (Frame.RawData[3] >> 4) & 3;
        public int SampleCount => Frame.SampleCount;
        /// <summary>
        /// The bitrate index is the high four bits of header byte 2.
        /// </summary>
        public int BitRateIndex => (Frame.RawData[2] >> 4) & 0xF;
        public bool IsCopyrighted => Frame.Copyright;
        public bool HasCrc => Frame.CrcPresent;
        public bool IsCorrupted => false;

        public void Reset()
        {
            // Frame data starts after the 4-byte header, or after 6 bytes when a 2-byte CRC
            // follows it.
            _offset = Frame.CrcPresent ? 6 : 4;
            _bits = 0;
        }

        /// <summary>
        /// ReadBits loads whole bytes into the bucket until it holds enough bits, then returns the
        /// next count bits, most significant first. For example, with an empty bucket and count 3,
        /// it loads 0xB5 (10110101), leaves 5 bits and returns (0xB5 &gt;&gt; 5) &amp; 7, which is
        /// 5.
        /// </summary>
        public int ReadBits(int count)
        {
            while (_bits < count)
            {
                _bucket = (_bucket << 8) | Frame.RawData[_offset++];
                _bits += 8;
            }
            _bits -= count;
            // The mask keeps only the low count bits of the shifted bucket.
            return (int)((_bucket >> _bits) & ((1UL << count) - 1));
        }
    }
}
