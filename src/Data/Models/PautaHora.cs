/*
 * Holds one hour slot of a schedule date, linked by FechaId. The class must stay partial so the
 * toolkit generates notifying Activo and IsEnTurno properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvreRia.Data.Models;

/// <summary>
/// Representa una hora de un día de pauta (pauta_horas). Observable.
/// </summary>
public partial class PautaHora : ObservableObject
{
    public int Id { get; set; }
    public int FechaId { get; set; }
    public string Hora { get; set; } = string.Empty;

    [ObservableProperty]
    private bool _activo = true;

    [ObservableProperty]
    private bool _isEnTurno = false;
}
