/*
 * Categorías y tipos de evento del registro de auditoría.
 */
namespace EvreRia.Data.Models;

/// <summary>Categoría de un evento de auditoría.</summary>
public enum AuditCategory { Operator, Playback, Streaming, Schedule, System }

/// <summary>Tipo de evento de auditoría.</summary>
public enum AuditEvent
{
    AppStarted, AppClosed,
    OperatorLogin, OperatorLogout, OperatorLoginFailed, OperatorCreated, OperatorModified,
    OperatorDeleted, OperatorPasswordChanged,
    SongPlayed, SongStopped, ShotFired, PautaPlayed, PautaSkipped,
    StreamConnected, StreamDisconnected, StreamError, StreamMetaSent,
    ScheduleTriggered, ScheduleSkipped, ScheduleMissed,
    AudioEngineRestarted, AudioDeviceError, SettingsChanged, VolumeChanged
}
