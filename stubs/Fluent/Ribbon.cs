// Stand-in for Fluent.Ribbon, written from FTPit's callers only.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Fluent
{
    /// <summary>La ribbon: una TabControl le cui schede sono RibbonTabItem.</summary>
    public class Ribbon : TabControl
    {
        static Ribbon()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Ribbon), new FrameworkPropertyMetadata(typeof(Ribbon)));
        }
    }

    /// <summary>Scheda della ribbon: i gruppi scritti dentro stanno affiancati.</summary>
    [ContentProperty(nameof(Groups))]
    public class RibbonTabItem : TabItem
    {
        private readonly StackPanel _groups = new StackPanel { Orientation = Orientation.Horizontal };

        static RibbonTabItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonTabItem), new FrameworkPropertyMetadata(typeof(RibbonTabItem)));
        }

        public RibbonTabItem()
        {
            Content = _groups;
        }

        public UIElementCollection Groups => _groups.Children;
    }

    /// <summary>Gruppo di comandi con il titolo in basso.</summary>
    public class RibbonGroupBox : HeaderedItemsControl
    {
        static RibbonGroupBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonGroupBox), new FrameworkPropertyMetadata(typeof(RibbonGroupBox)));
        }
    }
}
