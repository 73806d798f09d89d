using Microsoft.Maui.ApplicationModel;

namespace RestaurantPosMAUI.Helpers;

/// <summary>
/// Thin wrappers over MAUI AppInfo, read on every access.
/// </summary>
public static class AppVersionInfo
{
    /// <summary>
    /// Versión visible para el usuario.
    /// </summary>
    public static string Current => AppInfo.Current.VersionString;

    /// <summary>
    /// Número de build del paquete actual.
    /// </summary>
    public static string Build => AppInfo.Current.BuildString;
}
