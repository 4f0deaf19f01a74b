/*
 * Shows the operator login bound to LoginViewModel. On load it fills the username list and
 * preselects a sole operator. The password is read from the PasswordBox and passed as the login
 * command's parameter. The view model ends the dialog through the CloseSuccess callback. When
 * canCancel is false, closing is blocked until that callback sets DialogResult true.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace EvreRia.Views.Dialogs;

public partial class LoginDialog : Window
{
    private ViewModels.LoginViewModel Vm => (ViewModels.LoginViewModel)DataContext;

    /// <summary>
    /// False cuando el diálogo no puede cancelarse; en ese caso no se permite cerrarlo sin iniciar sesión.
    /// </summary>
    public bool CanCancel { get; }

    public LoginDialog(ViewModels.LoginViewModel vm, bool canCancel = true)
    {
        InitializeComponent();
        DataContext = vm;
        CanCancel  = canCancel;

        // Sets DialogResult to true before closing, which lets OnWindowClosing allow the close
        // even when cancelling is disabled.
        vm.CloseSuccess = () =>
        {
            DialogResult = true;
            Close();
        };

        Loaded += async (_, _) =>
        {
            BtnCancel.Visibility = canCancel ? Visibility.Visible : Visibility.Collapsed;
            // The names must be loaded before the selection logic below reads Usernames.Count.
            await Vm.LoadUsernamesAsync();

            // Si solo hay un operador, preseleccionarlo y dar foco a la contraseña
            if (Vm.Usernames.Count == 1)
            {
                // Setting the index raises SelectionChanged, so OnUsernameSelected copies the name
                // into the view model and moves focus to the password.
                CboUsername.SelectedIndex = 0;
            }
            else
            {
                CboUsername.Focus();
            }
        };

        // Si el diálogo no puede cancelarse, impedir el cierre sin iniciar sesión
        Closing += OnWindowClosing;
    }

    private void OnWindowClosing(object sender, CancelEventArgs e)
    {
        // A close is allowed after a successful login or whenever cancelling is permitted;
        // otherwise it is cancelled.
        if (DialogResult == true || CanCancel) return;
        // No se puede cancelar: cancelar el cierre, forzando al usuario a iniciar sesión
        e.Cancel = true;
    }

    private void OnUsernameSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (CboUsername.SelectedItem is string selected)
        {
            Vm.Username = selected;
            TxtPassword.Focus();
        }
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // The PasswordBox value is not data-bound, so it is passed to the command directly.
            Vm.LoginCommand.ExecuteAsync(TxtPassword.Password);
        }
    }

    private void OnLoginClick(object sender, RoutedEventArgs e)
        => Vm.LoginCommand.ExecuteAsync(TxtPassword.Password);

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
