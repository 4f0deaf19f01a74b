/*
 * Estado de un archivo de la biblioteca frente al índice: indexado, pendiente de leer sus
 * metadatos o ausente del disco.
 */
namespace EvreRia.Data.Models;

public enum FileIndexState
{
    Indexed,
    Pending,
    Missing
}
