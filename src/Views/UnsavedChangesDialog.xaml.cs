/*
 * Shows a modal prompt asking whether to save, discard or cancel changes to a named file, and
 * reports the choice through Result. Ask builds the dialog, sets its owner, blocks on ShowDialog
 * and returns Result. The constructor copies application theme resources into the window, loads
 * the XAML, then adjusts title-bar chrome and button styles for the current skin.
 */
using System.Linq;
using System.Windows;

namespace FTPit.Views
{
    public partial class UnsavedChangesDialog : Window
    {
        /// <summary>
        /// Result defaults to Cancel, so closing the window without pressing a button reports
        /// Cancel.
        /// </summary>
        public UnsavedChangesChoice Result { get; private set; } = UnsavedChangesChoice.Cancel;

        public UnsavedChangesDialog(string fileName)
        {
            // ApplyTheme runs before InitializeComponent so the XAML loaded next can resolve theme
            // resources; ApplySkinChrome must run after it because it uses named elements that
            // InitializeComponent creates.
            ApplyTheme();
            InitializeComponent();
            ApplySkinChrome();
            MessageBlock.Text = Helpers.Localization.Loc.T("Dlg_UnsavedChangesBody", fileName);
        }

        /// <summary>Apply template-related bits: terminal has custom title bar,
        /// other skins use the OS title bar.</summary>
        private void ApplySkinChrome()
        {
            bool isTerminal = App.CurrentSkin == "Terminal";
            if (isTerminal)
            {
                WindowStyle = WindowStyle.None;
                return;
            }
            WindowStyle = WindowStyle.ThreeDBorderWindow;
            // Non-terminal skins use the OS title bar, so the custom bar and corner pieces are
            // hidden.
            if (WinBar        != null) WinBar.Visibility        = Visibility.Collapsed;
            if (CornerTopLeft != null) CornerTopLeft.Visibility = Visibility.Collapsed;
            if (CornerBottomRight != null) CornerBottomRight.Visibility = Visibility.Collapsed;
            // FindResource throws if a style key is missing from the window's resources or the
            // application resources.
            BtnSave.Style    = (Style)FindResource("DlgPlainCta");
            BtnDiscard.Style = (Style)FindResource("DlgPlainBtn");
            BtnCancel.Style  = (Style)FindResource("DlgPlainBtn");
        }

        private void ApplyTheme()
        {
            var appRes = System.Windows.Application.Current.Resources;
            // Picks the first merged dictionary whose source path contains DarkTheme or
            // LightTheme; if none matches, only the top-level application entries are copied.
            var themeDict = appRes.MergedDictionaries
                .FirstOrDefault(d => d.Source != null &&
                    (d.Source.OriginalString.Contains("DarkTheme")  ||
                     d.Source.OriginalString.Contains("LightTheme")));
            if (themeDict != null) Resources.MergedDictionaries.Add(themeDict);
            // Keys already present in the window's resources are skipped, so the dialog's own
            // entries take precedence over application ones.
            foreach (System.Collections.DictionaryEntry entry in appRes)
                if (!Resources.Contains(entry.Key))
                    Resources.Add(entry.Key, entry.Value);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Result = UnsavedChangesChoice.SaveChanges;
            // Setting DialogResult on a window shown with ShowDialog closes it.
            DialogResult = true;
        }

        private void Discard_Click(object sender, RoutedEventArgs e)
        {
            Result = UnsavedChangesChoice.DiscardChanges;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = UnsavedChangesChoice.Cancel;
            DialogResult = false;
        }

        public static UnsavedChangesChoice Ask(Window owner, string fileName)
        {
            var dlg = new UnsavedChangesDialog(fileName) { Owner = owner };
            dlg.ShowDialog();
            return dlg.Result;
        }
    }
}
