/*
 * Describes one audio device for selection lists (its identifier, index, display name and
 * direction), shown by its friendly name.
 */
using System.Windows;
using NAudio.Wave;
using EvreRia.Core.AudioEngine;

namespace EvreRia.ViewModels;

public class AudioDeviceInfo
{
    public string DeviceId { get; init; } = string.Empty;
    public int DeviceIndex { get; init; } = -1;
    public string FriendlyName { get; init; } = string.Empty;
    public bool IsInput { get; init; }
    public override string ToString() => FriendlyName;
}
