/*
 * Administración de operadores. Las contraseñas van de los PasswordBox al view model por código,
 * porque PasswordBox no admite binding; se vacían cuando el view model las limpia al crear.
 */
using System.Windows;
using EvreRia.ViewModels;

namespace EvreRia.Views.Dialogs;

public partial class OperatorAdminWindow : Window
{
    private readonly OperatorAdminViewModel _vm;

    public OperatorAdminWindow(OperatorAdminViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OperatorAdminViewModel.NewPassword) && vm.NewPassword.Length == 0)
            {
                TxtPassword.Clear();
                TxtPassword2.Clear();
            }
        };
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.NewPassword = TxtPassword.Password;
        _vm.NewPassword2 = TxtPassword2.Password;
    }

    private void OnChangePasswordClick(object sender, RoutedEventArgs e)
    {
        _vm.ChangePasswordCommand.Execute(TxtNewPassword.Password);
        TxtNewPassword.Clear();
    }
}
