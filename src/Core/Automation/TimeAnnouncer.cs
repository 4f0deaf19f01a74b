/*
 * Speaks the time as an hour clip followed by a minute clip, played one at a time through the
 * mixer's voice player. File names follow a 12-hour clock: 00:05 and 12:05 both select h12.wav
 * then m05.wav, and 15:30 selects h03.wav then m30.wav. Nothing plays if the folder or the hour
 * clip is missing, and a missing minute clip only skips the second part.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using EvreRia.Core.AudioEngine;

namespace EvreRia.Core.Automation
{
    /// <summary>
    /// Announces the current time using voice clips from the selected voice folder.
    /// </summary>
    public class TimeAnnouncer
    {
        private readonly MixerEngine _mixer;
        private string _voiceFolder = string.Empty;

        public string VoiceFolder
        {
            get => _voiceFolder;
            set => _voiceFolder = value;
        }

        public TimeAnnouncer(MixerEngine mixer)
        {
            _mixer = mixer;
        }

        /// <summary>
        /// Plays the hour and minute clips for the given time, waiting for completion.
        /// </summary>
        public async Task AnnounceTimeAsync(DateTime time)
        {
            if (string.IsNullOrEmpty(VoiceFolder) || !Directory.Exists(VoiceFolder))
                return;

            var (hourFile, minFile) = GetClipPaths(VoiceFolder, time);

            if (!File.Exists(hourFile))
                return;

            _mixer.LoadVoice(hourFile);
            _mixer.PlayVoice();
            // Waits for this clip to end before loading the next, so the minute clip does not
            // replace the hour clip while it plays.
            await WaitForVoicePlayerEndAsync(_mixer.VoicePlayer);

            if (File.Exists(minFile))
            {
                _mixer.LoadVoice(minFile);
                _mixer.PlayVoice();
                await WaitForVoicePlayerEndAsync(_mixer.VoicePlayer);
            }
        }

        /// <summary>
        /// The hour and minute clip paths for the given time in the voice folder.
        /// </summary>
        public static (string hourFile, string minFile) GetClipPaths(string voiceFolder, DateTime time)
        {
            int hour12 = time.Hour % 12;
            if (hour12 == 0) hour12 = 12;
            int minute = time.Minute;

            string hourFile = Path.Combine(voiceFolder, $"h{hour12:D2}.wav");
            string minFile = Path.Combine(voiceFolder, $"m{minute:D2}.wav");
            return (hourFile, minFile);
        }

        private static async Task WaitForVoicePlayerEndAsync(EvreRia.Core.AudioEngine.DeckPlayer player)
        {
            // Wait until the voice player stops, or at most one minute
            var tcs = new TaskCompletionSource<bool>();
            // Completes on the player's PlaybackEnded event, and TrySetResult ignores any later
            // firings.
            Action<EvreRia.Core.AudioEngine.DeckPlayer> onEnded = _ => tcs.TrySetResult(true);
            player.PlaybackEnded += onEnded;
            // Whichever task finishes first ends the wait; the one-minute timeout neither stops
            // playback nor throws. The handler is then removed, so they do not pile up on the
            // player.
            await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(1)));
            player.PlaybackEnded -= onEnded;
        }
    }
}
