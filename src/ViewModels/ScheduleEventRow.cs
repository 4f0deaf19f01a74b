/*
 * Fila de la lista de eventos del día del Schedule: el evento programado, la descripción de su
 * programa y el estado que ScheduleViewModel le asigna (pendiente, al aire, transmitido).
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvreRia.Data.Models;

namespace EvreRia.ViewModels;

public partial class ScheduleEventRow : ObservableObject
{
    public ScheduledEvent Event { get; init; } = null!;
    public string? ProgramDescription { get; init; }

    /// <summary>Nombre del programa del evento.</summary>
    public string ProgramName => Event.ProgramName;

    [ObservableProperty] private string _statusLabel = string.Empty;
    [ObservableProperty] private bool _isOnAir;
    [ObservableProperty] private bool _isDone;
}
