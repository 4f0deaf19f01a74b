/*
 * Defines an audit entry and the filter used to query and page through entries. Each entry stores
 * its category and event as enums. Computed properties map those to Spanish labels and an icon for
 * display. When a value has no case, the labels fall back to the enum name and the icon falls back
 * to a bullet.
 */
using System;

namespace EvreRia.Data.Models;

/// <summary>
/// Registro de auditoría — registra actividad de operadores, reproducción y sistema.
/// Categorías: Operator, Playback, Streaming, Schedule, System.
/// </summary>
public class AuditLog
{
    public long Id { get; set; }

    /// <summary>Fecha y hora del evento.</summary>
    public DateTime Timestamp { get; set; }

    /// <summary>Categoría del evento.</summary>
    public AuditCategory Category { get; set; }

    /// <summary>Tipo de evento específico.</summary>
    public AuditEvent Event { get; set; }

    /// <summary>ID del operador que generó el evento.</summary>
    public int OperatorId { get; set; }

    /// <summary>Nombre del operador.</summary>
    public string OperatorName { get; set; } = string.Empty;

    /// <summary>Detalle legible del evento.</summary>
    public string Details { get; set; } = string.Empty;

    /// <summary>Datos extra del evento.</summary>
    public string? Extra { get; set; } = string.Empty;

    /// <summary>
    /// Any category without a case shows its enum name through ToString instead of failing.
    /// </summary>
    public string CategoryLabel => Category switch
    {
        AuditCategory.Operator => "Operador",
        AuditCategory.Playback => "Reproducción",
        AuditCategory.Streaming => "Streaming",
        AuditCategory.Schedule => "Schedule",
        AuditCategory.System => "Sistema",
        _ => Category.ToString()
    };

    /// <summary>
    /// Follows the same pattern as CategoryLabel. An event missing from this switch shows its raw
    /// enum name, so it needs its own case to get a Spanish label.
    /// </summary>
    public string EventLabel => Event switch
    {
        AuditEvent.AppStarted => "App iniciada",
        AuditEvent.AppClosed => "App cerrada",
        AuditEvent.OperatorLogin => "Login",
        AuditEvent.OperatorLogout => "Logout",
        AuditEvent.OperatorLoginFailed => "Login fallido",
        AuditEvent.OperatorCreated => "Operador creado",
        AuditEvent.OperatorModified => "Operador modificado",
        AuditEvent.OperatorDeleted => "Operador eliminado",
        AuditEvent.OperatorPasswordChanged => "Contraseña cambiada",
        AuditEvent.SongPlayed => "Canción reproducida",
        AuditEvent.SongStopped => "Reproducción detenida",
        AuditEvent.ShotFired => "Shot disparado",
        AuditEvent.PautaPlayed => "Pauta transmitida",
        AuditEvent.PautaSkipped => "Pauta omitida",
        AuditEvent.StreamConnected => "Stream conectado",
        AuditEvent.StreamDisconnected => "Stream desconectado",
        AuditEvent.StreamError => "Error de stream",
        AuditEvent.StreamMetaSent => "Metadatos enviados",
        AuditEvent.ScheduleTriggered => "Schedule ejecutado",
        AuditEvent.ScheduleSkipped => "Schedule omitido",
        AuditEvent.ScheduleMissed => "Schedule perdido",
        AuditEvent.AudioEngineRestarted => "Motor reiniciado",
        AuditEvent.AudioDeviceError => "Error de dispositivo",
        AuditEvent.SettingsChanged => "Preferencias cambiadas",
        AuditEvent.VolumeChanged => "Volumen cambiado",
        _ => Event.ToString()
    };

    /// <summary>
    /// An unmatched category gets a plain bullet instead of its enum name.
    /// </summary>
    public string CategoryIcon => Category switch
    {
        AuditCategory.Operator => "👤",
        AuditCategory.Playback => "▶",
        AuditCategory.Streaming => "📡",
        AuditCategory.Schedule => "📅",
        AuditCategory.System => "⚙",
        _ => "•"
    };
}

/// <summary>
/// Filtro para consultar el log de auditoría.
/// </summary>
public class AuditFilter
{
    /// <summary>
    /// The bounds, the text and the category are all nullable, so a filter can leave any of them
    /// unset.
    /// </summary>
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public string? SearchText { get; set; }
    public AuditCategory? Category { get; set; }
    /// <summary>
    /// Page starts at 0 and, together with PageSize (200 by default), selects one window of
    /// results.
    /// </summary>
    public int Page { get; set; }
    public int PageSize { get; set; } = 200;
}
