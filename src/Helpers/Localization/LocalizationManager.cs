/*
 * Switches the app's merged string dictionary by language: only "en" selects English, any other
 * value loads the Italian file, and the dictionary added last time is removed first.
 */
using System;
using System.Windows;

namespace FTPit.Helpers.Localization;

public static class LocalizationManager
{
    /// <summary>
    /// The one dictionary this class merged, so calls replace it rather than stack.
    /// </summary>
    private static ResourceDictionary? _current;

    public static void Apply(string language)
    {
        var normalized = language == "en" ? "en" : "it";
        var uri = new Uri($"Helpers/Localization/Strings.{normalized}.xaml", UriKind.Relative);
        var dictionary = new ResourceDictionary { Source = uri };
        var appResources = Application.Current.Resources;

        if (_current is not null)
        {
            appResources.MergedDictionaries.Remove(_current);
        }

        appResources.MergedDictionaries.Add(dictionary);
        _current = dictionary;
    }
}
