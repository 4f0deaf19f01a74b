/*
 * Administración de programas del Schedule sobre ScheduledProgramRepository: los programas, sus
 * segmentos (los archivos que suenan, en orden) y los eventos que los ponen al aire, únicos o
 * recurrentes. Cada cambio se escribe primero en el repositorio y después se relee la lista
 * afectada; Changed avisa para que el Schedule relea su día. También muestra la bitácora del
 * Schedule (lo que el Schedule salió al aire o canceló) de una fecha.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels;

public partial class ScheduleAdminViewModel : ObservableObject
{
    private readonly ScheduledProgramRepository _repo;

    public ObservableCollection<ScheduledProgram> Programs { get; } = [];
    public ObservableCollection<ScheduledProgramSegment> Segments { get; } = [];
    public ObservableCollection<ScheduledEvent> Events { get; } = [];
    public IReadOnlyList<RecurrenceType> RecurrenceTypes { get; } = Enum.GetValues<RecurrenceType>();

    /// <summary>Días de un evento semanal; se guardan como números de DayOfWeek (domingo = 0).</summary>
    public ObservableCollection<DayCheckItem> NewEventDays { get; } = new()
    {
        new() { Name = "Lunes",     Day = DayOfWeek.Monday    },
        new() { Name = "Martes",    Day = DayOfWeek.Tuesday   },
        new() { Name = "Miércoles", Day = DayOfWeek.Wednesday },
        new() { Name = "Jueves",    Day = DayOfWeek.Thursday  },
        new() { Name = "Viernes",   Day = DayOfWeek.Friday    },
        new() { Name = "Sábado",    Day = DayOfWeek.Saturday  },
        new() { Name = "Domingo",   Day = DayOfWeek.Sunday    },
    };

    [ObservableProperty] private ScheduledProgram? _selectedProgram;
    [ObservableProperty] private ScheduledProgramSegment? _selectedSegment;
    [ObservableProperty] private ScheduledEvent? _selectedEvent;
    [ObservableProperty] private string _newProgramName = string.Empty;
    [ObservableProperty] private DateTime _newEventDate = DateTime.Today;
    [ObservableProperty] private string _newEventTime = "08:00";
    [ObservableProperty] private RecurrenceType _newEventRecurrence = RecurrenceType.None;
    /// <summary>Último día de un evento recurrente; null = sin fin.</summary>
    [ObservableProperty] private DateTime? _newEventEndDate;
    [ObservableProperty] private string _statusText = "Listo";

    public ObservableCollection<ScheduledEventBitacora> Bitacora { get; } = [];
    /// <summary>Fecha (aaaa-mm-dd) de la bitácora; vacía: todas.</summary>
    [ObservableProperty] private string _bitacoraFecha = DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>Se escribió un programa, segmento o evento.</summary>
    public event Action? Changed;

    public ScheduleAdminViewModel(ScheduledProgramRepository repo)
    {
        _repo = repo;
        _ = LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        var keepId = SelectedProgram?.Id;
        Programs.Clear();
        foreach (var p in await _repo.GetAllProgramsAsync())
            Programs.Add(p);
        SelectedProgram = Programs.FirstOrDefault(p => p.Id == keepId);
    }

    partial void OnSelectedProgramChanged(ScheduledProgram? value) => _ = LoadProgramAsync(value);

    private async Task LoadProgramAsync(ScheduledProgram? program)
    {
        Segments.Clear();
        Events.Clear();
        if (program is null) return;
        foreach (var s in await _repo.GetSegmentsAsync(program.Id))
            Segments.Add(s);
        foreach (var e in await _repo.GetEventsByProgramAsync(program.Id))
            Events.Add(e);
    }

    private async Task ReloadAfterChangeAsync()
    {
        await LoadProgramAsync(SelectedProgram);
        Changed?.Invoke();
    }

    [RelayCommand]
    public async Task LoadBitacoraAsync()
    {
        Bitacora.Clear();
        var fecha = string.IsNullOrWhiteSpace(BitacoraFecha) ? null : BitacoraFecha.Trim();
        foreach (var b in await _repo.GetBitacoraAsync(dateFilter: fecha))
            Bitacora.Add(b);
    }

    [RelayCommand]
    public async Task NewProgramAsync()
    {
        var name = NewProgramName.Trim();
        if (string.IsNullOrEmpty(name)) return;
        var id = await _repo.CreateProgramAsync(name);
        NewProgramName = string.Empty;
        await LoadAsync();
        SelectedProgram = Programs.FirstOrDefault(p => p.Id == id);
    }

    [RelayCommand]
    public async Task DeleteProgramAsync()
    {
        if (SelectedProgram is null) return;
        await _repo.DeleteProgramAsync(SelectedProgram.Id);
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>Agrega un archivo al final del programa elegido, con su duración leída por NAudio.</summary>
    public async Task AddSegmentAsync(string filePath)
    {
        if (SelectedProgram is null) return;
        long durationMs = 0;
        // Un archivo que NAudio no abre se guarda igual, con duración 0.
        try { using var r = new AudioFileReader(filePath); durationMs = (long)r.TotalTime.TotalMilliseconds; }
        catch { }
        await _repo.AddSegmentAsync(SelectedProgram.Id, filePath,
            Path.GetFileNameWithoutExtension(filePath), durationMs, Segments.Count);
        await ReloadAfterChangeAsync();
    }

    [RelayCommand]
    public async Task DeleteSegmentAsync()
    {
        if (SelectedSegment is null) return;
        await _repo.DeleteSegmentAsync(SelectedSegment.Id);
        await ReloadAfterChangeAsync();
    }

    [RelayCommand]
    public async Task AddEventAsync()
    {
        if (SelectedProgram is null) return;
        if (!TimeSpan.TryParse(NewEventTime, out var time))
        {
            StatusText = "Hora inválida (hh:mm).";
            return;
        }
        var days = string.Join(",", NewEventDays.Where(d => d.IsChecked).Select(d => (int)d.Day));
        await _repo.CreateEventAsync(SelectedProgram.Id, NewEventDate.Date + time,
            NewEventRecurrence != RecurrenceType.None, NewEventRecurrence, days,
            NewEventEndDate?.ToString("yyyy-MM-dd") ?? string.Empty);
        StatusText = "Evento agregado.";
        await ReloadAfterChangeAsync();
    }

    [RelayCommand]
    public async Task DeleteEventAsync()
    {
        if (SelectedEvent is null) return;
        await _repo.DeleteEventAsync(SelectedEvent.Id);
        await ReloadAfterChangeAsync();
    }
}
