/*
 * Reads and writes commercial spot rows in SQLite, opening a fresh connection from the shared
 * DatabaseContext on every call. GetActiveAsync joins each spot to its audio file row, filters on
 * the active flag and today's date, and maps each row to a spot holding a nested AudioFile.
 * SaveAsync upserts one spot and returns its row id.
 */
using Microsoft.Data.Sqlite;
using EvreRia.Data.Models;

namespace EvreRia.Data.Repositories;

public class CommercialRepository
{
    private readonly DatabaseContext _db;
    public CommercialRepository(DatabaseContext db) { _db = db; }

    /// <summary>Returns active commercials (today is within start/end date range, or no dates set).</summary>
    public async Task<List<CommercialSpot>> GetActiveAsync()
    {
        var list = new List<CommercialSpot>();
        await using var conn = _db.OpenConnection();
        await using var cmd  = conn.CreateCommand();
        // The dates are compared as text against the station's local date('now','localtime'), so
        // this only works for yyyy-MM-dd strings; a NULL bound leaves that side of the range open.
        cmd.CommandText = @"
            SELECT cs.*, af.FilePath, af.FileName, af.Duration, af.Title, af.Artist
            FROM CommercialSpots cs
            JOIN AudioFiles af ON af.Id = cs.AudioFileId
            WHERE cs.IsActive=1
              AND (cs.StartDate IS NULL OR cs.StartDate <= date('now','localtime'))
              AND (cs.EndDate   IS NULL OR cs.EndDate   >= date('now','localtime'))
            ORDER BY cs.Id";
        await using var r = await cmd.ExecuteReaderAsync();
        // A NULL TimesPerDay becomes 1, and IsActive is fixed at 1 because the WHERE clause
        // already dropped inactive rows.
        while (r.Read())
            list.Add(new CommercialSpot
            {
                Id          = r.GetInt64(r.GetOrdinal("Id")),
                AudioFileId = r.GetInt64(r.GetOrdinal("AudioFileId")),
                Client      = r["Client"] as string,
                StartDate   = r["StartDate"] as string,
                EndDate     = r["EndDate"] as string,
                TimesPerDay = r.IsDBNull(r.GetOrdinal("TimesPerDay")) ? 1 : r.GetInt32(r.GetOrdinal("TimesPerDay")),
                IsActive    = 1,
                AudioFile   = new AudioFile
                {
                    Id       = r.GetInt64(r.GetOrdinal("AudioFileId")),
                    FilePath = r.GetString(r.GetOrdinal("FilePath")),
                    FileName = r["FileName"] as string,
                    Duration = r.IsDBNull(r.GetOrdinal("Duration")) ? 0 : r.GetDouble(r.GetOrdinal("Duration"))
                }
            });
        return list;
    }

    public async Task<long> SaveAsync(CommercialSpot spot)
    {
        // last_insert_rowid() is tracked per connection, so the insert and the select must share
        // this connection.
        await using var conn = _db.OpenConnection();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"INSERT OR REPLACE INTO CommercialSpots
                            (Id,AudioFileId,Client,StartDate,EndDate,TimesPerDay,IsActive)
                            VALUES(@id,@af,@cl,@sd,@ed,@tpd,@ia);
                            SELECT last_insert_rowid();";
        // An Id of 0 becomes NULL so SQLite assigns a new rowid. A nonzero Id makes REPLACE delete
        // the existing row and insert the new one under that same id.
        cmd.Parameters.AddWithValue("@id",  spot.Id == 0 ? DBNull.Value : spot.Id);
        cmd.Parameters.AddWithValue("@af",  spot.AudioFileId);
        cmd.Parameters.AddWithValue("@cl",  spot.Client    ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@sd",  spot.StartDate ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ed",  spot.EndDate   ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@tpd", spot.TimesPerDay);
        cmd.Parameters.AddWithValue("@ia",  spot.IsActive);
        var res = await cmd.ExecuteScalarAsync();
        // A null scalar gives 0; otherwise this is the new or replaced row's id.
        return (long)(res ?? 0L);
    }
}
