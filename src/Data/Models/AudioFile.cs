/*
 * Holds one library audio entry with its technical properties, trim points in milliseconds,
 * optional tags and play tracking. Display values are computed on each read and are not stored.
 */
using System;
using System.IO;

namespace EvreRia.Data.Models;

/// <summary>
/// Representa un archivo de audio en la biblioteca.
/// </summary>
public class AudioFile
{
    public long Id { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public double Duration { get; set; }
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public int BitRate { get; set; }
    public long SizeBytes { get; set; }
    public int TrimStartMs { get; set; }
    public int TrimEndMs { get; set; }

    // Metadatos
    public string? Title { get; set; }
    public string? Artist { get; set; }
    public string? Album { get; set; }
    public string? Genre { get; set; }
    public string? Year { get; set; }

    // Seguimiento
    public string? DateAdded { get; set; }
    public string? LastPlayed { get; set; }
    public int PlayCount { get; set; }
    public int IsScanned { get; set; }

    // Propiedades calculadas (no almacenadas en DB)
    public TimeSpan DurationSpan => TimeSpan.FromSeconds(Duration);
    /// <summary>
    /// Minutes come from TotalMinutes, so durations past an hour keep counting up. For example, a
    /// Duration of 3725 shows 62:05, not 02:05.
    /// </summary>
    public string DurationFormatted => $"{(int)DurationSpan.TotalMinutes:D2}:{DurationSpan.Seconds:D2}";
    /// <summary>
    /// Checks the disk on every read, so each binding refresh does file I/O.
    /// </summary>
    public bool Exists => File.Exists(FilePath);
    /// <summary>
    /// Falls back from Title to FileName to the path's name without extension, and whitespace-only
    /// counts as missing. For example, blank Title and FileName with C:\a\b.mp3 gives b.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Title) ? (string.IsNullOrWhiteSpace(FileName) ? Path.GetFileNameWithoutExtension(FilePath) : FileName) : Title;
}
