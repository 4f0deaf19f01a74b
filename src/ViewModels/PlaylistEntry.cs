/*
 * Una fila de la cola del reproductor: un archivo de audio con sus etiquetas, o un comando
 * ("Decir hora", "Pausa") que el reproductor ejecuta al llegar a él. IsPlaying e IsPlayed marcan la
 * fila al aire y las ya reproducidas.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvreRia.ViewModels;

/// <summary>Tipo de fila de la cola del reproductor.</summary>
public enum PlaylistEntryType
{
    Audio,
    DecirHora,
    Pause
}

public partial class PlaylistEntry : ObservableObject
{
    public PlaylistEntryType Type { get; init; } = PlaylistEntryType.Audio;
    public string FilePath { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Format { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string Album { get; init; } = string.Empty;
    public string Genre { get; init; } = string.Empty;
    public string Year { get; init; } = string.Empty;
    public TimeSpan Duration { get; init; }

    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _isPlayed;

    public bool IsCommand => Type != PlaylistEntryType.Audio;

    // Los comandos no muestran duración; 185 s se muestran como 03:05.
    public string DurationText => IsCommand || Duration <= TimeSpan.Zero ? string.Empty : Duration.ToString(@"mm\:ss");

    /// <summary>Crea una fila de comando nueva (cada arrastre agrega una fila distinta).</summary>
    public static PlaylistEntry CreateCommand(PlaylistEntryType type) => new()
    {
        Type  = type,
        Title = type == PlaylistEntryType.DecirHora ? "🕐 Decir hora" : "⏸ Pausa"
    };

    public static PlaylistEntry FromFile(string path, string title, TimeSpan duration, string artist, string format,
                                         string fileName, string album, string genre, string year) => new()
    {
        FilePath = path,
        Title    = title,
        Duration = duration,
        Artist   = artist,
        Format   = format,
        // Sin nombre de archivo se toma el del path.
        FileName = string.IsNullOrEmpty(fileName) ? Path.GetFileName(path) : fileName,
        Album    = album,
        Genre    = genre,
        Year     = year
    };
}
