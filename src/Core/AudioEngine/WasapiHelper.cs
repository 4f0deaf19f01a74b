/*
 * Looks up WASAPI endpoints by the device ids that the settings store. The format queries fall
 * back to 44.1 kHz stereo when the device can't be found or opened (no id, no audio system), which
 * is the format the mixers use by default; CreateOutput throws in that case, and its callers leave
 * the bus silent.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EvreRia.Core.AudioEngine;

public static class WasapiHelper
{
    public static int GetOutputSampleRate(string? deviceId) => GetMixFormat(deviceId)?.SampleRate ?? 44100;

    public static int GetOutputChannelCount(string? deviceId) => GetMixFormat(deviceId)?.Channels ?? 2;

    private static WaveFormat? GetMixFormat(string? deviceId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(deviceId);
            return device.AudioClient.MixFormat;
        }
        catch { return null; }
    }

    /// <summary>Salida compartida con sincronización por eventos en el dispositivo indicado.</summary>
    public static WasapiOut CreateOutput(string deviceId, int latencyMs)
    {
        using var enumerator = new MMDeviceEnumerator();
        return new WasapiOut(enumerator.GetDevice(deviceId), AudioClientShareMode.Shared, true, latencyMs);
    }

    /// <summary>Id y nombre de cada dispositivo de captura activo.</summary>
    public static List<(string Id, string Name)> GetCaptureDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(d => (d.ID, d.FriendlyName)).ToList();
    }
}
