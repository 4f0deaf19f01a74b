/*
 * Estados de la licencia que muestra RelojViewModel. Restringida, Vencida, Bloqueada y
 * Desvinculada bloquean la edición; Desvinculada además cierra la app.
 */
namespace EvreRia.Core.Licensing;

public enum LicenseState
{
    /// <summary>Sin validación firmada válida (o la gracia sin conexión ya pasó).</summary>
    Bloqueada,
    Trial,
    Activa,
    Restringida,
    Vencida,
    /// <summary>El servidor no respondió y la última validación exitosa sigue dentro de la gracia.</summary>
    SinConexionGracia,
    Desvinculada,
}
