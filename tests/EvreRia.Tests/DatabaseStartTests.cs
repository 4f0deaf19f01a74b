/*
 * Checks that the three database contexts create their tables, and that a non-public migration
 * rebuilds an older ShotItems table to the current column set. The migration is reached by
 * reflection and run against an in-memory database. Its column names are then compared, in order,
 * with those of a freshly initialized main database.
 */
using System.Reflection;
using EvreRia.Data;
using Microsoft.Data.Sqlite;
using Xunit;

namespace EvreRia.Tests;

public class DatabaseStartTests
{
    [Fact]
    public void Initialize_EnCarpetaVacia_CreaLasTresBasesYSusTablas()
    {
        TestEnvironment.UseTempAppData();
        var main = new DatabaseContext();
        var security = new SecurityDatabaseContext();
        var audit = new AuditDatabaseContext();

        main.Initialize();
        security.Initialize();
        audit.Initialize();
        // Una segunda pasada sobre archivos ya creados no cambia nada ni falla.
        main.Initialize();

        // Tables disposes the connection it receives, so each check opens a new one.
        Assert.Contains("AudioFiles", TestEnvironment.Tables(main.OpenConnection()));
        Assert.Contains("ScheduledEventBitacora", TestEnvironment.Tables(main.OpenConnection()));
        Assert.Contains("Operators", TestEnvironment.Tables(security.OpenConnection()));
        Assert.Contains("AuditLog", TestEnvironment.Tables(audit.OpenConnection()));
    }

    [Fact]
    public void Migracion_ShotItemsSinArtist_QuedaConLasColumnasDelEsquemaActual()
    {
        // Un archivo anterior: ShotItems sin Artist. Migrate_ShotItemsArtistFormat rehace la tabla.
        var old = new SqliteConnection("Data Source=:memory:");
        old.Open();
        using (var cmd = old.CreateCommand())
        {
            // The older schema has no Artist column and holds one row in slot 2.
            cmd.CommandText = "CREATE TABLE ShotPrograms(Id INTEGER PRIMARY KEY);"
                            + "CREATE TABLE ShotItems(Id INTEGER PRIMARY KEY, ProgramId INTEGER, Slot INTEGER, FilePath TEXT, Name TEXT);"
                            + "INSERT INTO ShotPrograms VALUES (1); INSERT INTO ShotItems VALUES (1, 1, 2, '/s/id.wav', 'ID');";
            cmd.ExecuteNonQuery();
        }
        // The target is null because the method is static, and the open connection is its only
        // argument.
        typeof(DatabaseContext).GetMethod("Migrate_ShotItemsArtistFormat", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [old]);

        TestEnvironment.UseTempAppData();
        var main = new DatabaseContext();
        main.Initialize();
        using (var read = old.CreateCommand())
        {
            read.CommandText = "SELECT Name FROM ShotItems WHERE Slot = 2";
            // The existing row must survive the table rebuild.
            Assert.Equal("ID", read.ExecuteScalar());
        }
        // List equality compares the column names position by position, so both the order and the
        // names must match.
        Assert.Equal(Columns(main.OpenConnection()), Columns(old));
    }

    private static List<string> Columns(SqliteConnection conn)
        => TestEnvironment.Tables(conn, "SELECT name FROM pragma_table_info('ShotItems')");
}
