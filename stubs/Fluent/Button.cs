// Stand-in for Fluent.Ribbon, written from FTPit's callers only.
using System;
using System.Windows;

namespace Fluent
{
    /// <summary>Pulsante della ribbon: mostra Header.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(object), typeof(Button));

        static Button()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));
        }

        public object Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }
    }

    /// <summary>Pulsante con menu a tendina: la tendina elenca Items.</summary>
    public class SplitButton : System.Windows.Controls.HeaderedItemsControl
    {
        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(SplitButton),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsDropDownOpenChanged));

        /// <summary>Alzato all'apertura della tendina, prima che l'utente scelga.</summary>
        public event EventHandler DropDownOpened;

        static SplitButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SplitButton), new FrameworkPropertyMetadata(typeof(SplitButton)));
        }

        /// <summary>
        /// Beyond closing the drop-down when a menu item is clicked, this stub has no button part
        /// of its own and raises no Click event, unlike Fluent.Ribbon's SplitButton, which does.
        /// </summary>
        public SplitButton()
        {
            // un clic su una voce chiude la tendina, salvo StaysOpenOnClick
            AddHandler(System.Windows.Controls.MenuItem.ClickEvent, new RoutedEventHandler((_, e) =>
            {
                if (e.OriginalSource is System.Windows.Controls.MenuItem mi && !mi.StaysOpenOnClick)
                    IsDropDownOpen = false;
            }));
        }

        public bool IsDropDownOpen
        {
            get => (bool)GetValue(IsDropDownOpenProperty);
            set => SetValue(IsDropDownOpenProperty, value);
        }

        private static void OnIsDropDownOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
                ((SplitButton)d).DropDownOpened?.Invoke(d, EventArgs.Empty);
        }
    }

    /// <summary>Voce della tendina di SplitButton.</summary>
    public class MenuItem : System.Windows.Controls.MenuItem
    {
        static MenuItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MenuItem), new FrameworkPropertyMetadata(typeof(MenuItem)));
        }
    }
}
