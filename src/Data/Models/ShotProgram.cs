/*
 * Grupos de shots y sus clips, tal como los guarda ShotRepository.
 */
namespace EvreRia.Data.Models;

/// <summary>Grupo de shots.</summary>
public class ShotProgram
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Color { get; set; } = "#FF6B35";
    public int SortOrder { get; set; }
}

/// <summary>Clip de un grupo, ordenado por Slot.</summary>
public class ShotItem
{
    public int Id { get; set; }
    public int ProgramId { get; set; }
    public int Slot { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
    public string Genre { get; set; } = string.Empty;
    public string Year { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public int DurationMs { get; set; }
}
