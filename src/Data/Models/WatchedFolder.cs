/*
 * Carpeta vigilada por el indexador, tal como la guarda FolderRepository.
 */
namespace EvreRia.Data.Models;

/// <summary>Carpeta vigilada.</summary>
public class WatchedFolder
{
    public long Id { get; set; }
    public string FolderPath { get; set; } = string.Empty;
    public string? LastScanned { get; set; }
    public int AutoUpdate { get; set; } = 1;
    public int FileCount { get; set; }
}
