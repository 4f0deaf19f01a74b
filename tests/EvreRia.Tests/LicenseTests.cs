/*
 * Drives LicenseService against a local license server reached through the configured URL, and
 * feeds the signature verifier input that must fail. Servicio sets the server URL in the settings
 * before building the service.
 */
using EvreRia.Core;
using EvreRia.Core.Licensing;
using Xunit;

namespace EvreRia.Tests;

/// <summary>
/// Contra el servidor de licencias sustituto que arranca .ci/run (stubs/licencia/servidor.py en
/// 127.0.0.1:18080), que rechaza toda petición.
/// </summary>
public class LicenseTests
{
    private static LicenseService Servicio()
    {
        TestEnvironment.UseTempAppData();
        var settings = new AppSettingsService();
        settings.Settings.LicenseServerUrl = "http://127.0.0.1:18080";
        return new LicenseService(settings);
    }

    [Fact]
    public async Task SinLicencia_ElServidorRechaza_YElEstadoQuedaBloqueado()
    {
        var lic = Servicio();

        // A rejected login must report failure, leave no pending installation, and mention
        // licencia in its error.
        var login = await lic.IniciarSesionAsync(new DatosLogin { Email = "a@b.c", Password = "x", NombreEquipo = "PC" });
        Assert.False(login.Exito);
        Assert.False(lic.TieneInstalacionPendiente);
        Assert.Contains("licencia", login.MensajeError);

        var validar = await lic.ValidarAsync(CancellationToken.None);
        Assert.False(validar.Exito);
        // After validation fails, evaluating the offline grace period must leave the state
        // Bloqueada with no remaining days.
        lic.EvaluarGraciaOffline();
        Assert.Equal(LicenseState.Bloqueada, lic.CurrentState);
        Assert.Null(lic.DiasRestantes);
    }

    [Fact]
    public void Verificador_RechazaFirmaAlterada()
    {
        // A well-formed base64 signature that does not match the payload is rejected, and so is a
        // string that is not base64 at all.
        var firma = Convert.ToBase64String(new byte[256]);
        Assert.False(LicenseSignatureVerifier.Verificar("{\"estado\":\"activa\"}", firma));
        Assert.False(LicenseSignatureVerifier.Verificar("{\"estado\":\"activa\"}", "no-es-base64"));
    }
}
