/*
 * El operador que inició sesión y lo que su rol le permite. Login y Logout quedan en la auditoría
 * una vez que App adjunta el AuditService; un login anterior se registra al adjuntarlo.
 */
using EvreRia.Data.Models;

namespace EvreRia.Core;

public class OperatorSession
{
    private AuditService? _audit;

    public Operator? CurrentOperator { get; private set; }
    public bool IsLoggedIn => CurrentOperator != null;

    /// <summary>Administradores y SuperAdmin gestionan operadores.</summary>
    public bool CanManageOperators => CurrentOperator?.Role is OperatorRole.SuperAdmin or OperatorRole.Admin;

    public void AttachAuditService(AuditService audit)
    {
        _audit = audit;
        // El login del arranque ocurre antes de que App cree la auditoría: queda registrado al adjuntarla.
        if (CurrentOperator != null)
            _audit.Log(AuditCategory.Operator, AuditEvent.OperatorLogin, CurrentOperator.EffectiveName);
    }

    public void Login(Operator op)
    {
        CurrentOperator = op;
        _audit?.Log(AuditCategory.Operator, AuditEvent.OperatorLogin, op.EffectiveName);
    }

    public void Logout()
    {
        if (CurrentOperator == null) return;
        _audit?.Log(AuditCategory.Operator, AuditEvent.OperatorLogout, CurrentOperator.EffectiveName);
        CurrentOperator = null;
    }
}
