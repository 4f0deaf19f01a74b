using EvreRia.Data;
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

        Assert.Contains("AudioFiles", TestEnvironment.Tables(main.OpenConnection()));
        Assert.Contains("ScheduledEventBitacora", TestEnvironment.Tables(main.OpenConnection()));
        Assert.Contains("Operators", TestEnvironment.Tables(security.OpenConnection()));
        Assert.Contains("AuditLog", TestEnvironment.Tables(audit.OpenConnection()));
    }
}
