/*
 * Holds one bus's output device and its left and right channel indices, which are zero-based
 * positions in AvailableChannels. Picking a device rebuilds the channel labels from the device's
 * output count and pulls out-of-range indices back into range. Outside mono, the channel setters
 * and IsMono keep left and right distinct by moving the other side to the lowest free channel.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EvreRia.Core.AudioEngine;

namespace EvreRia.ViewModels;

/// <summary>
/// ViewModel for one routed audio bus.
/// </summary>
public class AudioBusRow : ObservableObject
{
    private AudioDeviceInfo? _selectedDevice;

    public IReadOnlyList<string> AvailableChannels => _availableChannels;
    private IReadOnlyList<string> _availableChannels = ["Ch 1", "Ch 2"];
    public AudioDeviceInfo? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            SetProperty(ref _selectedDevice, value);
            RefreshChannels();
        }
    }
    private int _channelL = 0;
    public int ChannelL
    {
        get => _channelL;
        set
        {
            if (!SetProperty(ref _channelL, value)) return;
            if (!_isMono && _channelL == _channelR)
                ChannelR = PickDifferentChannel(_channelL);
        }
    }
    private int _channelR = 1;
    public int ChannelR
    {
        get => _channelR;
        set
        {
            if (!SetProperty(ref _channelR, value)) return;
            if (!_isMono && _channelR == _channelL)
                ChannelL = PickDifferentChannel(_channelR);
        }
    }

    private bool _isMono;
    public bool IsMono
    {
        get => _isMono;
        set
        {
            if (!SetProperty(ref _isMono, value)) return;
            if (!_isMono && _channelL == _channelR)
                ChannelR = PickDifferentChannel(_channelL);
        }
    }


    public string BusKey { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>
    /// Returns the lowest index other than exclude, e.g. 0 → 1 and 2 → 0; with a single channel it
    /// returns exclude itself.
    /// </summary>
    public int PickDifferentChannel(int exclude)
    {
        for (int c = 0; c < _availableChannels.Count; c++)
            if (c != exclude) return c;
        return exclude;
    }

    private void RefreshChannels()
    {
        // With n = 2 and L = 3, R = 5, L becomes 0 and R becomes Math.Min(1, 1) = 1; with n = 1
        // both end at 0, since no distinct channel exists.
        int n = WasapiHelper.GetOutputChannelCount(_selectedDevice?.DeviceId);
        _availableChannels = Enumerable.Range(1, n).Select(i => $"Ch {i}").ToList();
        OnPropertyChanged(nameof(AvailableChannels));
        if (_channelL >= n) ChannelL = 0;
        if (_channelR >= n) ChannelR = Math.Min(1, n - 1);
    }
}
