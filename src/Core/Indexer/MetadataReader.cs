/*
 * Decides by extension what counts as audio, lists such files in a folder and builds an AudioFile
 * record from one file. Tag and stream properties come from TagLibSharp. If that throws, NAudio
 * supplies only duration, sample rate and channels, and any field that cannot be read keeps its
 * default.
 */
using System.IO;
using EvreRia.Data.Models;

namespace EvreRia.Core.Indexer
{
    public static class MetadataReader
    {
        /// <summary>
        /// Compared case-insensitively against the extension including its dot.
        /// </summary>
        private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".flac", ".ogg", ".aac", ".m4a",
            ".wma", ".aiff", ".aif", ".opus", ".mp4", ".m4b"
        };

        /// <summary>
        /// A path with no extension gives an empty string, which is not in the set.
        /// </summary>
        public static bool IsAudioFile(string path) =>
            AudioExtensions.Contains(Path.GetExtension(path));

        public static AudioFile ReadMetadata(string filePath)
        {
            // Format is the extension without the dot, in upper case, so "Song.m4a" gives "M4A".
            // DateAdded is local time stored as text.
            var audio = new AudioFile
            {
                FilePath = filePath,
                FileName = Path.GetFileName(filePath),
                Format = Path.GetExtension(filePath).TrimStart('.').ToUpperInvariant(),
                DateAdded = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            try
            {
                // If the length cannot be read, SizeBytes keeps its default.
                audio.SizeBytes = new FileInfo(filePath).Length;
            }
            catch { }

            try
            {
                using var tagFile = TagLib.File.Create(filePath);

                audio.Duration    = tagFile.Properties.Duration.TotalSeconds;
                audio.SampleRate  = tagFile.Properties.AudioSampleRate;
                audio.Channels    = tagFile.Properties.AudioChannels;
                audio.BitRate     = tagFile.Properties.AudioBitrate;

                audio.Title  = tagFile.Tag.Title?.Trim();
                // Album artist takes priority over performer, unless it is empty or blank.
                audio.Artist = string.IsNullOrWhiteSpace(tagFile.Tag.FirstAlbumArtist)
                            ? tagFile.Tag.FirstPerformer?.Trim()
                            : tagFile.Tag.FirstAlbumArtist.Trim();
                audio.Album  = tagFile.Tag.Album?.Trim();
                audio.Genre  = tagFile.Tag.FirstGenre?.Trim();
                // A year of 0 is stored as null.
                audio.Year   = tagFile.Tag.Year > 0 ? tagFile.Tag.Year.ToString() : null;
            }
            catch (Exception)
            {
                // Fallback con NAudio si TagLibSharp falla
                try
                {
                    // No tags are read here, so title, artist, album, genre and year stay unset,
                    // and so does bit rate.
                    using var reader = new NAudio.Wave.AudioFileReader(filePath);
                    audio.Duration   = reader.TotalTime.TotalSeconds;
                    audio.SampleRate = reader.WaveFormat.SampleRate;
                    audio.Channels   = reader.WaveFormat.Channels;
                }
                catch { }
            }

            return audio;
        }

        public static IEnumerable<string> GetAudioFiles(string folderPath, bool recursive = false)
        {
            // A missing folder yields an empty sequence. The indexer then treats every stored
            // entry for that folder as gone and deletes it.
            if (!Directory.Exists(folderPath))
                yield break;

            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // The folder is enumerated lazily, and files are filtered by extension as each one is
            // yielded.
            var files = Directory.EnumerateFiles(folderPath, "*.*", option);

            foreach (var file in files)
            {
                if (IsAudioFile(file))
                    yield return file;
            }
        }
    }
}
