/*
 * Backs a sign-in form. LoadUsernamesAsync fills Usernames with the names of active operators, and
 * the generated LoginCommand passes the password to LoginAsync. LoginAsync checks the input and
 * authenticates the trimmed username. It then either sets ErrorMessage or stores the operator in
 * the shared session and invokes CloseSuccess. IsBusy stays true while authentication runs.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreRia.Core;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        private readonly OperatorsRepository _repo;
        private readonly OperatorSession _session;

        [ObservableProperty] private string _username = string.Empty;
        [ObservableProperty] private string _errorMessage = string.Empty;
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private List<string> _usernames = new();

        /// <summary>Callback que se invoca cuando el login es exitoso.</summary>
        public System.Action? CloseSuccess { get; set; }

        public LoginViewModel(OperatorsRepository repo, OperatorSession session)
        {
            _repo    = repo;
            _session = session;
        }

        /// <summary>Carga la lista de usernames activos al abrir la ventana.</summary>
        public async System.Threading.Tasks.Task LoadUsernamesAsync()
        {
            var ops = await _repo.GetAllAsync();
            // Inactive accounts are filtered out, and assigning a new list raises the change
            // notification.
            Usernames = [.. ops.Where(o => o.IsActive).Select(o => o.Username)];
        }

        [RelayCommand]
        public async System.Threading.Tasks.Task LoginAsync(string? password)
        {
            // Cleared first so a message from an earlier attempt does not linger.
            ErrorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(Username))
            {
                ErrorMessage = "Ingresa el nombre de usuario.";
                return;
            }
            // Only a null or empty password is rejected, so a password of spaces still reaches
            // authentication.
            if (string.IsNullOrEmpty(password))
            {
                ErrorMessage = "Ingresa la contraseña.";
                return;
            }

            IsBusy = true;
            try
            {
                // Only the username is trimmed; the password is sent exactly as typed.
                var op = await _repo.AuthenticateAsync(Username.Trim(), password);
                if (op == null)
                {
                    ErrorMessage = "Usuario o contraseña incorrectos.";
                    return;
                }

                _session.Login(op);
                CloseSuccess?.Invoke();
            }
            finally
            {
                // Also runs on the wrong-credentials return and when authentication throws.
                IsBusy = false;
            }
        }
    }
}
