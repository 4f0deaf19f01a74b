/*
 * Cómo se aplica un cambio de carpeta raíz en Preferencias.
 */
namespace EvreRia.ViewModels;

public enum MigrationMode
{
    /// <summary>Mueve los archivos y actualiza las rutas del índice.</summary>
    MoveFiles,
    /// <summary>Solo actualiza las rutas del índice hacia la carpeta nueva.</summary>
    PointOnly,
    /// <summary>Solo cambia el nombre guardado.</summary>
    UpdateIndexOnly,
    /// <summary>Empieza con la carpeta nueva sin tocar el índice.</summary>
    StartFresh,
}
