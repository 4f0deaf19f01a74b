/*
 * Owns a single voice deck and a 44.1 kHz stereo float mixer. LoadVoice removes the previous voice
 * output, loads the new file, converts it to the mixer format and adds it as an input. The
 * settings service, when given, drives two things: a device change stops the voice, and a preset
 * change for the "OutputBus" bus is applied to the output DSP chain. A ducking flag is set by
 * PlayVoice and cleared when the voice deck reports its end.
 */
using App2;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using EvreRia.Core;
using EvreRia.Core.DSP;

namespace EvreRia.Core.AudioEngine;

public class MixerEngine : IDisposable
{
    private readonly DeckPlayer voicePlayer = new DeckPlayer("Voice");
    private readonly DspChain outputDsp = new DspChain("OutputBus");
    private readonly MixingSampleProvider mixer;
    private readonly WaveFormat mixerFormat;
    private bool isVoiceDucked;
    // What AddToMixer gave the mixer, the converted provider when the voice needed conversion.
    private ISampleProvider? voiceInput;

    private float duckLevel = 0.15f;
    private float duckFadeSeconds = 0.3f;

    private readonly AppSettingsService? settingsService;

    // Stops voice playback when the audio devices change.
    private void OnAllAudioDevicesChanged() => voicePlayer.Stop();

    public DeckPlayer VoicePlayer => voicePlayer;
    public DspChain OutputDsp => outputDsp;

    public float DuckLevel
    {
        get { return duckLevel; }
        set { duckLevel = value; }
    }

    public float DuckFadeSeconds
    {
        get { return duckFadeSeconds; }
        set { duckFadeSeconds = value; }
    }

    public MixerEngine(AppSettingsService? settingsService = null)
    {
        this.settingsService = settingsService;
        mixerFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
        // ReadFully makes the mixer return full buffers of silence even with no inputs, so a
        // device reading it keeps running.
        mixer = new MixingSampleProvider(mixerFormat)
        {
            ReadFully = true
        };
        VoicePlayer.PlaybackEnded += OnVoicePlaybackEnded;

        if (this.settingsService != null)
        {
            this.settingsService.AllAudioDevicesChanged += OnAllAudioDevicesChanged;
            this.settingsService.DspPresetChanged += OnPresetChanged;

            // A saved preset for the output bus, other than "None", is applied right away at
            // construction.
            if (this.settingsService.Settings.BusPresets.TryGetValue("OutputBus", out var preset) && preset != "None")
                OnPresetChanged("OutputBus", preset);
        }
    }

    private void OnPresetChanged(string bus, string preset)
    {
        // Only the "OutputBus" bus is handled; preset names must match exactly, and an unknown
        // name leaves the chain unchanged.
        if (bus != "OutputBus") return;
        if (settingsService == null) return;
        var matched = settingsService.Settings.DspPresets.FirstOrDefault(p => p.Name == preset);
        if (matched != null)
            OutputDsp.ApplyPreset(matched);
    }

    public void LoadVoice(string filePath)
    {
        FadeOutAndRemove(VoicePlayer);
        // No offsets or DSP chain are passed, so the voice plays from the file start to its full
        // length, less the deck's 200 ms margin.
        VoicePlayer.Load(filePath);
        AddToMixer(VoicePlayer);
    }

    public void PlayVoice()
    {
        DuckMusic();
        VoicePlayer.Play();
    }

    private void DuckMusic()
    {
        // The guard means repeated PlayVoice calls while ducked do nothing more here.
        if (isVoiceDucked)
        {
            return;
        }
        isVoiceDucked = true;
    }

    /// <summary>
    /// Runs on the deck's polling thread, not on the caller's thread.
    /// </summary>
    private void OnVoicePlaybackEnded(DeckPlayer player)
    {
        if (!isVoiceDucked)
        {
            return;
        }
        isVoiceDucked = false;
    }

    private void AddToMixer(DeckPlayer player)
    {
        if (player.Output == null)
        {
            return;
        }
        // The mixer needs every input in its own format, so the output is resampled and
        // channel-adapted to 44.1 kHz stereo first.
        voiceInput = WaveFormatConverter.ConvertTo(player.Output, mixerFormat) ?? player.Output;
        mixer.AddMixerInput(voiceInput);
    }

    private void FadeOutAndRemove(DeckPlayer player)
    {
        if (player.Output == null)
        {
            return;
        }
        // The mixer is asked to remove the input added for the player's current Output; Unload
        // then disposes the file reader.
        mixer.RemoveMixerInput(voiceInput ?? player.Output);
        player.Unload();
    }

    public void Dispose()
    {
        if (settingsService != null)
        {
            settingsService.AllAudioDevicesChanged -= OnAllAudioDevicesChanged;
            settingsService.DspPresetChanged -= OnPresetChanged;
        }
        // Disposing the deck cancels its polling task and closes the file.
        VoicePlayer.Dispose();
        GC.SuppressFinalize(this);
    }
}
