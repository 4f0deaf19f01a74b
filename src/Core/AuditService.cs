/*
 * Escribe eventos en audit.db a nombre del operador de la sesión. Log no espera la escritura:
 * AuditLogRepository la hace en un hilo del pool.
 */
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.Core;

public class AuditService
{
    private readonly AuditLogRepository _repo;
    private readonly OperatorSession _session;

    public AuditService(AuditLogRepository repo, OperatorSession session)
    {
        _repo = repo;
        _session = session;
    }

    public Task Log(AuditCategory category, AuditEvent ev, string details, string? extra = null)
    {
        var op = _session.CurrentOperator;
        return _repo.InsertAsync(new AuditLog
        {
            Timestamp = DateTime.Now,
            Category = category,
            Event = ev,
            OperatorId = op?.Id ?? 0,
            OperatorName = op?.EffectiveName ?? string.Empty,
            Details = details,
            Extra = extra ?? string.Empty,
        });
    }
}
