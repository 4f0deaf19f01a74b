/*
 * Plays an hour clip and then an optional minute clip through the mixer, one after the other, on a
 * task that is not awaited. Start measures both durations and then launches RunSequenceAsync. Each
 * part adds a volume-wrapped reader to the mixer, waits for the mixer's SourceEnded event for that
 * source or for cancellation, and then removes and disposes it. Stop cancels the token, which ends
 * the current wait. Completed fires after the sequence ends unless cancellation was requested.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

using EvreRia.Core.AudioEngine;

namespace EvreRia.Core.Automation
{
    public sealed class DecirHoraSequencer : IDisposable
    {
        private readonly IWindowMixer _mixer;

        private AudioFileReader? _reader1;
        private AudioFileReader? _reader2;
        private ISampleProvider? _provider1;
        private ISampleProvider? _provider2;
        private VolumeSampleProvider? _vol1;
        private VolumeSampleProvider? _vol2;

        private CancellationTokenSource? _cts;
        private float _volume = 1.0f;
        /// <summary>
        /// The setter also updates whichever part providers exist, so the clip playing now changes
        /// too; new parts start at this value.
        /// </summary>
        public float Volume { get => _volume; set { _volume = value; if (_vol1 != null) _vol1.Volume = value; if (_vol2 != null) _vol2.Volume = value; } }

        public bool IsRunning { get; private set; }
        public bool IsPlayingHora { get; private set; }
        public TimeSpan HoraTotalTime { get; private set; }
        public TimeSpan MinutoTotalTime { get; private set; }
        public TimeSpan TotalTime => HoraTotalTime + MinutoTotalTime;
        /// <summary>
        /// Falls back to zero when the current part has no reader.
        /// </summary>
        public TimeSpan CurrentPartPosition => IsPlayingHora ? (_reader1?.CurrentTime ?? TimeSpan.Zero) : (_reader2?.CurrentTime ?? TimeSpan.Zero);
        /// <summary>
        /// During the minute part, the hour length is added; for example, a 2 s hour clip with the
        /// minute clip at 0.5 s gives 2.5 s.
        /// </summary>
        public TimeSpan CombinedPosition => IsPlayingHora ? CurrentPartPosition : (HoraTotalTime + CurrentPartPosition);

        public event Action? Completed;

        public DecirHoraSequencer(IWindowMixer mixer)
        {
            _mixer = mixer;
        }

        public void Start(string pathHora, string? pathMinuto)
        {
            // Cancels any running sequence first, and that task runs its own cleanup.
            Stop();
            // Each file is opened once to read its length, so an unreadable file throws from Start
            // before IsRunning is set.
            HoraTotalTime = GetDuration(pathHora);
            MinutoTotalTime = pathMinuto != null ? GetDuration(pathMinuto!) : TimeSpan.Zero;
            IsRunning = true;
            IsPlayingHora = true;
            _cts = new CancellationTokenSource();
            // Not awaited, so playback errors are handled inside RunSequenceAsync and not by the
            // caller.
            _ = RunSequenceAsync(pathHora!, pathMinuto, _cts.Token);
        }

        public void Stop()
        {
            _cts?.Cancel();
            _cts = null;
        }

        private static TimeSpan GetDuration(string p)
        {
            using var r = new AudioFileReader(p);
            return r.TotalTime;
        }

        private async Task RunSequenceAsync(string pathHora, string? pathMin, CancellationToken ct)
        {
            try
            {
                await PlayPartAsync(pathHora, isHora: true, ct);
                // A null minute path ends the sequence after the hour clip.
                if (!ct.IsCancellationRequested && pathMin != null)
                    await PlayPartAsync(pathMin, isHora: false, ct);
            }
            // A Start that cancelled this run has already stored its own token source, and its
            // sequence is the one running now.
            catch (OperationCanceledException) { if (_cts == null) IsRunning = false; return; }
            catch (Exception) { /* ignore playback errors */ }

            // Reached after normal completion or after a swallowed playback error.
            IsRunning = false;
            if (!ct.IsCancellationRequested) Completed?.Invoke();
        }

        private async Task PlayPartAsync(string path, bool isHora, CancellationToken ct)
        {
            var r = new AudioFileReader(path);
            var vol = new VolumeSampleProvider(r) { Volume = _volume };

            IsPlayingHora = isHora;
            if (isHora) { _reader1 = r; _vol1 = vol; }
            else { _reader2 = r; _vol2 = vol; }

            var sp = _mixer.AddSource(vol);
            if (isHora) _provider1 = sp; else _provider2 = sp;

            // Continuations run asynchronously, so the mixer's event callback does not run the
            // cleanup below inline.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Matches on the provider returned by AddSource, so other sources ending are ignored.
            EventHandler<ISampleProvider> onEnded = (_, ended) => { if (ended == sp) tcs.TrySetResult(true); };
            _mixer.SourceEnded += onEnded;
            // Cancellation completes the task as canceled, and the await then throws
            // OperationCanceledException, which RunSequenceAsync catches.
            using var _ = ct.Register(() => tcs.TrySetCanceled(ct));

            try
            {
                await tcs.Task;
            }
            finally
            {
                // Runs on end, cancellation or error, unhooking the event, removing the source and
                // disposing the reader before the fields are cleared, unless a newer part has
                // already replaced them.
                _mixer.SourceEnded -= onEnded;
                _mixer.RemoveSource(sp);
                r.Dispose();
                if (isHora && _reader1 == r) { _provider1 = null; _reader1 = null; _vol1 = null; }
                else if (!isHora && _reader2 == r) { _provider2 = null; _reader2 = null; _vol2 = null; }
            }
        }

        public void Dispose() => Stop();
    }
}
