// Stand-in for ControlzEx, written from FTPit's callers only.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    /// <summary>
    /// Mette nelle risorse dell'applicazione i pennelli del tema scelto
    /// ("Base.Accento", es. "Dark.Steel"), letti da Themes/Generic.xaml di Fluent.
    /// </summary>
    public class ThemeManager
    {
        public static ThemeManager Current { get; } = new ThemeManager();

        private static readonly Dictionary<string, Color> Accents = new Dictionary<string, Color>
        {
            ["Blue"]  = Color.FromRgb(0x00, 0x78, 0xD7),
            ["Steel"] = Color.FromRgb(0x64, 0x76, 0x87),
        };

        /// <summary>Applica base (Dark o Light) e accento; highContrast non è usato.</summary>
        public void ChangeTheme(Application app, string themeName, bool highContrast)
        {
            var parts = (themeName ?? "").Split('.');
            bool dark = parts[0] == "Dark";
            if (parts.Length < 2 || !Accents.TryGetValue(parts[1], out var accent))
                accent = Accents["Blue"];

            Set(app, "Ribbon.Brushes.Accent", accent);
            Set(app, "Ribbon.Brushes.WindowBackground", dark ? Color.FromRgb(0x25, 0x25, 0x26) : Colors.White);
            Set(app, "Ribbon.Brushes.Background", dark ? Color.FromRgb(0x2D, 0x2D, 0x30) : Color.FromRgb(0xF3, 0xF3, 0xF3));
            Set(app, "Ribbon.Brushes.Foreground", dark ? Color.FromRgb(0xF0, 0xF0, 0xF0) : Color.FromRgb(0x22, 0x22, 0x22));
            Set(app, "Ribbon.Brushes.Border", dark ? Color.FromRgb(0x3F, 0x3F, 0x46) : Color.FromRgb(0xD5, 0xD5, 0xD5));
            Set(app, "Ribbon.Brushes.Hover", dark
                ? Color.FromArgb(0x40, accent.R, accent.G, accent.B)
                : Color.FromArgb(0x26, accent.R, accent.G, accent.B));
        }

        private static void Set(Application app, string key, Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            app.Resources[key] = brush;
        }
    }
}
