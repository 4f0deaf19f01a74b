/*
 * Stores and queries a broadcast schedule in SQLite on three levels: dates (PautaFechas), hours
 * per date (PautaHoras) and ordered audio spots per hour (PautaAudios), plus a play log
 * (PautaBitacora) matched by hour and file path. Every method opens its own connection from the
 * shared context and disposes it before returning, and no method uses a transaction. An audio
 * counts as pending when it has no log row or its row is 'Pendiente'; the block queries group such
 * audios by hour into PautaBlock objects, and the log methods then move rows to 'Reproducido' or
 * 'Omitido'. Dates and times are stored and compared as text, so ordering depends on zero-padded
 * 'yyyy-MM-dd' and 'HH:mm' values.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using EvreRia.Data.Models;

namespace EvreRia.Data.Repositories;

public class PautasRepository
{
    /// <summary>
    /// Supplies a fresh connection on each OpenConnection call; no connection is kept between
    /// method calls.
    /// </summary>
    private readonly DatabaseContext _db;

    public PautasRepository(DatabaseContext db)
    {
        _db = db;
    }

    public async Task<List<PautaFecha>> GetFechasAsync()
    {
        var list = new List<PautaFecha>();
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        // Sorting by the Fecha text gives chronological order only because dates use the
        // zero-padded 'yyyy-MM-dd' form.
        cmd.CommandText = "SELECT Id, Fecha FROM PautaFechas ORDER BY Fecha";
        using var r    = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PautaFecha { Id = r.GetInt32(0), Fecha = r.GetString(1) });
        return list;
    }

    public async Task<int> SaveFechaAsync(string fecha)
    {
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        // ON CONFLICT(Fecha) turns a duplicate date into a no-op, and the trailing SELECT returns
        // the Id of the new or existing row, so repeated calls with the same date give the same
        // Id.
        cmd.CommandText = @"
            INSERT INTO PautaFechas(Fecha) VALUES(@f)
            ON CONFLICT(Fecha) DO NOTHING;
            SELECT Id FROM PautaFechas WHERE Fecha=@f;";
        cmd.Parameters.AddWithValue("@f", fecha);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    public async Task DeleteFechaAsync(int id)
    {
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM PautaFechas WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<PautaHora>> GetHorasAsync(int fechaId)
    {
        var list = new List<PautaHora>();
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        // Keeps an hour if it has no audios yet, or if at least one of its audios has no log row
        // or a 'Pendiente' one; an hour whose audios are all played or skipped is hidden. Example:
        // an hour with three audios, two 'Reproducido' and one with no log row, is listed; once
        // the third is 'Omitido' it disappears. A NULL Activo counts as active.
        cmd.CommandText = @"
            SELECT ph.Id, ph.FechaId, ph.Hora, COALESCE(ph.Activo,1)
            FROM PautaHoras ph
            WHERE ph.FechaId = @fid
              AND (
                NOT EXISTS (SELECT 1 FROM PautaAudios pa WHERE pa.HoraId = ph.Id)
                OR EXISTS (
                    SELECT 1 FROM PautaAudios pa
                    LEFT JOIN PautaBitacora pb ON pb.HoraId = pa.HoraId AND pb.FilePath = pa.FilePath
                    WHERE pa.HoraId = ph.Id AND (pb.Id IS NULL OR pb.Estado = 'Pendiente')
                )
              )
            ORDER BY ph.Hora";
        cmd.Parameters.AddWithValue("@fid", fechaId);
        using var r    = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PautaHora
            {
                Id      = r.GetInt32(0),
                FechaId = r.GetInt32(1),
                Hora    = r.GetString(2),
                Activo  = r.GetInt32(3) != 0
            });
        return list;
    }

    public async Task UpdateHoraActivoAsync(int id, bool activo)
    {
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE PautaHoras SET Activo=@a WHERE Id=@id";
        // Activo is stored as an integer flag, 1 for true and 0 for false, to match the
        // COALESCE(…,1) reads elsewhere.
        cmd.Parameters.AddWithValue("@a",  activo ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<int> SaveHoraAsync(int fechaId, string hora)
    {
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        // Same upsert-then-select pattern as SaveFechaAsync, keyed on the (FechaId, Hora) pair, so
        // importing the same hour twice reuses one row.
        cmd.CommandText = @"
            INSERT INTO PautaHoras(FechaId, Hora) VALUES(@fid, @h)
            ON CONFLICT(FechaId, Hora) DO NOTHING;
            SELECT Id FROM PautaHoras WHERE FechaId=@fid AND Hora=@h;";
        cmd.Parameters.AddWithValue("@fid", fechaId);
        cmd.Parameters.AddWithValue("@h",   hora);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    public async Task DeleteHoraAsync(int id)
    {
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM PautaHoras WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<bool> HoraExistsAsync(int fechaId, string hora)
    {
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        // COUNT(1) always yields one row, so the scalar is never null here; any count above zero
        // means the hour exists.
        cmd.CommandText = "SELECT COUNT(1) FROM PautaHoras WHERE FechaId=@fid AND Hora=@h";
        cmd.Parameters.AddWithValue("@fid", fechaId);
        cmd.Parameters.AddWithValue("@h",   hora);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
    }

    // Returns ALL audios for an hour including played/skipped ones
    public async Task<List<PautaAudio>> GetAudiosAsync(int horaId)
    {
        var list = new List<PautaAudio>();
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        // The LEFT JOIN keeps audios that have no AudioFiles entry, and COALESCE turns their
        // missing tag columns into empty strings so the GetString calls below never meet NULL.
        cmd.CommandText = @"
            SELECT pa.Id, pa.HoraId, pa.FilePath, pa.Title, pa.DurationMs, pa.SortOrder,
                   COALESCE(af.Artist, '') AS Artist,
                   COALESCE(af.Album,  '') AS Album,
                   COALESCE(af.Genre,  '') AS Genre,
                   COALESCE(af.Year,   '') AS Year,
                   COALESCE(af.Format, '') AS Format
            FROM PautaAudios pa
            LEFT JOIN AudioFiles af ON af.FilePath = pa.FilePath
            WHERE pa.HoraId = @hid ORDER BY pa.SortOrder";
        cmd.Parameters.AddWithValue("@hid", horaId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PautaAudio
            {
                Id         = r.GetInt32(0),
                HoraId     = r.GetInt32(1),
                FilePath   = r.GetString(2),
                Title      = r.GetString(3),
                DurationMs = r.IsDBNull(4) ? 0 : r.GetInt32(4),
                SortOrder  = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                Artist     = r.GetString(6),
                Album      = r.GetString(7),
                Genre      = r.GetString(8),
                Year       = r.GetString(9),
                Format     = r.GetString(10)
            });
        return list;
    }

    public async Task DeleteAudioAsync(int id)
    {
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM PautaAudios WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Gives each id its position in the sequence as its SortOrder, starting at 0. Example: ids [7,
    /// 3, 9] get 7→0, 3→1, 9→2. The HoraId condition means an id from another hour is left
    /// untouched but still uses up a position. Audios not in the sequence keep their previous
    /// SortOrder. Each update is its own statement.
    /// </summary>
    public async Task ReorderAudiosAsync(int horaId, IEnumerable<int> orderedIds)
    {
        using var conn = _db.OpenConnection();
        int order = 0;
        foreach (var id in orderedIds)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE PautaAudios SET SortOrder=@so WHERE Id=@id AND HoraId=@hid";
            cmd.Parameters.AddWithValue("@so",  order++);
            cmd.Parameters.AddWithValue("@id",  id);
            cmd.Parameters.AddWithValue("@hid", horaId);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    // ---- Bulk import helpers ----

    /// Deletes all audios inserted for a given pauta hora (used before re-import with replace).
    public async Task DeleteAudiosForHoraAsync(int horaId)
    {
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM PautaAudios WHERE HoraId=@hid";
        cmd.Parameters.AddWithValue("@hid", horaId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// Bulk-inserts (fecha, hora & audios).
    /// Rows are specified as (fechaString, horaString, list-of-AudioFile).
    /// replace = true deletes existing hora audios before inserting.
    public async Task BulkInsertAsync(
        IEnumerable<(string fecha, string hora, List<AudioFile> audios)> entries,
        bool replace)
    {
        // Each entry upserts its date and hour first, so the hour Id exists before any audio is
        // attached. Repeated entries for the same date and hour resolve to the same rows.
        foreach (var (fecha, hora, audios) in entries)
        {
            int fechaId = await SaveFechaAsync(fecha);
            int horaId  = await SaveHoraAsync(fechaId, hora);
            if (replace) await DeleteAudiosForHoraAsync(horaId);

            // SortOrder restarts at 0 for every entry, so with replace false, new audios take
            // positions that may equal those of audios already in the hour.
            int order = 0;
            foreach (var af in audios)
            {
                // Duration is first read by opening the file with NAudio; any failure, such as a
                // missing or unreadable file, is swallowed and leaves 0.
                int durMs = 0;
                try { using var rdr = new NAudio.Wave.AudioFileReader(af.FilePath);
                    durMs = (int)rdr.TotalTime.TotalMilliseconds; } catch { }

                var pa = new PautaAudio
                {
                    HoraId     = horaId,
                    FilePath   = af.FilePath,
                    Title      = af.Title ?? System.IO.Path.GetFileNameWithoutExtension(af.FilePath),
                    DurationMs = af.Duration > 0 ? (int)(af.Duration * 1000) : durMs,
                    SortOrder  = order++
                };
                await AddAudioAsync(pa);
            }
        }
    }

    public async Task<int> AddAudioAsync(PautaAudio audio)
    {
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        // last_insert_rowid() is read on the same connection as the INSERT, so it returns this
        // row's Id.
        cmd.CommandText = @"
            INSERT INTO PautaAudios(HoraId, FilePath, Title, DurationMs, SortOrder)
            VALUES(@hid, @fp, @t, @dur, @so);
            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@hid", audio.HoraId);
        cmd.Parameters.AddWithValue("@fp",  audio.FilePath);
        cmd.Parameters.AddWithValue("@t",   audio.Title);
        cmd.Parameters.AddWithValue("@dur", audio.DurationMs);
        cmd.Parameters.AddWithValue("@so",  audio.SortOrder);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// Writes one 'Pendiente' log row per audio in the block, all stamped with the block's
    /// FechaHora and OrigenCarga. With INSERT OR IGNORE, a row that would break a table constraint
    /// is skipped instead of raising, and any conflicting row is left in its current state.
    /// </summary>
    public async Task UpsertBitacoraBlockAsync(PautaBlock block)
    {
        using var conn = _db.OpenConnection();
        foreach (var a in block.Audios)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                INSERT OR IGNORE INTO PautaBitacora
                    (HoraId, FilePath, Title, FechaHoraProgramada, Estado, OrigenCarga)
                VALUES (@hid, @fp, @title, @fhp, 'Pendiente', @origen)";
            cmd.Parameters.AddWithValue("@hid",    block.HoraId);
            cmd.Parameters.AddWithValue("@fp",     a.FilePath);
            cmd.Parameters.AddWithValue("@title",  a.Title);
            cmd.Parameters.AddWithValue("@fhp",    block.FechaHora);
            cmd.Parameters.AddWithValue("@origen", block.OrigenCarga);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    public async Task InsertBitacoraPendienteAsync(int horaId, string filePath,
        string title, string fechaHoraProgramada, string origenCarga)
    {
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        // Single-audio form of UpsertBitacoraBlockAsync, with the same INSERT OR IGNORE behaviour.
        cmd.CommandText = @"
            INSERT OR IGNORE INTO PautaBitacora
                (HoraId, FilePath, Title, FechaHoraProgramada, Estado, OrigenCarga)
            VALUES (@hid, @fp, @title, @fhp, 'Pendiente', @origen)";
        cmd.Parameters.AddWithValue("@hid",    horaId);
        cmd.Parameters.AddWithValue("@fp",     filePath);
        cmd.Parameters.AddWithValue("@title",  title);
        cmd.Parameters.AddWithValue("@fhp",    fechaHoraProgramada);
        cmd.Parameters.AddWithValue("@origen", origenCarga);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task MarkPlayedAsync(int horaId, string filePath, DateTime playedAt)
    {
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        // Only updates existing log rows; if no row exists for this hour and file, nothing is
        // written, so a pending row has to be inserted first. Every matching row is set to
        // 'Reproducido', whatever its previous state.
        cmd.CommandText = @"
            UPDATE PautaBitacora
            SET Estado = 'Reproducido',
                FechaHoraTransmitida = @fht
            WHERE HoraId = @hid AND FilePath = @fp";
        // Stored in local time as 'yyyy-MM-dd HH:mm:ss' text, the same layout the other timestamps
        // use, so text sorting stays chronological.
        cmd.Parameters.AddWithValue("@fht", playedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@hid", horaId);
        cmd.Parameters.AddWithValue("@fp",  filePath);
        await cmd.ExecuteNonQueryAsync();
    }

    // Mark a pending audio as skipped/omitted
    public async Task MarkOmitidoAsync(int horaId, string filePath)
    {
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        // The Estado = 'Pendiente' condition keeps an already played or skipped row from being
        // overwritten.
        cmd.CommandText = @"
            UPDATE PautaBitacora SET Estado = 'Omitido'
            WHERE HoraId = @hid AND FilePath = @fp AND Estado = 'Pendiente'";
        cmd.Parameters.AddWithValue("@hid", horaId);
        cmd.Parameters.AddWithValue("@fp",  filePath);
        await cmd.ExecuteNonQueryAsync();
    }

    // Returns all pending blocks for today up to the current hour, ordered by hour.
    public async Task<List<PautaBlock>> GetAllPendingBlocksTodayAsync()
    {
        // Now is captured once so the date and time strings refer to the same moment.
        var now = DateTime.Now;
        string hoy  = now.ToString("yyyy-MM-dd");
        string hora = now.ToString("HH:mm");

        // Collect IDs first while reader is open; load audios after closing reader
        var ids = new List<(int id, string hora)>();
        using (var conn = _db.OpenConnection())
        using (var cmd = conn.CreateCommand())
        {
            // Selects active hours of today at or before the current minute that have at least one
            // audio with no log row or a 'Pendiente' one. DISTINCT collapses the one row per
            // matching audio into one row per hour. Hora <= @hora is a text comparison, valid for
            // zero-padded 'HH:mm'.
            cmd.CommandText = @"
                SELECT DISTINCT ph.Id, ph.Hora
                FROM PautaHoras ph
                JOIN PautaFechas pf ON ph.FechaId = pf.Id
                JOIN PautaAudios pa ON pa.HoraId  = ph.Id
                LEFT JOIN PautaBitacora pb ON pb.HoraId = ph.Id AND pb.FilePath = pa.FilePath
                WHERE pf.Fecha = @hoy
                  AND ph.Hora  <= @hora
                  AND COALESCE(ph.Activo, 1) = 1
                  AND (pb.Id IS NULL OR pb.Estado = 'Pendiente')
                ORDER BY ph.Hora";
            cmd.Parameters.AddWithValue("@hoy", hoy);
            cmd.Parameters.AddWithValue("@hora", hora);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                ids.Add((r.GetInt32(0), r.GetString(1)));
        }

        var blocks = new List<PautaBlock>();
        foreach (var (id, horaBlock) in ids)
        {
            // Pending audios are loaded again per hour; an hour whose audios stopped being pending
            // between the two queries is left out instead of yielding an empty block.
            var aList = await GetPendingAudiosForHoraAsync(id);
            if (aList.Count == 0) continue;
            var block = new PautaBlock
            {
                HoraId     = id,
                FechaHora  = $"{hoy} {horaBlock}",
                OrigenCarga = "Automatico"
            };
            foreach (var a in aList) block.Audios.Add(a);
            blocks.Add(block);
        }
        return blocks;
    }

    // Pending blocks of today whose scheduled time is already past.
    public async Task<List<PautaBlock>> GetStalePendingBlocksAsync()
    {
        // Takes a second reading of the clock, separate from the one inside
        // GetAllPendingBlocksTodayAsync.
        string referenceFechaHora = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        var blocks = await GetAllPendingBlocksTodayAsync();
        // The strict ordinal comparison drops a block scheduled for the current minute. Example:
        // pending blocks at 08:00 and 09:30 with the clock at 09:30 leave only 08:00 as stale.
        return blocks.Where(b => string.CompareOrdinal(b.FechaHora, referenceFechaHora) < 0).ToList();
    }

    /// <summary>
    /// For each audio, first ensures a log row exists by inserting it as 'Pendiente', then flips
    /// pending rows to 'Omitido'. Without the insert, audios that never got a log row would have
    /// nothing to update and would keep counting as pending. Rows already 'Reproducido' are not
    /// changed by either step.
    /// </summary>
    public async Task CancelStaleBlocksAsync(IEnumerable<PautaBlock> blocks)
    {
        using var conn = _db.OpenConnection();
        foreach (var b in blocks)
        foreach (var a in b.Audios)
        {
            using var c = conn.CreateCommand();
            c.CommandText = @"
                INSERT OR IGNORE INTO PautaBitacora
                    (HoraId, FilePath, Title, FechaHoraProgramada, Estado, OrigenCarga)
                VALUES (@hid, @fp, @title, @fhp, 'Pendiente', @origen)";
            c.Parameters.AddWithValue("@hid",    b.HoraId);
            c.Parameters.AddWithValue("@fp",     a.FilePath);
            c.Parameters.AddWithValue("@title",  a.Title);
            c.Parameters.AddWithValue("@fhp",    b.FechaHora);
            c.Parameters.AddWithValue("@origen", b.OrigenCarga);
            await c.ExecuteNonQueryAsync();

            using var u = conn.CreateCommand();
            u.CommandText = @"
                    UPDATE PautaBitacora SET Estado = 'Omitido'
                    WHERE HoraId = @hid AND FilePath = @fp AND Estado = 'Pendiente'";
            u.Parameters.AddWithValue("@hid", b.HoraId);
            u.Parameters.AddWithValue("@fp",  a.FilePath);
            await u.ExecuteNonQueryAsync();
        }
    }

    // Returns the oldest pending block.
    public async Task<PautaBlock?> GetOldestPendingBlockAsync()
    {
        (int id, string fecha, string hora)? row = null;
        using (var conn = _db.OpenConnection())
        using (var c = conn.CreateCommand())
        {
            // Looks across all dates, past and future, for the earliest active hour with a pending
            // audio; ordering by Fecha then Hora as text and LIMIT 1 pick the single oldest.
            c.CommandText = @"
                SELECT DISTINCT ph.Id, pf.Fecha, ph.Hora
                FROM PautaHoras ph
                JOIN PautaFechas pf ON ph.FechaId = pf.Id
                JOIN PautaAudios pa ON pa.HoraId  = ph.Id
                LEFT JOIN PautaBitacora pb ON pb.HoraId = ph.Id AND pb.FilePath = pa.FilePath
                WHERE COALESCE(ph.Activo, 1) = 1
                  AND (pb.Id IS NULL OR pb.Estado = 'Pendiente')
                ORDER BY pf.Fecha, ph.Hora
                LIMIT 1";
            using var r = await c.ExecuteReaderAsync();
            if (await r.ReadAsync())
                row = (r.GetInt32(0), r.GetString(1), r.GetString(2));
        }

        // Returns null when no hour qualifies, or when its pending audios are gone by the time
        // they are reloaded.
        if (row == null) return null;
        var aList = await GetPendingAudiosForHoraAsync(row.Value.id);
        if (aList.Count == 0) return null;
        var block = new PautaBlock
        {
            HoraId     = row.Value.id,
            FechaHora  = $"{row.Value.fecha} {row.Value.hora}",
            OrigenCarga = "Automatico"
        };
        foreach (var a in aList) block.Audios.Add(a);
        return block;
    }

    // ---- Adjacent-block navigation ----

    /// Returns the nearest block in direction (+1 = next, -1 = previous)
    /// relative to referenceFechaHora (format "yyyy-MM-dd HH:mm").
    /// Returns null when there is no such block.
    public async Task<PautaBlock?> GetAdjacentBlockAsync(string? referenceFechaHora, int direction)
    {
        // Default reference: current date+time
        referenceFechaHora ??= DateTime.Now.ToString("yyyy-MM-dd HH:mm");

        // Both branches need the same columns: Id, Fecha, Hora
        string compareOp  = direction < 0 ? "<" : ">";
        string orderDir   = direction < 0 ? "DESC" : "ASC";
        (int id, string fecha, string hora)? row = null;
        using (var conn = _db.OpenConnection())
        using (var cmd = conn.CreateCommand())
        {
            // Joins date and hour into 'yyyy-MM-dd HH:mm' text and compares it strictly with the
            // reference, so a block at exactly the reference time is skipped. Example: blocks at
            // 08:00, 09:00 and 10:00 with reference 09:00 give 10:00 for +1 and 08:00 for −1. Log
            // state is not checked, so fully played blocks are returned too. The operator and sort
            // direction are inserted into the SQL text; only the reference is a parameter.
            cmd.CommandText = $@"
                SELECT ph.Id, pf.Fecha, ph.Hora
                FROM PautaHoras ph
                JOIN PautaFechas pf ON ph.FechaId = pf.Id
                WHERE COALESCE(ph.Activo, 1) = 1
                  AND EXISTS (SELECT 1 FROM PautaAudios pa WHERE pa.HoraId = ph.Id)
                  AND (pf.Fecha || ' ' || ph.Hora) {compareOp} @ref
                ORDER BY pf.Fecha {orderDir}, ph.Hora {orderDir}
                LIMIT 1";
            cmd.Parameters.AddWithValue("@ref", referenceFechaHora);
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                row = (r.GetInt32(0), r.GetString(1), r.GetString(2));
        }

        if (row == null) return null;
        // Loads every audio of the hour with its log state, since the chosen block may already be
        // partly or fully played.
        var audios = await GetAudiosForHoraAsync(row.Value.id);

        var block = new PautaBlock
        {
            HoraId      = row.Value.id,
            FechaHora   = $"{row.Value.fecha} {row.Value.hora}",
            OrigenCarga = "Automatico"
        };
        foreach (var a in audios) block.Audios.Add(a);
        return block;
    }

    // All audios for a block, with their bitácora state — used when switching to an adjacent block.
    private async Task<List<PautaAudio>> GetAudiosForHoraAsync(int horaId)
    {
        var list = new List<PautaAudio>();
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        // Return ALL audios regardless of bitácora state.
        cmd.CommandText = @"
            SELECT pa.Id, pa.HoraId, pa.FilePath, pa.Title, pa.DurationMs, pa.SortOrder,
                   COALESCE(af.Artist,'')  AS Artist,
                   COALESCE(af.Format,'')  AS Format,
                   COALESCE(pb.Estado, 'Pendiente') AS Estado
            FROM PautaAudios pa
            LEFT JOIN AudioFiles af ON af.FilePath = pa.FilePath
            LEFT JOIN PautaBitacora pb ON pb.HoraId = pa.HoraId AND pb.FilePath = pa.FilePath
            WHERE pa.HoraId = @hid
            ORDER BY pa.SortOrder";
        cmd.Parameters.AddWithValue("@hid", horaId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PautaAudio
            {
                Id = r.GetInt32(0), HoraId = r.GetInt32(1),
                FilePath = r.GetString(2), Title = r.GetString(3),
                DurationMs = r.IsDBNull(4) ? 0 : r.GetInt32(4),
                SortOrder  = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                Artist = r.GetString(6), Format = r.GetString(7),
                Estado = r.GetString(8)
            });
        return list;
    }

    // Audios of an hour that are still pending (not yet played/skipped).
    private async Task<List<PautaAudio>> GetPendingAudiosForHoraAsync(int horaId)
    {
        var list = new List<PautaAudio>();
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();
        // Same pending rule as the block queries: no log row, or a 'Pendiente' row, in SortOrder.
        cmd.CommandText = @"
            SELECT pa.Id, pa.HoraId, pa.FilePath, pa.Title, pa.DurationMs, pa.SortOrder,
                   COALESCE(af.Artist,'') AS Artist,
                   COALESCE(af.Format,'') AS Format
            FROM PautaAudios pa
            LEFT JOIN AudioFiles af ON af.FilePath = pa.FilePath
            LEFT JOIN PautaBitacora pb ON pb.HoraId = pa.HoraId AND pb.FilePath = pa.FilePath
            WHERE pa.HoraId = @hid
              AND (pb.Id IS NULL OR pb.Estado = 'Pendiente')
            ORDER BY pa.SortOrder";
        cmd.Parameters.AddWithValue("@hid", horaId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PautaAudio
            {
                Id         = r.GetInt32(0),
                HoraId     = r.GetInt32(1),
                FilePath   = r.GetString(2),
                Title      = r.GetString(3),
                DurationMs = r.IsDBNull(4) ? 0 : r.GetInt32(4),
                SortOrder  = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                Artist     = r.GetString(6),
                Format     = r.GetString(7)
            });
        return list;
    }

    // ---- Bitácora (play history) ----

    public async Task<List<PautaBitacora>> GetBitacoraAsync(
        string? estadoFilter = null, string? dateFilter = null)
    {
        var list = new List<PautaBitacora>();
        using var conn = _db.OpenConnection();
        using var cmd  = conn.CreateCommand();

        // Starting from "WHERE 1=1" lets each optional filter be appended with a plain " AND …"
        // whether or not the other one is present.
        var where = new System.Text.StringBuilder("WHERE 1=1");
        if (estadoFilter != null)
        { where.Append(" AND b.Estado = @est"); cmd.Parameters.AddWithValue("@est", estadoFilter); }
        if (dateFilter != null)
        { where.Append(" AND b.FechaHoraProgramada LIKE @df");
          cmd.Parameters.AddWithValue("@df", dateFilter + "%"); }

        // Parameters were added before CommandText was set, which the command accepts. Rows are
        // sorted newest scheduled time first, with Id as a tie-breaker so rows of the same block
        // stay in a fixed order.
        cmd.CommandText = $@"
            SELECT b.Id, b.HoraId, b.FilePath, b.Title,
                   b.FechaHoraProgramada, b.FechaHoraTransmitida,
                   b.Estado, b.OrigenCarga
            FROM PautaBitacora b
            {where}
            ORDER BY b.FechaHoraProgramada DESC, b.Id DESC";

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PautaBitacora
            {
                Id                  = r.GetInt32(0),
                HoraId              = r.GetInt32(1),
                FilePath            = r.GetString(2),
                Title               = r.GetString(3),
                FechaHoraProgramada = r.GetString(4),
                FechaHoraTransmitida= r.IsDBNull(5) ? null : r.GetString(5),
                Estado              = r.GetString(6),
                OrigenCarga         = r.GetString(7)
            });
        return list;
    }
}
