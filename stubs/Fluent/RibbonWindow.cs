// Stand-in for Fluent.Ribbon, written from FTPit's callers only.
using System.Windows;

// Gli stili dei controlli stanno in Themes/Generic.xaml di questo assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Fluent
{
    /// <summary>Finestra che ospita la ribbon.</summary>
    public class RibbonWindow : Window
    {
        static RibbonWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonWindow), new FrameworkPropertyMetadata(typeof(RibbonWindow)));
        }
    }
}
