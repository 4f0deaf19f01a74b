/*
 * Plug-in de una cadena de efectos, tal como lo lee DspRepository.
 */
namespace EvreRia.Data.Models;

/// <summary>Plug-in VST de un canal.</summary>
public class VstPlugin
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string Channel { get; set; } = "Master";
    public int ChainOrder { get; set; }
    public int IsEnabled { get; set; } = 1;
    public byte[]? PresetData { get; set; }
}
