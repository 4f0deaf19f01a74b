/*
 * Stores a named audio-processing preset as JSON text for one channel, which defaults to Master.
 * An integer active flag starts at 1.
 */
namespace EvreRia.Data.Models;

/// <summary>
/// Representa un preset DSP guardado en la base de datos.
/// </summary>
public class DspPreset
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Channel { get; set; } = "Master";
    public string PresetJson { get; set; } = string.Empty;
    public int IsActive { get; set; } = 1;
    public string? DateCreated { get; set; }
}
