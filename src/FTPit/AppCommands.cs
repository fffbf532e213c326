using System.Windows.Input;

namespace FTPit;

/// <summary>
/// Routed UI commands shared across the application's windows.
/// </summary>
public static class AppCommands
{
    /// <summary>Copy a share link.</summary>
    public static readonly RoutedUICommand CopyShareLink = new(
        "Copia link di condivisione", nameof(CopyShareLink), typeof(AppCommands));

    /// <summary>Rename an item.</summary>
    public static readonly RoutedUICommand Rename = new(
        "Rinomina", nameof(Rename), typeof(AppCommands));

    /// <summary>Open a share link.</summary>
    public static readonly RoutedUICommand OpenShareLink = new(
        "Apri link di condivisione", nameof(OpenShareLink), typeof(AppCommands));

    /// <summary>Open an item in the editor.</summary>
    public static readonly RoutedUICommand OpenInEditor = new(
        "Apri nell'editor", nameof(OpenInEditor), typeof(AppCommands));
}
