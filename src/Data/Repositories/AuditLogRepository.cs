/*
 * Writes audit entries to SQLite and reads them back as filtered pages or counts. Each public
 * method runs its work on a thread-pool task, opens its own connection from the context and
 * disposes it when done. Paging and counting both build their SQL through Build, so one filter
 * gives a page and a total that match. Map reads columns by position, in the order of Build's
 * SELECT list.
 */
using Microsoft.Data.Sqlite;
using EvreRia.Data.Models;
using System.Text;

namespace EvreRia.Data.Repositories
{
    public class AuditLogRepository
    {
        private readonly AuditDatabaseContext _context;

        public AuditLogRepository(AuditDatabaseContext ctx) { _context = ctx; }

        public async Task InsertAsync(AuditLog entry)
            => await Task.Run(() =>
            {
                using var conn = _context.OpenConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
INSERT INTO AuditLog (Timestamp, Category, Event, OperatorId, OperatorName, Details, Extra)
VALUES (@ts, @cat, @ev, @oid, @oname, @det, @ext)";
                // The round-trip "O" format stores the time as ISO text, and Build's range filters
                // and sort compare these strings.
                cmd.Parameters.AddWithValue("@ts", entry.Timestamp.ToString("O"));
                cmd.Parameters.AddWithValue("@cat", (int)entry.Category);
                cmd.Parameters.AddWithValue("@ev", (int)entry.Event);
                cmd.Parameters.AddWithValue("@oid", entry.OperatorId);
                cmd.Parameters.AddWithValue("@oname", entry.OperatorName);
                cmd.Parameters.AddWithValue("@det", entry.Details);
                cmd.Parameters.AddWithValue("@ext", entry.Extra);
                cmd.ExecuteNonQuery();
            });

        /// <summary>Lectura filtrada de una página — en un hilo aparte.</summary>
        public async Task<List<AuditLog>> QueryAsync(AuditFilter f)
            => await Task.Run(() =>
            {
                using var conn = _context.OpenConnection();
                using var cmd = Build(conn, f, false);
                using var reader = cmd.ExecuteReader();
                var list = new List<AuditLog>();
                while (reader.Read()) list.Add(Map(reader));
                return list;
            });

        public async Task<int> CountAsync(AuditFilter f)
            => await Task.Run(() =>
            {
                using var conn = _context.OpenConnection();
                using var cmd = Build(conn, f, true);
                // COUNT(*) comes back as a 64-bit integer, so it is converted down to int here.
                return Convert.ToInt32(cmd.ExecuteScalar());
            });

        // ── Private ──────────────────────────────────────────────────────────

        private static SqliteCommand Build(
            SqliteConnection conn, AuditFilter f, bool countOnly)
        {
            var sb = new StringBuilder();

            // WHERE 1=1 lets every filter below append " AND ..." without checking whether it is
            // the first condition.
            if (countOnly)
                sb.Append("SELECT COUNT(*) FROM AuditLog WHERE 1=1");
            else
                sb.Append("SELECT Id,Timestamp,Category,Event,OperatorId,OperatorName,Details,Extra FROM AuditLog WHERE 1=1");

            var cmd = conn.CreateCommand();

            if (f.From.HasValue)
            {
                sb.Append(" AND Timestamp >= @from");
                // From is used exactly as given and is not cut to the start of its day.
                cmd.Parameters.AddWithValue("@from", f.From.Value.ToString("O"));
            }
            if (f.To.HasValue)
            {
                sb.Append(" AND Timestamp <= @to");
                // To is moved to the last tick of its day, so a To at noon becomes
                // 23:59:59.9999999 and the whole day is included.
                cmd.Parameters.AddWithValue("@to", f.To.Value.Date.AddDays(1).AddTicks(-1).ToString("O"));
            }
            if (f.Category.HasValue)
            {
                sb.Append(" AND Category = @cat");
                cmd.Parameters.AddWithValue("@cat", (int)f.Category.Value);
            }
            if (!string.IsNullOrWhiteSpace(f.SearchText))
            {
                // The one @q parameter is matched against all three text columns.
                sb.Append(" AND (Details LIKE @q OR OperatorName LIKE @q OR Extra LIKE @q)");
                cmd.Parameters.AddWithValue("@q", $"%{f.SearchText.Trim()}%");
            }

            if (!countOnly)
            {
                sb.Append(" ORDER BY Timestamp DESC");
                // Page starts at zero: Page 2 with PageSize 50 gives OFFSET 100, which returns
                // rows 101 to 150.
                sb.Append($" LIMIT {f.PageSize} OFFSET {f.Page * f.PageSize}");
            }

            cmd.CommandText = sb.ToString();
            return cmd;
        }

        /// <summary>
        /// These column indexes must follow the SELECT order in Build.
        /// </summary>
        private static AuditLog Map(SqliteDataReader r) => new()
        {
            Id = r.GetInt64(0),
            Timestamp = DateTime.Parse(r.GetString(1)),
            Category = (AuditCategory)r.GetInt32(2),
            Event = (AuditEvent)r.GetInt32(3),
            OperatorId = r.GetInt32(4),
            OperatorName = r.GetString(5),
            Details = r.GetString(6),
            Extra = r.GetString(7),
        };
    }
}
