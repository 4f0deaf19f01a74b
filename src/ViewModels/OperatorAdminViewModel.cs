/*
 * Backs an operator administration screen whose commands validate form input, call the operators
 * repository to create, delete, activate or deactivate, or re-password an account, and report the
 * outcome in StatusText. After a create, delete or toggle, the Operators collection is cleared and
 * refilled from the repository rather than edited in place. Commands that act on an existing
 * account read SelectedOperator and do nothing when it is null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreRia.Core;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels;

public partial class OperatorAdminViewModel : ObservableObject
{
    private readonly OperatorsRepository _repo;
    private readonly OperatorSession     _session;

    /// <summary>
    /// Evaluated on each access by delegating to the session; nothing is cached here.
    /// </summary>
    public bool CanManageOperators => _session.CanManageOperators;

    public ObservableCollection<Operator> Operators { get; } = new();

    public IReadOnlyList<OperatorRole> AvailableRoles { get; } =
        new[] { OperatorRole.Admin, OperatorRole.Operator, OperatorRole.Basic };

    [ObservableProperty] private Operator? _selectedOperator;
    [ObservableProperty] private string    _newUsername    = string.Empty;
    [ObservableProperty] private string    _newDisplayName = string.Empty;
    [ObservableProperty] private string    _newPassword    = string.Empty;
    [ObservableProperty] private string    _newPassword2   = string.Empty;
    [ObservableProperty] private OperatorRole _newRole     = OperatorRole.Operator;
    [ObservableProperty] private string    _statusText     = "Listo";

    public OperatorAdminViewModel(OperatorsRepository repo, OperatorSession session)
    {
        _repo    = repo;
        _session = session;
        // Starts the first load without awaiting it, so Operators may still be empty when
        // construction returns.
        LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Clearing before refilling makes repeated loads replace the list instead of appending
        // duplicates.
        Operators.Clear();
        foreach (var u in await _repo.GetAllAsync())
            Operators.Add(u);
        StatusText = $"{Operators.Count} operador(es)";
    }

    [RelayCommand]
    public async Task CreateOperatorAsync()
    {
        if (string.IsNullOrWhiteSpace(NewUsername)) { StatusText = "El nombre de usuario es requerido."; return; }
        // Mismatch is checked before length, so "abc" against "abd" reports a mismatch, not a
        // too-short password.
        if (NewPassword != NewPassword2)            { StatusText = "Las contraseñas no coinciden."; return; }
        if (NewPassword.Length < 6)                 { StatusText = "La contraseña debe tener al menos 6 caracteres."; return; }

        try
        {
            await _repo.CreateAsync(NewUsername.Trim(), NewDisplayName.Trim(), NewPassword, NewRole);
            // Only the text fields are reset; NewRole keeps its last choice for the next entry.
            NewUsername = NewDisplayName = NewPassword = NewPassword2 = string.Empty;
            await LoadAsync();
            // LoadAsync overwrites StatusText with the count, so the success message must be set
            // after it.
            StatusText = "Operador creado.";
        }
        catch (Exception ex) { StatusText = "Error: " + ex.Message; }
    }

    [RelayCommand]
    public async Task DeleteOperatorAsync()
    {
        if (SelectedOperator == null) return;
        if (SelectedOperator.Role == OperatorRole.SuperAdmin)
        { StatusText = "No se puede eliminar al SuperAdmin."; return; }
        await _repo.DeleteAsync(SelectedOperator.Id);
        await LoadAsync();
        StatusText = "Operador eliminado.";
    }

    [RelayCommand]
    public async Task ToggleActiveAsync()
    {
        if (SelectedOperator == null) return;
        if (SelectedOperator.Role == OperatorRole.SuperAdmin)
        { StatusText = "No se puede desactivar al SuperAdmin."; return; }
        // Resends the current display name and role unchanged so that only IsActive flips.
        await _repo.UpdateAsync(SelectedOperator.Id,
            SelectedOperator.DisplayName, SelectedOperator.Role, !SelectedOperator.IsActive);
        await LoadAsync();
    }

    [RelayCommand]
    public async Task ChangePasswordAsync(string? newPass)
    {
        if (SelectedOperator == null) return;
        // Length counts characters: "abc12" (5) is rejected and "abc123" (6) passes; the list is
        // not reloaded afterwards.
        if (string.IsNullOrEmpty(newPass) || newPass.Length < 6)
        { StatusText = "La nueva contraseña debe tener al menos 6 caracteres."; return; }
        await _repo.ChangePasswordAsync(SelectedOperator.Id, newPass);
        StatusText = "Contraseña actualizada.";
    }
}
