/*
 * Lista de reproducción y sus pistas, tal como las guarda PlaylistRepository.
 */
namespace EvreRia.Data.Models;

/// <summary>Lista de reproducción.</summary>
public class Playlist
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Type { get; set; }
    public string? DateCreated { get; set; }
}

/// <summary>Pista de una lista, ordenada por Position.</summary>
public class PlaylistItem
{
    public long Id { get; set; }
    public long PlaylistId { get; set; }
    public long AudioFileId { get; set; }
    public int Position { get; set; }
    public AudioFile? AudioFile { get; set; }
}
