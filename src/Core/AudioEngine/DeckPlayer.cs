/*
 * Wraps one audio file as a sample source with a clamped volume and an optional DSP chain, and
 * runs a polling task that signals when playback should end. Load replaces any current file, seeks
 * to the start offset and builds the reader → SampleChannel → DspChain path. Audio itself is
 * pulled by whoever reads Output; Play, Pause, Resume and Stop only set flags and start or cancel
 * the polling task. That task reads IsPlaying and the reader from a thread-pool thread while the
 * caller's thread changes them.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using EvreRia.Core.DSP;

namespace EvreRia.Core.AudioEngine;

public class DeckPlayer : IDisposable
{
    private AudioFileReader? audioFile;
    private SampleChannel? sampleChannel;
    private DspChain? dspChain;
    private readonly string deckId;
    private string? filePath;
    private bool isPlaying;
    private bool isPaused;
    private float volume = 1f;
    private double silenceEndMs;
    private double silenceStartMs;
    private CancellationTokenSource? playbackCts;

    public string DeckId
    {
        get { return deckId; }
    }

    public string? FilePath
    {
        get { return filePath; }
        private set { filePath = value; }
    }

    public bool IsPlaying
    {
        get { return isPlaying; }
        private set { isPlaying = value; }
    }

    public bool IsPaused
    {
        get { return isPaused; }
        private set { isPaused = value; }
    }

    public bool IsLoaded
    {
        get { return audioFile != null; }
    }

    public float Volume
    {
        get { return volume; }
        set
        {
            // The clamped value is kept even while nothing is loaded, so Load passes it to the
            // next SampleChannel.
            volume = Math.Clamp(value, 0f, 1f);
            if (sampleChannel != null)
            {
                sampleChannel.Volume = volume;
            }
        }
    }

    public TimeSpan Duration
    {
        get { return audioFile?.TotalTime ?? TimeSpan.Zero; }
    }

    public TimeSpan Position
    {
        get { return audioFile?.CurrentTime ?? TimeSpan.Zero; }
        set
        {
            if (audioFile != null)
            {
                audioFile.CurrentTime = value;
            }
        }
    }

    public double PositionMs
    {
        get { return Position.TotalMilliseconds; }
        set { Position = TimeSpan.FromMilliseconds(value); }
    }

    public double SilenceEndMs
    {
        get { return silenceEndMs; }
        private set { silenceEndMs = value; }
    }

    public double SilenceStartMs
    {
        get { return silenceStartMs; }
        private set { silenceStartMs = value; }
    }

    /// <summary>
    /// Raised from the polling task on a thread-pool thread, not on the thread that called Play.
    /// </summary>
    public event Action<DeckPlayer>? PlaybackEnded;

    public event Action<DeckPlayer>? PositionChanged;

    public ISampleProvider? Output
    {
        // When a DSP chain was passed to Load, its output already has the SampleChannel as input;
        // otherwise the SampleChannel itself is the output.
        get { return dspChain?.Output ?? sampleChannel; }
    }

    public WaveFormat? WaveFormat
    {
        get { return audioFile?.WaveFormat; }
    }

    public DeckPlayer(string deckId)
    {
        this.deckId = deckId;
    }

    /// <summary>
    /// Unload runs first and disposes the previous reader. A positive silenceEndMs seeks before
    /// playback, so silenceEndMs 1500 starts at 1.5 s.
    /// </summary>
    public void Load(string filePath, double silenceEndMs = 0.0, double silenceStartMs = 0.0, DspChain? dspChain = null)
    {
        Unload();
        FilePath = filePath;
        SilenceEndMs = silenceEndMs;
        SilenceStartMs = silenceStartMs;
        audioFile = new AudioFileReader(filePath);
        if (silenceEndMs > 0.0)
        {
            audioFile.CurrentTime = TimeSpan.FromMilliseconds(silenceEndMs);
        }
        // The false argument leaves mono files mono instead of forcing stereo.
        sampleChannel = new SampleChannel(audioFile, false)
        {
            Volume = volume
        };
        this.dspChain = dspChain;
        this.dspChain?.SetInput(sampleChannel);
    }

    public void Play()
    {
        if (!IsLoaded)
        {
            return;
        }
        IsPlaying = true;
        IsPaused = false;
        StartPlaybackLoop();
    }

    public void Pause()
    {
        // Only the flags change and the polling task is cancelled; the reader keeps its position,
        // so Resume continues from there.
        IsPaused = true;
        IsPlaying = false;
        playbackCts?.Cancel();
    }

    public void Resume()
    {
        if (!IsLoaded || !IsPaused)
        {
            return;
        }
        IsPaused = false;
        IsPlaying = true;
        StartPlaybackLoop();
    }

    public void Stop()
    {
        playbackCts?.Cancel();
        IsPlaying = false;
        IsPaused = false;
        if (audioFile != null)
        {
            // Resets to byte 0, the very start of the file, whereas Rewind goes back to the
            // SilenceEndMs offset.
            audioFile.Position = 0L;
        }
    }

    public void Rewind()
    {
        if (audioFile != null)
        {
            audioFile.CurrentTime = TimeSpan.FromMilliseconds(SilenceEndMs);
        }
    }

    public void Unload()
    {
        playbackCts?.Cancel();
        IsPlaying = false;
        IsPaused = false;
        dspChain = null;
        sampleChannel = null;
        audioFile?.Dispose();
        audioFile = null;
        FilePath = null;
    }

    private void StartPlaybackLoop()
    {
        // Cancelling the previous token first keeps a single polling task per player.
        playbackCts?.Cancel();
        playbackCts = new CancellationTokenSource();
        CancellationToken cancellationToken = playbackCts.Token;
        _ = Task.Run(async delegate
        {
            while (!cancellationToken.IsCancellationRequested && IsPlaying && audioFile != null)
            {
                PositionChanged?.Invoke(this);
                // The end point is SilenceStartMs when positive, otherwise the full duration; with
                // SilenceStartMs 180000 the deck ends once the position reaches 179800 ms.
                double silenceStartMs = SilenceStartMs > 0.0 ? SilenceStartMs : Duration.TotalMilliseconds;
                if (PositionMs >= silenceStartMs - 200.0)
                {
                    IsPlaying = false;
                    PlaybackEnded?.Invoke(this);
                    break;
                }
                // Checks run about every 100 ms; cancellation cuts the wait short and ends the
                // task.
                await Task.Delay(100, cancellationToken).ContinueWith((Task _) => { }, cancellationToken);
            }
        }, cancellationToken);
    }

    public void Dispose()
    {
        Unload();
        GC.SuppressFinalize(this);
    }
}
