/*
 * Stores scheduled programs, their ordered audio segments and position markers, the airings
 * (events) that put them on air, and a log of each airing, all in SQLite. Every method opens its
 * own connection from the shared DatabaseContext and disposes it before returning, so calls hold
 * no state between them. Events are stored once; GetEventsForDateAsync expands recurring ones into
 * per-date copies. GetStalePendingEventsAsync and CancelStaleEventsAsync use those copies to find
 * today's past airings that have no final log state and to record them as cancelled. Log rows are
 * keyed by event id plus the scheduled time written as "yyyy-MM-dd HH:mm", so every caller must
 * build that string the same way.
 */
using Microsoft.Data.Sqlite;
using EvreRia.Data.Models;

namespace EvreRia.Data.Repositories;

public class ScheduledProgramRepository
{
    /// <summary>
    /// Only supplies connections; no connection is kept open across calls.
    /// </summary>
    private readonly DatabaseContext _db;
    public ScheduledProgramRepository(DatabaseContext db) { _db = db; }

    public async Task<List<ScheduledProgram>> GetAllProgramsAsync()
    {
        var results = new List<ScheduledProgram>();
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Column order here must match the indexes read in MapProgram.
        cmd.CommandText = "SELECT Id,Name,Description,CreatedAt FROM ScheduledPrograms ORDER BY Name";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) results.Add(MapProgram(r));
        return results;
    }

    public async Task<ScheduledProgram?> GetProgramAsync(int id)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id,Name,Description,CreatedAt FROM ScheduledPrograms WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = await cmd.ExecuteReaderAsync();
        // Reads at most one row; an unknown id gives null rather than throwing.
        return await r.ReadAsync() ? MapProgram(r) : null;
    }

    public async Task<int> CreateProgramAsync(string name, string description = "")
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // last_insert_rowid runs in the same command and connection as the insert, so it returns
        // this row's id; Convert.ToInt32 narrows SQLite's 64-bit integer.
        cmd.CommandText = @"INSERT INTO ScheduledPrograms(Name,Description)
                            VALUES(@n,@d); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@n", name);
        cmd.Parameters.AddWithValue("@d", description);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    public async Task UpdateProgramAsync(ScheduledProgram p)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE ScheduledPrograms SET Name=@n, Description=@d WHERE Id=@id";
        cmd.Parameters.AddWithValue("@n", p.Name);
        cmd.Parameters.AddWithValue("@d", p.Description);
        cmd.Parameters.AddWithValue("@id", p.Id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The statement names only ScheduledPrograms; DeleteSegmentsByProgramAsync removes a program's
    /// segments with a separate call.
    /// </summary>
    public async Task DeleteProgramAsync(int id)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM ScheduledPrograms WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<ScheduledProgramSegment>> GetSegmentsAsync(int programId)
    {
        var results = new List<ScheduledProgramSegment>();
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Segments come back sorted by the caller-supplied SortOrder; column order must match
        // MapSegment.
        cmd.CommandText = "SELECT Id,ProgramId,SortOrder,FilePath,Title,DurationMs FROM ScheduledProgramSegments WHERE ProgramId=@pid ORDER BY SortOrder";
        cmd.Parameters.AddWithValue("@pid", programId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) results.Add(MapSegment(r));
        return results;
    }

    /// <summary>
    /// sortOrder is stored as given: nothing here checks for gaps or for two segments sharing the
    /// same value.
    /// </summary>
    public async Task<int> AddSegmentAsync(int programId, string filePath, string title, long durationMs, int sortOrder)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO ScheduledProgramSegments(ProgramId,SortOrder,FilePath,Title,DurationMs)
                            VALUES(@pid,@so,@fp,@t,@d); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@pid", programId);
        cmd.Parameters.AddWithValue("@so", sortOrder);
        cmd.Parameters.AddWithValue("@fp", filePath);
        cmd.Parameters.AddWithValue("@t", title);
        cmd.Parameters.AddWithValue("@d", durationMs);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    public async Task DeleteSegmentAsync(int id)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM ScheduledProgramSegments WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteSegmentsByProgramAsync(int programId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM ScheduledProgramSegments WHERE ProgramId=@pid";
        cmd.Parameters.AddWithValue("@pid", programId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Changes a single row, so swapping two segments takes two calls, one per segment id.
    /// </summary>
    public async Task UpdateSegmentOrderAsync(int id, int newOrder)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE ScheduledProgramSegments SET SortOrder=@so WHERE Id=@id";
        cmd.Parameters.AddWithValue("@so", newOrder);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs one marker query per segment in sequence, each on its own connection, and attaches the
    /// results to the returned segment objects.
    /// </summary>
    public async Task<List<ScheduledProgramSegment>> GetSegmentsWithMarkersAsync(int programId)
    {
        var segs = await GetSegmentsAsync(programId);
        foreach (var s in segs)
            s.Markers = await GetMarkersAsync(s.Id);
        return segs;
    }

    public async Task<List<ScheduledProgramMarker>> GetMarkersAsync(int segmentId)
    {
        var results = new List<ScheduledProgramMarker>();
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Markers are sorted by their position within the segment, earliest first.
        cmd.CommandText = "SELECT Id,SegmentId,PositionMs,Label FROM ScheduledProgramMarkers WHERE SegmentId=@sid ORDER BY PositionMs";
        cmd.Parameters.AddWithValue("@sid", segmentId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) results.Add(MapMarker(r));
        return results;
    }

    public async Task<int> AddMarkerAsync(int segmentId, long positionMs, string label = "")
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO ScheduledProgramMarkers(SegmentId,PositionMs,Label)
                            VALUES(@sid,@pos,@lbl); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@sid", segmentId);
        cmd.Parameters.AddWithValue("@pos", positionMs);
        cmd.Parameters.AddWithValue("@lbl", label);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    public async Task UpdateMarkerLabelAsync(int id, string label)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE ScheduledProgramMarkers SET Label=@lbl WHERE Id=@id";
        cmd.Parameters.AddWithValue("@lbl", label);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteMarkerAsync(int id)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM ScheduledProgramMarkers WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The inner JOIN drops any event whose ProgramId has no matching program, and only events with
    /// IsActive = 1 are returned.
    /// </summary>
    public async Task<List<ScheduledEvent>> GetEventsByProgramAsync(int programId)
    {
        var results = new List<ScheduledEvent>();
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT e.Id, e.ProgramId, e.StartDateTime, e.IsRecurring, e.RecurrenceType,
                   e.RecurrenceDays, e.EndDate, e.IsActive, p.Name
            FROM ScheduledEvents e
            JOIN ScheduledPrograms p ON p.Id = e.ProgramId
            WHERE e.ProgramId=@pid AND e.IsActive = 1
            ORDER BY e.StartDateTime";
        cmd.Parameters.AddWithValue("@pid", programId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) results.Add(MapEvent(r));
        return results;
    }

    public async Task<List<ScheduledEvent>> GetAllEventsAsync()
    {
        var results = new List<ScheduledEvent>();
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Same column list as GetEventsByProgramAsync, so both feed MapEvent; inactive events
        // never reach callers of this method.
        cmd.CommandText = @"
            SELECT e.Id, e.ProgramId, e.StartDateTime, e.IsRecurring, e.RecurrenceType,
                   e.RecurrenceDays, e.EndDate, e.IsActive, p.Name
            FROM ScheduledEvents e
            JOIN ScheduledPrograms p ON p.Id = e.ProgramId
            WHERE e.IsActive = 1
            ORDER BY e.StartDateTime";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) results.Add(MapEvent(r));
        return results;
    }

    /// <summary>
    /// Returns the events that air on the given date, recurring ones as copies moved to that date.
    /// </summary>
    public async Task<List<ScheduledEvent>> GetEventsForDateAsync(DateOnly date)
    {
        // Loads every active event and filters in memory rather than in SQL.
        var all = await GetAllEventsAsync();
        var result = new List<ScheduledEvent>();

        foreach (var ev in all)
        {
            // Eventos inactivos no se muestran en el calendario
            if (!ev.IsActive) continue;

            // One-off events match only when the calendar date of their start equals the requested
            // date; their start time is kept as stored.
            if (!ev.IsRecurring)
            {
                var evDate = DateOnly.FromDateTime(ev.StartDateTime);
                if (evDate == date) result.Add(ev);
                continue;
            }

            // Evento recurrente — verificar si aplica en la fecha
            if (!string.IsNullOrEmpty(ev.EndDate))
            {
                // EndDate is an inclusive limit: an event ending on the requested date still
                // matches, and one ending the day before is skipped. An empty EndDate means no
                // end.
                var end = DateOnly.Parse(ev.EndDate);
                if (end < date) continue;
            }

            var start = DateOnly.FromDateTime(ev.StartDateTime);
            // A recurring event never appears before the date of its first start.
            if (start > date) continue;

            switch (ev.RecurrenceType)
            {
                case RecurrenceType.Daily:
                    result.Add(ToDateSpecificEvent(ev, date));
                    break;
                case RecurrenceType.Weekly:
                    // RecurrenceDays holds comma-separated DayOfWeek numbers with Sunday as 0, so
                    // "1,3,5" matches Mondays, Wednesdays and Fridays; empty entries such as a
                    // trailing comma are dropped.
                    var days = ev.RecurrenceDays.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                 .Select(int.Parse).ToHashSet();
                    if (days.Contains((int)date.DayOfWeek))
                        result.Add(ToDateSpecificEvent(ev, date));
                    break;
                case RecurrenceType.Monthly:
                    // Monthly matching compares only the day of the month, so a start on the 15th
                    // matches the 15th of each later month. A recurring event of any other type
                    // matches no case and is left out.
                    if (ev.StartDateTime.Day == date.Day)
                        result.Add(ToDateSpecificEvent(ev, date));
                    break;
            }
        }

        // Sorted by the time of day on the requested date, since every copy added here carries
        // that date.
        return result.OrderBy(e => e.StartDateTime).ToList();
    }

    public async Task<int> CreateEventAsync(int programId, DateTime startDateTime,
        bool isRecurring, RecurrenceType recurrenceType, string recurrenceDays, string endDate)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO ScheduledEvents(ProgramId,StartDateTime,IsRecurring,RecurrenceType,RecurrenceDays,EndDate)
                            VALUES(@pid,@sd,@ir,@rt,@rd,@ed); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@pid", programId);
        // Stored as text in this fixed format; MapEvent reads it back with DateTime.Parse.
        cmd.Parameters.AddWithValue("@sd", startDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@ir", isRecurring ? 1 : 0);
        // The enum's name is stored, and MapEvent maps a name it cannot parse to
        // RecurrenceType.None.
        cmd.Parameters.AddWithValue("@rt", recurrenceType.ToString());
        cmd.Parameters.AddWithValue("@rd", recurrenceDays);
        cmd.Parameters.AddWithValue("@ed", endDate);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// Overwrites every column including IsActive; writing IsActive as false hides the event from
    /// all the event queries in this class.
    /// </summary>
    public async Task UpdateEventAsync(ScheduledEvent ev)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE ScheduledEvents
                            SET ProgramId=@pid, StartDateTime=@sd, IsRecurring=@ir,
                                RecurrenceType=@rt, RecurrenceDays=@rd, EndDate=@ed, IsActive=@a
                            WHERE Id=@id";
        cmd.Parameters.AddWithValue("@pid", ev.ProgramId);
        cmd.Parameters.AddWithValue("@sd", ev.StartDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@ir", ev.IsRecurring ? 1 : 0);
        cmd.Parameters.AddWithValue("@rt", ev.RecurrenceType.ToString());
        cmd.Parameters.AddWithValue("@rd", ev.RecurrenceDays);
        cmd.Parameters.AddWithValue("@ed", ev.EndDate);
        cmd.Parameters.AddWithValue("@a", ev.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", ev.Id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteEventAsync(int id)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM ScheduledEvents WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<TimeSpan> GetProgramDurationAsync(int programId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // COALESCE turns the empty sum of a program with no segments into 0. Segments of 90000 and
        // 30000 ms give 120000 ms, a TimeSpan of two minutes.
        cmd.CommandText = "SELECT COALESCE(SUM(DurationMs),0) FROM ScheduledProgramSegments WHERE ProgramId=@pid";
        cmd.Parameters.AddWithValue("@pid", programId);
        var total = Convert.ToInt64(await cmd.ExecuteScalarAsync() ?? 0L);
        return TimeSpan.FromMilliseconds(total);
    }

    /// <summary>
    /// Adds a log row in state 'Pendiente' for one airing. INSERT OR IGNORE skips the insert only
    /// when it would break a table constraint, so whether a repeat call adds a second row depends
    /// on the table's keys.
    /// </summary>
    public async Task UpsertBitacoraEventAsync(int eventId, int programId, string programName, string fechaHoraProgramada)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            INSERT OR IGNORE INTO ScheduledEventBitacora
                (EventId, ProgramId, ProgramName, FechaHoraProgramada, Estado)
            VALUES (@eid, @pid, @pn, @fhp, 'Pendiente')";
        cmd.Parameters.AddWithValue("@eid", eventId);
        cmd.Parameters.AddWithValue("@pid", programId);
        cmd.Parameters.AddWithValue("@pn", programName);
        cmd.Parameters.AddWithValue("@fhp", fechaHoraProgramada);
        await cmd.ExecuteNonQueryAsync();
    }

    // Returns true if a bitacora entry already exists with a terminal state (Transmitido or Cancelado).
    private async Task<bool> BitacoraHasTerminalEntryAsync(int eventId, string fechaHoraProgramada)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // ExecuteScalar returns the first column of the first row, or null when there is no row.
        // Any state other than 'Pendiente' counts as final.
        cmd.CommandText = @"SELECT Estado FROM ScheduledEventBitacora WHERE EventId=@eid AND FechaHoraProgramada=@fhp";
        cmd.Parameters.AddWithValue("@eid", eventId);
        cmd.Parameters.AddWithValue("@fhp", fechaHoraProgramada);
        var estado = await cmd.ExecuteScalarAsync();
        return estado != null && (string)estado != "Pendiente";
    }

    /// <summary>
    /// Updates an existing log row only; if no row matches the event id and the exact time string,
    /// nothing changes and no error is raised.
    /// </summary>
    public async Task MarkEventTransmitidoAsync(int eventId, string fechaHoraProgramada, DateTime playedAt)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            UPDATE ScheduledEventBitacora
            SET Estado = 'Transmitido', FechaHoraTransmitida = @fht
            WHERE EventId = @eid AND FechaHoraProgramada = @fhp";
        cmd.Parameters.AddWithValue("@fht", playedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@eid", eventId);
        cmd.Parameters.AddWithValue("@fhp", fechaHoraProgramada);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Like MarkEventTransmitidoAsync, this changes nothing unless a matching log row already
    /// exists.
    /// </summary>
    public async Task MarkEventCanceladoAsync(int eventId, string fechaHoraProgramada)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            UPDATE ScheduledEventBitacora
            SET Estado = 'Cancelado'
            WHERE EventId = @eid AND FechaHoraProgramada = @fhp";
        cmd.Parameters.AddWithValue("@eid", eventId);
        cmd.Parameters.AddWithValue("@fhp", fechaHoraProgramada);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<ScheduledEventBitacora>> GetBitacoraAsync(string? estadoFilter = null, string? dateFilter = null)
    {
        var results = new List<ScheduledEventBitacora>();
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();

        // Starting with an always-true condition lets each optional filter append an AND clause
        // without tracking whether it is the first one.
        var where = new System.Text.StringBuilder("WHERE 1=1");
        if (estadoFilter != null)
        {
            where.Append(" AND b.Estado = @est");
            cmd.Parameters.AddWithValue("@est", estadoFilter);
        }
        if (dateFilter != null)
        {
            where.Append(" AND b.FechaHoraProgramada LIKE @df");
            // The date filter is a prefix match: "yyyy-MM-dd" selects one day and "yyyy-MM" a
            // whole month, because the stored time begins with the date. Filter values are bound
            // as parameters; only fixed SQL text is put into the string.
            cmd.Parameters.AddWithValue("@df", dateFilter + "%");
        }

        cmd.CommandText = $@"
            SELECT b.Id, b.EventId, b.ProgramId, b.ProgramName,
                   b.FechaHoraProgramada, b.FechaHoraTransmitida, b.Estado
            FROM ScheduledEventBitacora b
            {where}
            ORDER BY b.FechaHoraProgramada DESC, b.Id DESC";

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(new ScheduledEventBitacora
            {
                Id                   = reader.GetInt32(0),
                EventId              = reader.GetInt32(1),
                ProgramId            = reader.GetInt32(2),
                ProgramName          = reader.GetString(3),
                FechaHoraProgramada  = reader.GetString(4),
                FechaHoraTransmitida = reader.IsDBNull(5) ? null : reader.GetString(5),
                Estado               = reader.GetString(6)
            });
        }
        return results;
    }

    // Returns events whose scheduled time is past and which still have no terminal Bitacora entry.
    public async Task<List<ScheduledEvent>> GetStalePendingEventsAsync()
    {
        // Local clock time, compared against start times that are parsed from stored local
        // strings.
        var now = DateTime.Now;
        // Only today's airings are examined; airings from earlier days are not looked at here.
        var allEventsToday = await GetEventsForDateAsync(DateOnly.FromDateTime(now));
        var stale = new List<ScheduledEvent>();

        foreach (var ev in allEventsToday)
        {
            // An airing counts once its start time is reached; one starting exactly now is
            // included.
            if (ev.StartDateTime > now) continue;
            // The key is built without seconds, matching the copies made by ToDateSpecificEvent,
            // whose seconds are always zero. An airing with no log row at all is also reported.
            var fhp = ev.StartDateTime.ToString("yyyy-MM-dd HH:mm");
            if (!await BitacoraHasTerminalEntryAsync(ev.Id, fhp))
                stale.Add(ev);
        }
        return stale; 
    }

    public async Task CancelStaleEventsAsync(IEnumerable<ScheduledEvent> events)
    {
        foreach (var ev in events)
        {
            // Same minute-level key as GetStalePendingEventsAsync, so the rows it found are the
            // ones updated.
            var fhp = ev.StartDateTime.ToString("yyyy-MM-dd HH:mm");
            // The row is ensured first because MarkEventCanceladoAsync only updates existing rows;
            // without this step an airing with no log row would get no cancelled entry.
            await UpsertBitacoraEventAsync(ev.Id, ev.ProgramId, ev.ProgramName, fhp);
            await MarkEventCanceladoAsync(ev.Id, fhp);
        }
    }

    /// <summary>
    /// Builds a copy of a recurring event that airs on the given date at the original hour and
    /// minute; a start of 08:30:45 becomes 08:30:00 on that date. The copy keeps the original Id,
    /// so log keys tie back to the stored event.
    /// </summary>
    private static ScheduledEvent ToDateSpecificEvent(ScheduledEvent ev, DateOnly date)
    {
        var dt = new DateTime(date.Year, date.Month, date.Day,
                              ev.StartDateTime.Hour, ev.StartDateTime.Minute, 0);
        return new ScheduledEvent
        {
            Id = ev.Id,
            ProgramId = ev.ProgramId,
            StartDateTime = dt,
            IsRecurring = ev.IsRecurring,
            RecurrenceType = ev.RecurrenceType,
            RecurrenceDays = ev.RecurrenceDays,
            EndDate = ev.EndDate,
            IsActive = ev.IsActive,
            ProgramName = ev.ProgramName,
            ProgramDuration = ev.ProgramDuration
        };
    }

    /// <summary>
    /// Null text columns become empty strings; indexes follow the SELECT lists above.
    /// </summary>
    private static ScheduledProgram MapProgram(SqliteDataReader r) => new()
    {
        Id          = r.GetInt32(0),
        Name        = r.GetString(1),
        Description = r.IsDBNull(2) ? "" : r.GetString(2),
        CreatedAt   = r.IsDBNull(3) ? "" : r.GetString(3)
    };

    /// <summary>
    /// Null numeric columns become 0, so a segment with no stored duration adds nothing to totals.
    /// </summary>
    private static ScheduledProgramSegment MapSegment(SqliteDataReader r) => new()
    {
        Id         = r.GetInt32(0),
        ProgramId  = r.GetInt32(1),
        SortOrder  = r.GetInt32(2),
        FilePath   = r.IsDBNull(3) ? "" : r.GetString(3),
        Title      = r.IsDBNull(4) ? "" : r.GetString(4),
        DurationMs = r.IsDBNull(5) ? 0 : r.GetInt64(5)
    };

    private static ScheduledProgramMarker MapMarker(SqliteDataReader r) => new()
    {
        Id         = r.GetInt32(0),
        SegmentId  = r.GetInt32(1),
        PositionMs = r.IsDBNull(2) ? 0 : r.GetInt64(2),
        Label      = r.IsDBNull(3) ? "" : r.GetString(3)
    };

    /// <summary>
    /// Column 8 is the program name from the JOIN; RecurrenceType text that does not parse falls
    /// back to None, which GetEventsForDateAsync never matches for recurring events.
    /// </summary>
    private static ScheduledEvent MapEvent(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        ProgramId = r.GetInt32(1),
        StartDateTime = DateTime.Parse(r.GetString(2)),
        IsRecurring = r.GetInt32(3) != 0,
        RecurrenceType = Enum.TryParse<RecurrenceType>(r.GetString(4), out var rt) ? rt : RecurrenceType.None,
        RecurrenceDays = r.IsDBNull(5) ? "" : r.GetString(5),
        EndDate = r.IsDBNull(6) ? "" : r.GetString(6),
        IsActive = r.GetInt32(7) != 0,
        ProgramName = r.IsDBNull(8) ? "" : r.GetString(8)
    };
}
