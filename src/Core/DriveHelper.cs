/*
 * Qué unidades sirven para las carpetas de audio: fijas o extraíbles, listas, y carpetas escribibles.
 */
using System.IO;

namespace EvreRia.Core;

public static class DriveHelper
{
    public static bool IsUsable(DriveInfo d)
    {
        try { return d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable; }
        catch { return false; }
    }

    public static bool CanWriteToFolder(string path)
    {
        try
        {
            string probe = Path.Combine(path, ".evreria_write_test");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }
}
