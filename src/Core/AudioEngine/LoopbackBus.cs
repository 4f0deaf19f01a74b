/*
 * Mirrors whatever one output device is playing onto a second cue device and keeps rough peak
 * levels of it. Start stops any earlier session, then builds the chain: loopback capture → 200 ms
 * buffer → volume → shared-mode output. The capture callback both fills the buffer and updates the
 * peaks. Stop tears the chain down and is also used for cleanup when Start fails. The volatile
 * fields are written on capture threads and read elsewhere.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EvreRia.Core.AudioEngine;

/// <summary>
/// Captures a source output device via WASAPI loopback and routes that audio to a
/// separate cue/monitor device.
/// </summary>
public sealed class LoopbackBus : IDisposable
{
    private WasapiLoopbackCapture? capture;
    private BufferedWaveProvider? buffer;
    private VolumeSampleProvider? volumeProvider;
    private WasapiOut? output;
    private volatile float peakL;
    private volatile float peakR;
    private volatile bool isActive;
    private bool disposed;

    public bool IsActive => isActive;
    public float PeakL => peakL;
    public float PeakR => peakR;

    public void Start(string sourceDeviceId, string cueDeviceId, float cueVolume = 1f)
    {
        Stop();
        // An empty device ID leaves the bus stopped, since Stop has already run.
        if (string.IsNullOrEmpty(sourceDeviceId) || string.IsNullOrEmpty(cueDeviceId)) return;

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var sourceDevice = enumerator.GetDevice(sourceDeviceId);
            using var cueDevice = enumerator.GetDevice(cueDeviceId);

            capture = new WasapiLoopbackCapture(sourceDevice);
            // With overflow discarding on, audio arriving while 200 ms is already queued is
            // dropped, so the delay on the cue device stays bounded.
            buffer = new BufferedWaveProvider(capture.WaveFormat)
            {
                BufferDuration = TimeSpan.FromMilliseconds(200),
                DiscardOnBufferOverflow = true
            };
            capture.DataAvailable += OnCaptureDataAvailable;

            var sampleProvider = buffer.ToSampleProvider();
            volumeProvider = new VolumeSampleProvider(sampleProvider) { Volume = cueVolume };

            output = new WasapiOut(cueDevice, AudioClientShareMode.Shared, useEventSync: true, latency: 50);
            output.Init(volumeProvider);

            capture.StartRecording();
            output.Play();
            isActive = true;
        }
        catch
        {
            // Any failure while looking up devices or initialising releases whatever was built,
            // leaving IsActive false.
            Stop();
        }
    }

    public void SetVolume(float v)
    {
        // Gain may go up to 2, doubling the level; the call has no effect while stopped.
        if (volumeProvider != null) volumeProvider.Volume = Math.Clamp(v, 0f, 2f);
    }

    public void Stop()
    {
        isActive = false;
        peakL = 0f;
        peakR = 0f;
        // Errors while stopping are ignored so that disposal and clearing still run.
        try { capture?.StopRecording(); } catch { }
        try { output?.Stop(); } catch { }
        capture?.Dispose(); capture = null;
        output?.Dispose(); output = null;
        buffer = null;
        volumeProvider = null;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Stop();
    }

    private void OnCaptureDataAvailable(object? sender, WaveInEventArgs e)
    {
        buffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
        ComputePeaks(e.Buffer, e.BytesRecorded);
    }

    private void ComputePeaks(byte[] buf, int count)
    {
        var fmt = capture?.WaveFormat;
        // Peaks are only measured for 32-bit float capture; in any other format they stay at zero
        // after Stop.
        if (fmt == null || fmt.Encoding != WaveFormatEncoding.IeeeFloat) return;

        int channels = fmt.Channels;
        int frameBytes = 4 * channels;
        float maxL = 0f, maxR = 0f;
        // Each frame is 4 bytes times channels; for stereo, 800 bytes give 100 frames, and any
        // trailing partial frame is skipped. Only the first two floats of a frame are read.
        for (int off = 0; off + frameBytes <= count; off += frameBytes)
        {
            float l = Math.Abs(BitConverter.ToSingle(buf, off));
            float r = channels > 1 ? Math.Abs(BitConverter.ToSingle(buf, off + 4)) : l;
            if (l > maxL) maxL = l;
            if (r > maxR) maxR = r;
        }
        // Each callback replaces the peaks rather than holding the highest value seen.
        peakL = maxL;
        peakR = maxR;
    }
}
