/*
 * Holds one audio clip in an hour slot, ordered by SortOrder. It carries tag text, a duration in
 * milliseconds and a status text that starts as Pendiente.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvreRia.Data.Models;

/// <summary>
/// Representa un comercial/audio dentro de una pauta (pauta_audios). Observable.
/// </summary>
public class PautaAudio : ObservableObject
{
    public int Id { get; set; }
    public int HoraId { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
    public string Genre { get; set; } = string.Empty;
    public string Year { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public int DurationMs { get; set; }
    public int SortOrder { get; set; }

    private string _estado = "Pendiente";
    public string Estado
    {
        get => _estado;
        set => SetProperty(ref _estado, value);
    }

    /// <summary>
    /// An empty path yields an empty name without calling Path.GetFileName.
    /// </summary>
    public string FileName => string.IsNullOrEmpty(FilePath) ? string.Empty : Path.GetFileName(FilePath);
    /// <summary>
    /// Zero or negative durations show --:--. The mm format drops hours, so 3,725,000 ms shows
    /// 02:05.
    /// </summary>
    public string DurationText => DurationMs > 0
        ? System.TimeSpan.FromMilliseconds(DurationMs).ToString(@"mm\:ss")
        : "--:--";
}
