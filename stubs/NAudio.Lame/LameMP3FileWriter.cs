/*
 * Sustituto local del paquete NAudio.Lame, que ningún registro sirve: solo lo que usan
 * StreamEncoder, AudioInputBus y AudioInputService (el espacio de nombres y LameMP3FileWriter con
 * el constructor (Stream, WaveFormat, bitRate), Write y Dispose). La codificación la hace la
 * libmp3lame del sistema (paquete libmp3lame0 de Debian) a través de su API en C, así que sale
 * MP3 real. Recibe PCM de 16 bits intercalado y escribe los cuadros MP3 en el stream de salida.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    public class LameMP3FileWriter : IDisposable
    {
        private const string Lib = "libmp3lame.so.0";

        [DllImport(Lib)] private static extern IntPtr lame_init();
        [DllImport(Lib)] private static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Lib)] private static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Lib)] private static extern int lame_set_brate(IntPtr gfp, int kbps);
        [DllImport(Lib)] private static extern int lame_set_bWriteVbrTag(IntPtr gfp, int write);
        [DllImport(Lib)] private static extern int lame_init_params(IntPtr gfp);
        [DllImport(Lib)] private static extern int lame_encode_buffer(IntPtr gfp, short[] left, short[] right, int samples, byte[] mp3, int mp3Size);
        [DllImport(Lib)] private static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int samples, byte[] mp3, int mp3Size);
        [DllImport(Lib)] private static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int mp3Size);
        [DllImport(Lib)] private static extern int lame_close(IntPtr gfp);

        private readonly Stream _output;
        private readonly int _channels;
        private IntPtr _lame;

        public LameMP3FileWriter(Stream outStream, WaveFormat format, int bitRate)
        {
            _output = outStream;
            _channels = format.Channels;
            _lame = lame_init();
            lame_set_in_samplerate(_lame, format.SampleRate);
            lame_set_num_channels(_lame, format.Channels);
            lame_set_brate(_lame, bitRate);
            // Sin cuadro Xing/Info reservado al inicio: la salida va a un stream en vivo.
            lame_set_bWriteVbrTag(_lame, 0);
            if (lame_init_params(_lame) < 0)
                throw new ArgumentException("LAME no acepta el formato " + format);
        }

        /// <summary>Codifica bytes de PCM de 16 bits intercalado y escribe el MP3 que resulte.</summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            var pcm = new short[count / 2];
            Buffer.BlockCopy(buffer, offset, pcm, 0, pcm.Length * 2);
            int frames = pcm.Length / _channels;
            // Tamaño de salida en el peor caso según lame.h: 1,25 × muestras + 7200.
            var mp3 = new byte[frames * 5 / 4 + 7200];
            int n = _channels == 1
                ? lame_encode_buffer(_lame, pcm, pcm, frames, mp3, mp3.Length)
                : lame_encode_buffer_interleaved(_lame, pcm, frames, mp3, mp3.Length);
            if (n > 0) _output.Write(mp3, 0, n);
        }

        /// <summary>Vacía lo que LAME retiene y libera el codificador.</summary>
        public void Dispose()
        {
            if (_lame == IntPtr.Zero) return;
            var mp3 = new byte[7200];
            int n = lame_encode_flush(_lame, mp3, mp3.Length);
            if (n > 0) _output.Write(mp3, 0, n);
            lame_close(_lame);
            _lame = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }
    }
}
