/*
 * Schedules one library audio file as a client's commercial over a date range. The dates are
 * stored as text, and the daily play count defaults to one.
 */
namespace EvreRia.Data.Models;

/// <summary>
/// Representa un comercial programado para reproducirse en un rango de fechas específico.
/// </summary>
public class CommercialSpot
{
    public long Id { get; set; }
    public long AudioFileId { get; set; }
    public string? Client { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public int TimesPerDay { get; set; } = 1;
    public int IsActive { get; set; } = 1;

    public AudioFile? AudioFile { get; set; }
}
