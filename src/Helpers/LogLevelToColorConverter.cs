/*
 * Maps a log-level string to a brush for one-way WPF bindings, and builds a new SolidColorBrush on
 * every call.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;

namespace FTPit.Helpers
{
    public class LogLevelToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-string value becomes null here, and the switch sends it to the grey
            // default.
            var level = value as string;
            // Matching is exact and case-sensitive, so "info" or "Warn" also fall through to grey.
            switch (level)
            {
                case "UP":
                    return new SolidColorBrush(Color.FromRgb(21, 101, 192));   // blu
                case "DOWN":
                    return new SolidColorBrush(Color.FromRgb(27, 94, 32));     // verde
                case "DEL":
                    return new SolidColorBrush(Color.FromRgb(183, 28, 28));    // rosso
                // ERR and ERROR share the same red as DEL, so deletions and errors look alike.
                case "ERR":
                case "ERROR":
                    return new SolidColorBrush(Color.FromRgb(183, 28, 28));    // rosso
                case "MOVE":
                    return new SolidColorBrush(Color.FromRgb(230, 92, 0));     // arancio
                case "WARN":
                    return new SolidColorBrush(Color.FromRgb(249, 168, 37));   // ambra
                case "DEBUG":
                    return new SolidColorBrush(Color.FromRgb(136, 68, 187)); // viola medio
                case "INFO":
                default:
                    return new SolidColorBrush(Color.FromRgb(85, 85, 85));     // grigio
            }
        }

        /// <summary>
        /// Converting back always throws, so only one-way bindings can use this converter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
