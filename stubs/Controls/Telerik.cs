// Stand-in for Telerik UI for WPF (commercial, not served): the controls that the views place and
// the helper their code-behind calls, as plain WPF controls.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    public class RadComboBox : ComboBox
    {
    }

    /// <summary>A tab of the host's ribbon.</summary>
    public class RadRibbonTab : HeaderedItemsControl
    {
    }

    /// <summary>A group of commands on a ribbon tab.</summary>
    public class RadRibbonGroup : HeaderedItemsControl
    {
    }

    public class RadRibbonButton : Button
    {
    }

    public static class ChildrenOfTypeExtensions
    {
        /// <summary>Every descendant of the element in the visual tree that is a T.</summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element)
            where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T match)
                {
                    yield return match;
                }

                foreach (var descendant in child.ChildrenOfType<T>())
                {
                    yield return descendant;
                }
            }
        }
    }
}
