using FTPit.Helpers.Localization;
using FTPit.Models;
using FTPit.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ControlzEx.Theming;

namespace FTPit;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    public static bool IsDarkTheme { get; private set; }
    public static string CurrentSkin { get; private set; } = "Terminal";
    private static string SkinFolder => CurrentSkin switch
    {
        "Classica" => "Classic",
        "Moderna" => "Modern",
        "Enterprise" => "Enterprise",
        _ => "Terminal"
    };

    public static void ApplyTheme(string theme)
    {
        if (theme == "Sistema")
            theme = IsSystemDark() ? "Scuro" : "Chiaro";

        IsDarkTheme = theme == "Scuro";

        // ChangeTheme is called only for Classica, since only that skin merges the Fluent
        // dictionaries.
        if (CurrentSkin == "Classica")
            ThemeManager.Current.ChangeTheme(Current, theme == "Scuro" ? "Dark.Steel" : "Light.Blue", false);

        // Load the palette dictionary and copy its entries into the application
        // resources in place, so the existing resource dictionary is kept.
        var palette = new ResourceDictionary
        {
            Source = new Uri($"Helpers/Skins/{SkinFolder}/{(theme == "Scuro" ? "DarkTheme.xaml" : "LightTheme.xaml")}",
                             UriKind.Relative)
        };
        // Keys are snapshotted before copying. Entries overwrite existing keys, so a key from a
        // previous palette that the new one lacks stays in place.
        foreach (var key in palette.Keys.Cast<object>().ToList())
            Current.Resources[key] = palette[key];

        // Explicitly refresh the main window background.
        if (Current.MainWindow != null && Current.Resources.Contains("WindowBgBrush"))
            Current.MainWindow.Background =
                Current.Resources["WindowBgBrush"] as System.Windows.Media.Brush;
    }

    public static string? CurrentAccentColor { get; private set; }

    public static void ApplyAccentColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex) || !TryParseHexColor(hex, out var c))
        {
            CurrentAccentColor = null;
            return;
        }
        // The stored string drops any alpha. For example, "ff8800" becomes "#FF8800".
        CurrentAccentColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        // Only Terminal overrides the accent brushes, but the colour is still recorded for other
        // skins.
        if (CurrentSkin != "Terminal")
            return;

        Current.Resources["AccentBrush"]             = new SolidColorBrush(c);
        Current.Resources["Accent2Brush"]            = new SolidColorBrush(Lighten(c, 0.28));
        Current.Resources["AccentDarkBrush"]         = new SolidColorBrush(Lighten(c, -0.12));
        // Alpha 0x1A is about 10% opacity, 0x0D about 5% and 0x4D about 30%.
        Current.Resources["AccentSoftBrush"]         = new SolidColorBrush(Color.FromArgb(0x1A, c.R, c.G, c.B));
        Current.Resources["AccentSofterBrush"]       = new SolidColorBrush(Color.FromArgb(0x0D, c.R, c.G, c.B));
        Current.Resources["GlowBrush"]               = new SolidColorBrush(Color.FromArgb(0x4D, c.R, c.G, c.B));
        Current.Resources["ButtonBorderHoverBrush"]  = new SolidColorBrush(c);
        Current.Resources["ScrollThumbHoverBrush"]   = new SolidColorBrush(c);
    }

    /// <summary>
    /// Swap the window icon to a fresh bitmap that mirrors the custom accent. The icon
    /// is drawn as a tinted bitmap and assigned to MainWindow.Icon. Only meaningful for
    /// the Terminal skin.
    ///
    /// Luminance floor: a near-white accent (e.g. #FAFAFA) makes the tinted icon
    /// indistinguishable from the taskbar/title-bar background, looking like the
    /// window disappeared. If accent luminance exceeds 0.55 we darken it just enough
    /// to keep the icon visible while still mirroring the chosen hue.
    /// </summary>
    public static void UpdateWindowIconAccent()
    {
        if (CurrentSkin != "Terminal" || Current?.MainWindow == null)
            return;

        if (string.IsNullOrWhiteSpace(CurrentAccentColor) || !TryParseHexColor(CurrentAccentColor, out var c))
        {
            Current.MainWindow.Icon = null;
            return;
        }

        Current.MainWindow.Icon = BuildTintedIcon(DarkenIfLight(c), 128);
    }

    // Cap the luminance of the icon glyph against a light background. Returns the
    // original accent unchanged for medium/dark colours; for very light accents it
    // scales each channel down just enough to stay above the contrast threshold.
    private static Color DarkenIfLight(Color c)
    {
        // Weights sum to 1, so lum stays in 0..1 and k is below 1, keeping every channel in byte
        // range. Example: #FAFAFA gives lum ≈ 0.980 and k ≈ 0.561, so each channel becomes 140
        // (#8C8C8C) after truncation.
        double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        const double maxLum = 0.55;
        if (lum <= maxLum) return c;
        double k = maxLum / lum;
        return Color.FromRgb(
            (byte)(c.R * k),
            (byte)(c.G * k),
            (byte)(c.B * k));
    }

    private static ImageSource BuildTintedIcon(Color accent, int pixelSize = 128)
    {
        // Shapes are laid out on a 256-unit grid and scaled to the target size. At 128 px, s is
        // 0.5.
        double s = pixelSize / 256.0;
        var brush = new SolidColorBrush(accent);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawEllipse(brush, null, new Point(128 * s, 110 * s), 107 * s, 107 * s);
            var p1 = new StreamGeometry();
            using (var g = p1.Open())
            {
                g.BeginFigure(new Point(57 * s, 190 * s), true, true);
                g.PolyLineTo(new[] { new Point(199 * s, 190 * s), new Point(128 * s, 254 * s) }, true, false);
            }
            p1.Freeze();
            dc.DrawGeometry(brush, null, p1);
            // The white disc must be drawn after the outer circle and before the inner triangle
            // and bar, so it covers the first and sits under the second.
            dc.DrawEllipse(Brushes.White, null, new Point(128 * s, 109 * s), 74 * s, 74 * s);
            var p2 = new StreamGeometry();
            using (var g = p2.Open())
            {
                g.BeginFigure(new Point(128 * s, 48 * s), true, true);
                g.PolyLineTo(new[] { new Point(168 * s, 126 * s), new Point(88 * s, 126 * s) }, true, false);
            }
            p2.Freeze();
            dc.DrawGeometry(brush, null, p2);
            dc.DrawRectangle(brush, null, new Rect(107 * s, 126 * s, 42 * s, 74 * s));
        }

        // At 96 DPI, one device pixel equals one WPF unit.
        var rtb = new RenderTargetBitmap(pixelSize, pixelSize, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    private static bool TryParseHexColor(string hex, out Color color)
    {
        color = default;
        try
        {
            // A leading '#' is optional. Parse errors are swallowed and reported as false.
            var obj = ColorConverter.ConvertFromString(hex.StartsWith("#") ? hex : "#" + hex);
            if (obj is Color c) { color = c; return true; }
        }
        catch { }
        return false;
    }

    private static Color Lighten(Color c, double amt)
    {
        // A positive amount moves a channel toward 255 and a negative one scales it toward 0. With
        // x = 100, 0.28 gives 143 and -0.12 gives 88.
        static byte Ch(byte x, double a) => a >= 0
            ? (byte)Math.Min(255, Math.Round(x + (255 - x) * a))
            : (byte)Math.Max(0,   Math.Round(x * (1 + a)));
        return Color.FromRgb(Ch(c.R, amt), Ch(c.G, amt), Ch(c.B, amt));
    }

    static bool IsSystemDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var val = key?.GetValue("AppsUseLightTheme");
            // A value of 0 means dark. A missing key or non-integer value counts as light.
            return val is int i && i == 0;
        }
        catch { return false; }
    }

    private void App_Startup(object sender, StartupEventArgs e)
    {
        var config = new ConfigService().Load();

        // CLI override: --skin=Terminal | --skin=Classica | --skin=Moderna |
        // --skin=Enterprise
        string skinArg = config.UiSkin ?? "Terminal";
        // The last --skin argument wins. The prefix match ignores case, but the value check below
        // is case-sensitive.
        foreach (var a in e.Args)
            if (a != null && a.StartsWith("--skin=", StringComparison.OrdinalIgnoreCase))
                skinArg = a.Substring("--skin=".Length);
        if (skinArg != "Classica" && skinArg != "Moderna"
            && skinArg != "Terminal" && skinArg != "Enterprise")
            skinArg = "Terminal";   // unknown values fall back to default
        CurrentSkin = skinArg;

        LocalizationManager.Apply(config.Language ?? "it");

        // Classic skin also pulls in the Fluent theme dictionaries so the
        // ThemeManager.ChangeTheme() calls have something to switch between.
        // Keeping them out for other skins avoids loading the Fluent palette
        // brushes into the resource tree where they would otherwise sit
        // unused.
        if (CurrentSkin == "Classica")
        {
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/Fluent;Component/Themes/Generic.xaml")
            });
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("Helpers/Skins/Classic/FluentStyles.xaml", UriKind.Relative)
            });
        }

        // Dictionaries merged later take precedence, so skin styles override the Fluent ones.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"Helpers/Skins/{SkinFolder}/UiStyles.xaml", UriKind.Relative)
        });

        // The theme runs before the accent so the accent brushes overwrite the palette's entries.
        // MainWindow is still null here, so the background refresh is skipped.
        ApplyTheme(config.Theme ?? "Sistema");
        ApplyAccentColor(config.AccentColor);

        Window mainWindow = CurrentSkin switch
        {
            "Classica"   => new ClassicMainWindow(),
            "Moderna"    => new ModernMainWindow(),
            "Enterprise" => new EnterpriseMainWindow(),
            _            => new MainWindow()
        };
        // MainWindow must be set first, because UpdateWindowIconAccent returns early without it.
        MainWindow = mainWindow;
        UpdateWindowIconAccent();
        mainWindow.Show();
    }
}
