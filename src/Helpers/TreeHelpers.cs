using System.Windows;
using System.Windows.Media;

namespace FTPit.Helpers
{
    public static class TreeHelpers
    {
        /// <summary>Risale l'albero visuale fino al primo antenato di tipo T (null se non c'è).</summary>
        public static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match) return match;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
