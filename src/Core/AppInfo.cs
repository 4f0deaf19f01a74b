namespace EvreRia.Core;

/// <summary>Datos del programa que se muestran (título, splash, registro de fallos).</summary>
public static class AppInfo
{
    /// <summary>Versión del ensamblado en la forma mayor.menor.revisión.</summary>
    public static string DisplayVersion { get; } =
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
