/*
 * Returns the application string resource for a key, or the key itself, formatted with any given
 * arguments.
 */
using System.Windows;

namespace FTPit.Helpers.Localization;

public static class Loc
{
    public static string T(string key, params object[] args)
    {
        var template = Application.Current?.TryFindResource(key) as string ?? key;
        return args is { Length: > 0 }
            ? string.Format(template, args)
            : template;
    }
}
