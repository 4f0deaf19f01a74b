/*
 * Plays one audio file through two volume stages: the inner one holds the user volume and the
 * outer one is lowered for fades and exposed as Output for a mixer. Play only marks the clip
 * active and starts a 100 ms timer, because the reader advances only as the mixer reads Output.
 * Each tick reports position and duration, and the clip counts as finished near the end.
 * FadeOutAndStop lowers the outer stage to zero on the thread pool and then raises Finished.
 * Dispose cancels any fade and releases the reader.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Threading;
using System.Timers;

namespace EvreRia.ViewModels;

/// <summary>
/// Player dedicado para la matriz de shots — gestiona su propio AudioFileReader
/// independientemente del deck principal.
/// </summary>
internal sealed class ShotPlayer : IDisposable
{
    private AudioFileReader?         _reader;
    private VolumeSampleProvider?    _volumeSp;
    private VolumeSampleProvider?    _fadeVolSp;
    private bool                     _isActive;
    private readonly System.Timers.Timer _progressTimer;
    private CancellationTokenSource? _fadeCts;
    private bool                     _disposed;

    public event Action<double, double>? ProgressChanged;
    public event Action? Finished;

    /// <summary>Output provider con fade multiplicado — conectar al MixingSampleProvider.</summary>
    public ISampleProvider Output { get; }

    /// <summary>
    /// MixerSource — la fuente que se añade al mezclador. Se asigna externamente.
    /// </summary>
    public ISampleProvider? MixerSource { get; set; }

    public float Volume
    {
        // After Dispose the inner stage is null, so this returns 1.
        get => _volumeSp?.Volume ?? 1f;
        // After Dispose the setter silently does nothing.
        set { if (_volumeSp != null) _volumeSp.Volume = value; }
    }

    public ShotPlayer(string filePath, float initialVolume = 1f)
    {
        _reader = new AudioFileReader(filePath);
        _volumeSp = new VolumeSampleProvider(_reader) { Volume = initialVolume };
        // _fadeVolSp wraps _volumeSp — se conecta a Output → mixer
        _fadeVolSp = new VolumeSampleProvider(_volumeSp) { Volume = 1f };
        Output = _fadeVolSp;

        // Both events fire on timer or pool threads, so UI handlers must marshal back to the UI
        // thread.
        _progressTimer          = new System.Timers.Timer(100);
        _progressTimer.Elapsed += OnProgressTick;
    }

    public void Play()
    {
        _isActive = true;
        _progressTimer.Start();
    }

    private void OnProgressTick(object? sender, ElapsedEventArgs e)
    {
        if (_reader == null || _disposed || !_isActive) return;
        var pos = _reader.CurrentTime.TotalSeconds;
        var dur = _reader.TotalTime.TotalSeconds;
        ProgressChanged?.Invoke(pos, dur);
        // There is a 50 ms tolerance: a 3.00 s clip finishes once the position reaches 2.95 s.
        if (pos >= dur - 0.05)
        {
            _progressTimer.Stop();
            _isActive = false;
            Finished?.Invoke();
        }
    }

    /// <summary>Cancelar el shot con fade suave en thread-pool — no bloquea UI thread.</summary>
    public void FadeOutAndStop(float fadeSeconds = 0.4f)
    {
        // Only the newest fade can raise Finished, and it starts from whatever volume a cancelled
        // fade left behind.
        _fadeCts?.Cancel();
        _fadeCts = new CancellationTokenSource();
        var token = _fadeCts.Token;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            const int steps = 20;
            var start   = _fadeVolSp?.Volume ?? 1f;
            // With the default 0.4 s, each of the 20 steps waits 20 ms and removes 5% of the
            // starting volume.
            int delayMs = (int)(fadeSeconds * 1000f / steps);
            for (int i = 1; i <= steps && !token.IsCancellationRequested; i++)
            {
                if (_fadeVolSp != null)
                    _fadeVolSp.Volume = start * (1f - i / (float)steps);
                // This delay can't be cancelled, so a cancel is only noticed at the next loop
                // check.
                await System.Threading.Tasks.Task.Delay(delayMs, CancellationToken.None);
            }
            // The reader is not stopped here; the outer volume simply stays at zero.
            if (!token.IsCancellationRequested) { _progressTimer.Stop(); _isActive = false; Finished?.Invoke(); }
        });
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _fadeCts?.Cancel();
        _progressTimer.Dispose();
        _isActive = false;
        _reader?.Dispose();   _reader = null;
        _volumeSp = null;
        _fadeVolSp = null;
    }
}
