/*
 * Reads, upserts and deletes rows of the WatchedFolders table, with each method opening its own
 * connection from the shared DatabaseContext and disposing it before returning. Rows are keyed by
 * FolderPath: reads come back sorted by it, writes insert or update on it, and deletes match it
 * exactly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using EvreRia.Data.Models;

namespace EvreRia.Data.Repositories
{
    public class FolderRepository
    {
        private readonly DatabaseContext _db;

        public FolderRepository(DatabaseContext db)
        {
            _db = db;
        }

        public async Task<List<WatchedFolder>> GetAllAsync()
        {
            var list = new List<WatchedFolder>();

            await using var conn = _db.OpenConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM WatchedFolders ORDER BY FolderPath";

            await using var reader = await cmd.ExecuteReaderAsync();

            while (reader.Read())
            {
                // Id is read by position, so this relies on Id being the table's first column; a
                // NULL LastScanned becomes null through the as cast, and a NULL FileCount becomes
                // 0.
                list.Add(new WatchedFolder
                {
                    Id          = reader.GetInt64(0),
                    FolderPath  = reader.GetString(reader.GetOrdinal("FolderPath")),
                    LastScanned = reader["LastScanned"] as string,
                    AutoUpdate  = reader.GetInt32(reader.GetOrdinal("AutoUpdate")),
                    FileCount   = reader.IsDBNull(reader.GetOrdinal("FileCount"))
                                  ? 0
                                  : reader.GetInt32(reader.GetOrdinal("FileCount"))
                });
            }

            return list;
        }

        public async Task AddOrUpdateAsync(WatchedFolder folder)
        {
            await using var conn = _db.OpenConnection();
            await using var cmd  = conn.CreateCommand();
            // The upsert needs a unique constraint on FolderPath; on conflict only LastScanned and
            // FileCount change, so an existing row keeps its AutoUpdate value.
            cmd.CommandText = @"INSERT INTO WatchedFolders(FolderPath,LastScanned,AutoUpdate,FileCount)
                            VALUES(@fp,@ls,@au,@fc)
                            ON CONFLICT(FolderPath) DO UPDATE SET
                            LastScanned=excluded.LastScanned,
                            FileCount=excluded.FileCount";

            cmd.Parameters.AddWithValue("@fp", folder.FolderPath);
            // Null is turned into DBNull.Value so the column is stored as SQL NULL.
            cmd.Parameters.AddWithValue("@ls", (object?)folder.LastScanned ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@au", folder.AutoUpdate);
            cmd.Parameters.AddWithValue("@fc", folder.FileCount);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAsync(string folderPath)
        {
            await using var conn = _db.OpenConnection();
            await using var cmd  = conn.CreateCommand();
            // A path with no matching row deletes nothing and raises no error.
            cmd.CommandText = "DELETE FROM WatchedFolders WHERE FolderPath=@fp";
            cmd.Parameters.AddWithValue("@fp", folderPath);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
