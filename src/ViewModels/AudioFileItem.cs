/*
 * Wraps an AudioFile for list binding, turning null tag fields into empty strings and deriving a
 * missing flag from the index state and an icon from the format. The class has no change
 * notification, so a new State value reaches the view only when a binding reads IsMissing again.
 */
using EvreRia.Data.Models;

namespace EvreRia.ViewModels;

/// <summary>
/// ViewModel wrapper for AudioFile with additional UI properties
/// </summary>
public class AudioFileItem
{
    /// <summary>
    /// The underlying audio file
    /// </summary>
    public AudioFile AudioFile { get; }

    /// <summary>
    /// Current index state of this file
    /// </summary>
    public FileIndexState State { get; set; }

    /// <summary>
    /// Constructor
    /// </summary>
    public AudioFileItem(AudioFile file, FileIndexState state)
    {
        AudioFile = file;
        State = state;
    }

    // Convenience properties for binding

    /// <summary>
    /// Track title
    /// </summary>
    public string Title => AudioFile.Title ?? string.Empty;

    /// <summary>
    /// When the stored file name is null, the name is taken from the end of FilePath.
    /// </summary>
    public string FileName => AudioFile.FileName ?? Path.GetFileName(AudioFile.FilePath);

    /// <summary>
    /// Artist name
    /// </summary>
    public string Artist => AudioFile.Artist ?? string.Empty;

    /// <summary>
    /// Album name
    /// </summary>
    public string Album => AudioFile.Album ?? string.Empty;

    /// <summary>
    /// Genre
    /// </summary>
    public string Genre => AudioFile.Genre ?? string.Empty;

    /// <summary>
    /// Year/date released
    /// </summary>
    public string Year => AudioFile.Year ?? string.Empty;

    /// <summary>
    /// Formatted duration string
    /// </summary>
    public string Duration => AudioFile.DurationFormatted;

    /// <summary>
    /// Duration in seconds
    /// </summary>
    public double DurationSeconds => AudioFile.Duration;

    /// <summary>
    /// File format (MP3, FLAC, etc.)
    /// </summary>
    public string Format => AudioFile.Format ?? string.Empty;

    /// <summary>
    /// Whether the file is missing from disk
    /// </summary>
    public bool IsMissing => State == FileIndexState.Missing;

    /// <summary>
    /// Icon character for the file format
    /// </summary>
    public string FormatIcon
    {
        get
        {
            // The Format tag wins; when it is empty the extension comes from FileName without its
            // dot, so song.m4a gives M4A and the headphone icon.
            string ext = !string.IsNullOrEmpty(Format) ? Format : Path.GetExtension(FileName).TrimStart('.');
            // Matching is on the upper-cased value, so case in the tag or extension does not
            // matter; anything unlisted gets the default score icon.
            return ext.ToUpperInvariant() switch
            {
                "MP3" => "🎵",
                "WAV" => "〰\uFE0F",
                "FLAC" => "💿",
                "OGG" => "🎶",
                "AAC" or "M4A" => "🎧",
                _ => "🎼"
            };
        }
    }
}
