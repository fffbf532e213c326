/*
 * Builds the app's modal dialog in one of three modes, shown through the static Input, Confirm and
 * Info helpers. The private constructor copies theme resources before the XAML loads, then adjusts
 * chrome for the current skin and hides the input box or the Cancel button as the mode requires.
 * Ok sets DialogResult to true; any other close makes Input return null and Confirm return false.
 */
using System.Linq;
using System.Windows;

namespace FTPit.Views;

public enum GenericDialogMode
{
    Input,
    Confirm,
    Info
}

/// <summary>Message box of the app: a question, a confirmation or a notice.</summary>
public partial class GenericDialog : Window
{
    private GenericDialog(Window? owner, GenericDialogMode mode, string title, string message, string initial)
    {
        // Resources must be in place before InitializeComponent so the XAML's lookups resolve
        // against them.
        ApplyTheme();
        InitializeComponent();
        ApplySkinChrome();
        Owner = owner;
        if (owner == null) WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = title;
        TitleBlock.Text = title;
        MessageBlock.Text = message;

        if (mode == GenericDialogMode.Input)
        {
            InputBox.Text = initial;
            // Focus waits for Loaded; selecting all lets typing replace the initial text.
            Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
        }
        else
            InputBox.Visibility = Visibility.Collapsed;

        if (mode == GenericDialogMode.Info)
            BtnCancel.Visibility = Visibility.Collapsed;
    }

    /// <summary>Apply template-related bits: terminal has custom title bar,
    /// other skins use the OS title bar.</summary>
    private void ApplySkinChrome()
    {
        // Terminal keeps its own title bar from the XAML and only drops the OS frame.
        if (App.CurrentSkin == "Terminal")
        {
            WindowStyle = WindowStyle.None;
            return;
        }
        WindowStyle = WindowStyle.ThreeDBorderWindow;
        WinBar.Visibility            = Visibility.Collapsed;
        CornerTopLeft.Visibility     = Visibility.Collapsed;
        CornerBottomRight.Visibility = Visibility.Collapsed;
        BtnOk.Style     = (Style)FindResource("DlgPlainCta");
        BtnCancel.Style = (Style)FindResource("DlgPlainBtn");
    }

    private void ApplyTheme()
    {
        var appRes = System.Windows.Application.Current.Resources;
        // Only the first merged dictionary whose source path contains DarkTheme or LightTheme is
        // shared.
        var themeDict = appRes.MergedDictionaries
            .FirstOrDefault(d => d.Source != null &&
                (d.Source.OriginalString.Contains("DarkTheme")  ||
                 d.Source.OriginalString.Contains("LightTheme")));
        if (themeDict != null) Resources.MergedDictionaries.Add(themeDict);
        // Top-level app resources are copied next, skipping keys the window already holds.
        foreach (System.Collections.DictionaryEntry entry in appRes)
            if (!Resources.Contains(entry.Key))
                Resources.Add(entry.Key, entry.Value);
    }

    // Annulla and Esc close through IsCancel.
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    /// <summary>The text typed, or null when cancelled.</summary>
    public static string? Input(Window? owner, string title, string message, string initial = "")
    {
        var dlg = new GenericDialog(owner, GenericDialogMode.Input, title, message, initial);
        // The box is read after the window closes; any result other than true gives null.
        return dlg.ShowDialog() == true ? dlg.InputBox.Text : null;
    }

    public static bool Confirm(Window? owner, string title, string message)
    {
        return new GenericDialog(owner, GenericDialogMode.Confirm, title, message, "").ShowDialog() == true;
    }

    public static void Info(Window? owner, string title, string message)
    {
        new GenericDialog(owner, GenericDialogMode.Info, title, message, "").ShowDialog();
    }
}
