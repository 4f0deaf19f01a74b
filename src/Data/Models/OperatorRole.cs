/*
 * Roles de acceso de un operador.
 */
namespace EvreRia.Data.Models;

/// <summary>Rol de acceso.</summary>
public enum OperatorRole { SuperAdmin, Admin, Operator, Basic }
