/*
 * Programas agendados, sus segmentos y marcadores, las emisiones (eventos) y la bitácora de cada
 * emisión, tal como los guarda ScheduledProgramRepository.
 */
namespace EvreRia.Data.Models;

/// <summary>Tipo de repetición de un evento.</summary>
public enum RecurrenceType { None, Daily, Weekly, Monthly }

/// <summary>Programa agendado.</summary>
public class ScheduledProgram
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = string.Empty;
    /// <summary>Segmentos con sus marcadores; los carga ScheduleViewModel al iniciar la emisión.</summary>
    public List<ScheduledProgramSegment> Segments { get; set; } = [];
}

/// <summary>Segmento de audio de un programa.</summary>
public class ScheduledProgramSegment
{
    public int Id { get; set; }
    public int ProgramId { get; set; }
    public int SortOrder { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public List<ScheduledProgramMarker> Markers { get; set; } = [];
}

/// <summary>Marcador de posición dentro de un segmento.</summary>
public class ScheduledProgramMarker
{
    public int Id { get; set; }
    public int SegmentId { get; set; }
    public long PositionMs { get; set; }
    public string Label { get; set; } = string.Empty;
}

/// <summary>Emisión de un programa, única o recurrente.</summary>
public class ScheduledEvent
{
    public int Id { get; set; }
    public int ProgramId { get; set; }
    public DateTime StartDateTime { get; set; }
    public bool IsRecurring { get; set; }
    public RecurrenceType RecurrenceType { get; set; }
    /// <summary>Días de la semana separados por coma (domingo = 0).</summary>
    public string RecurrenceDays { get; set; } = string.Empty;
    public string EndDate { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public string ProgramName { get; set; } = string.Empty;
    public TimeSpan ProgramDuration { get; set; }
    public DateTime EndDateTime => StartDateTime + ProgramDuration;
}

/// <summary>Fila de bitácora de una emisión.</summary>
public class ScheduledEventBitacora
{
    public int Id { get; set; }
    public int EventId { get; set; }
    public int ProgramId { get; set; }
    public string ProgramName { get; set; } = string.Empty;
    public string FechaHoraProgramada { get; set; } = string.Empty;
    public string? FechaHoraTransmitida { get; set; }
    public string Estado { get; set; } = string.Empty;
}
