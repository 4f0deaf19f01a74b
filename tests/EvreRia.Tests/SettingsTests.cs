/*
 * Values saved through one AppSettingsService must be read back by a second instance built
 * afterwards, just as the next app start would read them.
 */
using EvreRia.Core;
using Xunit;

namespace EvreRia.Tests;

public class SettingsTests
{
    [Fact]
    public void Save_ElSiguienteInicioLeeLoGuardado()
    {
        TestEnvironment.UseTempAppData();
        var first = new AppSettingsService();
        first.Settings.MasterBus.DeviceId = "salida-2";
        first.Settings.Streaming.IcecastMount = "/radio";
        first.Save();

        var next = new AppSettingsService();
        Assert.Equal("salida-2", next.Settings.MasterBus.DeviceId);
        Assert.Equal("/radio", next.Settings.Streaming.IcecastMount);
    }
}
