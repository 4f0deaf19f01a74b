/*
 * Describes an operator account with a password hash and an access role. It derives a Spanish role
 * label, a role icon and the name to show.
 */
using System;

namespace EvreRia.Data.Models;

/// <summary>
/// Representa un operador del sistema con rol de acceso.
/// </summary>
public class Operator
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public OperatorRole Role { get; set; } = OperatorRole.Basic;
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Defaults to the moment of construction in UTC, written in round-trip ISO 8601 form through
    /// the "o" format.
    /// </summary>
    public string? CreatedAt { get; set; } = DateTime.UtcNow.ToString("o");
    /// <summary>
    /// Starts empty, so EffectiveName falls back to Username until a non-blank display name is set.
    /// </summary>
    public string? DisplayName { get; set; } = string.Empty;

    /// <summary>Etiqueta legible del rol.</summary>
    public string RoleLabel => Role switch
    {
        OperatorRole.SuperAdmin => "Super Admin",
        OperatorRole.Admin => "Administrador",
        OperatorRole.Operator => "Operador",
        OperatorRole.Basic => "Básico",
        _ => Role.ToString()
    };

    /// <summary>Ícono según el rol.</summary>
    public string RoleIcon => Role switch
    {
        OperatorRole.SuperAdmin => "👑",
        OperatorRole.Admin => "🔑",
        OperatorRole.Operator => "🎙",
        OperatorRole.Basic => "👁",
        _ => "👤"
    };

    /// <summary>Nombre a mostrar (DisplayName o Username).</summary>
    public string EffectiveName => string.IsNullOrWhiteSpace(DisplayName) ? Username : DisplayName;
}
