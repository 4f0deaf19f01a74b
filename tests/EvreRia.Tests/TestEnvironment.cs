using Microsoft.Data.Sqlite;
using Xunit;

// Todas las pruebas comparten la carpeta de datos (y sus bases): dos Initialize a la vez sobre el
// mismo archivo agregarían la misma columna dos veces, así que las clases no corren en paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvreRia.Tests;

/// <summary>
/// Apunta la carpeta de datos de la aplicación (XDG_CONFIG_HOME en Linux) a una carpeta temporal
/// vacía, la misma para todo el proceso de pruebas.
/// </summary>
public static class TestEnvironment
{
    private static readonly object Gate = new();
    private static string? _root;

    public static string UseTempAppData()
    {
        lock (Gate)
        {
            if (_root == null)
            {
                _root = Path.Combine(Path.GetTempPath(), "evreria-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(_root);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
            }
            return _root;
        }
    }

    /// <summary>Los nombres que devuelve la consulta (por omisión, las tablas), cerrando la conexión.</summary>
    public static List<string> Tables(SqliteConnection conn, string query = "SELECT name FROM sqlite_master WHERE type='table'")
    {
        using (conn)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = query;
            using var r = cmd.ExecuteReader();
            var names = new List<string>();
            while (r.Read()) names.Add(r.GetString(0));
            return names;
        }
    }
}
