/*
 * Runs the first-run licence flow in one window with three panels. The login phase signs in
 * against the licence service. The expired panel offers a purchase page or limited continuation.
 * The validation phase appears instead when the service reports a pending installation. Each
 * handler collapses one panel and shows the next. Every successful path runs
 * AsegurarOperadorLocalAsync, which creates a SuperAdmin operator and signs it into the session,
 * then closes with DialogResult true. Cancel, defer, account removal and failed validation close
 * with false.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvreRia.Core.Licensing;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.Views.Dialogs;

public partial class FirstRunSetupDialog : Window
{
    private readonly OperatorsRepository _repo;
    private readonly Core.OperatorSession _session;
    private readonly LicenseService _license;
    /// <summary>
    /// Non-null only while a ValidarAsync call is running, so the wait-cancel button has a token to
    /// signal; it is disposed and cleared in that call's finally block.
    /// </summary>
    private CancellationTokenSource? _ctsValidacion;

    public FirstRunSetupDialog(
        OperatorsRepository repo,
        Core.OperatorSession session,
        LicenseService license)
    {
        InitializeComponent();
        _repo     = repo;
        _session  = session;
        _license  = license;

        // Si hay un contexto pendiente de instalación, mostrar directamente la fase de validación.
        if (_license.TieneInstalacionPendiente)
        {
            // All three panels start collapsed in the XAML, so exactly one must be made visible
            // here or the window shows nothing.
            MostrarFaseValidacion();
        }
        else
        {
            PanelLogin.Visibility = Visibility.Visible;
            TxtEmail.Focus();
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    // FASE 0 — Login + activación
    // ══════════════════════════════════════════════════════════════════════════

    private void OnAbrirRegistroWebClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the registration page in the default browser; UseShellExecute is required for
            // a URL to be handed to the shell. A launch failure is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.licencias.example/EvreRia/registro/registro_web.php") { UseShellExecute = true });
        }
        catch { }
    }

    private void OnCancelarLoginClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void OnAceptarLoginClick(object sender, RoutedEventArgs e)
    {
        // Clears any error left from a previous attempt before validating again.
        TxtErrorLogin.Visibility = Visibility.Collapsed;

        var email    = TxtEmail.Text.Trim();
        var password = TxtPassword.Password;

        if (string.IsNullOrWhiteSpace(email)
            || !System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            MostrarErrorLogin("Correo inválido.");
            return;
        }
        if (string.IsNullOrEmpty(password))
        {
            MostrarErrorLogin("Ingresa tu contraseña.");
            return;
        }

        // Disabled during the request to block a second submission; the finally block restores it
        // on every exit, including the early returns.
        BtnAceptarLogin.IsEnabled         = false;
        BarraProgresoLogin.Visibility     = Visibility.Visible;

        try
        {
            var datos = new DatosLogin
            {
                Email         = email,
                Password      = password,
                NombreEquipo  = Environment.MachineName,
            };

            // ConfigureAwait(true) keeps the continuation on the UI thread, which the control
            // updates below require.
            var resultado = await _license.IniciarSesionAsync(datos).ConfigureAwait(true);

            if (!resultado.Exito)
            {
                MostrarErrorLogin(resultado.MensajeError ?? "No se pudo iniciar sesión. Verifica tu correo y contraseña.");
                return;
            }

            // A successful result is taken to carry a payload; a null here would reach the generic
            // catch below.
            var payload = resultado.Payload!;

            // Sesión activa y vigente → entrar directo sin pasar por la fase de validación
            var sesionVigente = payload.dias_restantes > 0
                && payload.machine_match
                && payload.estado is "trial" or "activa" or "restringida";

            // All three conditions must hold, e.g. dias_restantes 5, machine_match true, estado
            // "activa" enters directly, while dias_restantes 0 with the same values shows the
            // expired panel.
            if (sesionVigente)
            {
                await AsegurarOperadorLocalAsync().ConfigureAwait(true);
                DialogResult = true;
                Close();
            }
            else
            {
                // Caducada / equipo no registrado → mostrar el mensaje del servidor y las opciones
                TxtMensajeCaducada.Text = payload.mensaje
                    ?? "Tu periodo de prueba o licencia venció. Adquiere una licencia para continuar sin restricciones, o continúa con acceso limitado.";
                PanelLogin.Visibility    = Visibility.Collapsed;
                PanelCaducada.Visibility = Visibility.Visible;
            }

            return;
        }
        catch (HttpRequestException)
        {
            MostrarErrorLogin("No se pudo enlazar con el sistema de licencias. Verifica tu conexión a internet o intenta más tarde.");
            return;
        }
        catch (TaskCanceledException)
        {
            // Also catches a request timeout, which HttpClient reports as TaskCanceledException.
            MostrarErrorLogin("El sistema de licencias tardó demasiado en responder. Verifica tu conexión e intenta de nuevo.");
            return;
        }
        catch (Exception ex)
        {
            MostrarErrorLogin("No se pudo iniciar sesión: " + ex.Message);
            return;
        }
        finally
        {
            BtnAceptarLogin.IsEnabled     = true;
            BarraProgresoLogin.Visibility = Visibility.Collapsed;
        }
    }

    private void MostrarErrorLogin(string msg)
    {
        TxtErrorLogin.Text       = msg;
        TxtErrorLogin.Visibility = Visibility.Visible;
    }

    private void OnAdquirirLicenciaClick(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.licencias.example/EvreRia/registro/index.php") { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Ends the dialog with true exactly like a valid session, after ensuring the local operator
    /// exists.
    /// </summary>
    private async void OnContinuarConRestriccionesClick(object sender, RoutedEventArgs e)
    {
        await AsegurarOperadorLocalAsync().ConfigureAwait(true);
        DialogResult = true;
        Close();
    }

    // ══════════════════════════════════════════════════════════════════════════
    // FASE 1 — Validación de la licencia
    // ══════════════════════════════════════════════════════════════════════════

    private void MostrarFaseValidacion(string? mensajeInicial = null)
    {
        PanelLogin.Visibility      = Visibility.Collapsed;
        PanelCaducada.Visibility   = Visibility.Collapsed;
        PanelValidacion.Visibility = Visibility.Visible;
        // An explicit message wins; otherwise the text depends on whether the service's current
        // state is Vencida.
        TxtEstadoValidacion.Text   = mensajeInicial
            ?? (_license.CurrentState == LicenseState.Vencida
                ? "Tu periodo de prueba o licencia venció. Continúa con la validación para ver tus opciones."
                : "Valida tu licencia para entrar a EvreRia.");
    }

    private async void OnContinuarValidacionClick(object sender, RoutedEventArgs e)
    {
        PanelBotonesValidacion.IsEnabled = false;
        BarraProgreso.Visibility         = Visibility.Visible;
        TxtEsperando.Visibility          = Visibility.Visible;
        BtnCancelarEspera.Visibility     = Visibility.Visible;

        // The source cancels itself after 60 seconds, and the wait-cancel button can cancel it
        // sooner.
        _ctsValidacion = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            var resultado = await _license.ValidarAsync(_ctsValidacion.Token).ConfigureAwait(true);

            if (!resultado.Exito)
            {
                // Returning here leaves the panel open and, through finally, re-enables the
                // buttons so the user can retry.
                TxtEstadoValidacion.Text = resultado.MensajeError
                    ?? "No se pudo validar. Revisa tu internet o si el firewall está bloqueando la app.";
                return;
            }

            var payload = resultado.Payload!;

            if (payload.dias_restantes > 0 && payload.machine_match && payload.estado is "trial" or "activa" or "restringida")
            {
                await AsegurarOperadorLocalAsync().ConfigureAwait(true);
                DialogResult = true;
                Close();
            }
            else
            {
                // The purchase URL is preferred over the transfer URL. When both are null the box
                // offers only OK and nothing is opened.
                var urlAccion = payload.url_compra ?? payload.url_transferencia;
                var abrir = MessageBox.Show(this,
                    (payload.mensaje ?? "Tu licencia no está activa en este equipo.")
                    + (urlAccion != null ? "\n\n¿Abrir la página correspondiente ahora?" : ""),
                    "EvreRia",
                    urlAccion != null ? MessageBoxButton.YesNo : MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                if (urlAccion != null && abrir == MessageBoxResult.Yes)
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(urlAccion) { UseShellExecute = true });
                    }
                    catch { }
                }

                // The dialog closes with false whether or not the page was opened.
                DialogResult = false;
                Close();
            }
        }
        finally
        {
            // Clearing the field makes a late click on the wait-cancel button do nothing.
            _ctsValidacion?.Dispose();
            _ctsValidacion = null;
            PanelBotonesValidacion.IsEnabled = true;
            BarraProgreso.Visibility         = Visibility.Collapsed;
            TxtEsperando.Visibility          = Visibility.Collapsed;
            BtnCancelarEspera.Visibility     = Visibility.Collapsed;
        }
    }

    private void OnCancelarEsperaClick(object sender, RoutedEventArgs e)
    {
        // Signals the token passed to ValidarAsync; with no validation running the field is null
        // and nothing happens.
        _ctsValidacion?.Cancel();
    }

    /// <summary>Crea el operador SuperAdmin local si aún no existe e inicia su sesión.</summary>
    private async Task AsegurarOperadorLocalAsync()
    {
        // Any existing operator means setup already happened, so nothing is created and the
        // session is left untouched.
        if (await _repo.AnyAsync()) return;
        // Username priority is the licence holder's nick, then the trimmed email, then "admin". On
        // the path that opens straight into validation the login fields are empty, so the later
        // fallbacks apply.
        var username = !string.IsNullOrEmpty(_license.NickTitular)
            ? _license.NickTitular
            : (!string.IsNullOrEmpty(TxtEmail?.Text) ? TxtEmail.Text.Trim() : "admin");
        // Without a typed password a random 32-character hex GUID is used, so nobody knows that
        // operator's password.
        var password = !string.IsNullOrEmpty(TxtPassword?.Password) ? TxtPassword.Password : Guid.NewGuid().ToString("N");
        await _repo.CreateAsync(username, username, password, OperatorRole.SuperAdmin).ConfigureAwait(true);
        // Authenticating with the credentials just stored yields the operator record to log in;
        // the session starts only if that returns one.
        var op = await _repo.AuthenticateAsync(username, password).ConfigureAwait(true);
        if (op != null) _session.Login(op);
    }

    private void OnValidarDespuesClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>Cancela la validación tras pedir confirmación.</summary>
    private async void OnCancelarValidacionClick(object sender, RoutedEventArgs e)
    {
        // No is the default button, so pressing Enter does not confirm the account removal.
        var confirmar = MessageBox.Show(this,
            "Esto eliminará tu cuenta y equipo registrados en el servidor. Tendrás que registrarte de nuevo para volver a usar la app. ¿Continuar?",
            "Cancelar validación",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirmar != MessageBoxResult.Yes) return;

        PanelBotonesValidacion.IsEnabled = false;
        try
        {
            await _license.CancelarValidacionAsync().ConfigureAwait(true);
        }
        catch { }
        finally
        {
            PanelBotonesValidacion.IsEnabled = true;
        }

        // Closes with false even if the server call failed, since its exception is discarded
        // above.
        DialogResult = false;
        Close();
    }
}
