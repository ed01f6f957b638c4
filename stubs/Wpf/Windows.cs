// Stand-in for the WPF types that non-view code names, for the net10.0 build only (WPF does not
// run on Linux): the message box enums, Visibility, the weak event manager, and a UserControl
// base that keeps its DataContext so view placeholders can carry their view models.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4
    }

    public enum MessageBoxImage
    {
        None = 0,
        Error = 16,
        Hand = 16,
        Stop = 16,
        Question = 32,
        Exclamation = 48,
        Warning = 48,
        Asterisk = 64,
        Information = 64
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    public enum Visibility
    {
        Visible = 0,
        Hidden = 1,
        Collapsed = 2
    }

    public class DependencyObject
    {
    }

    public class FrameworkElement : DependencyObject
    {
        public object DataContext { get; set; }

        public DependencyObject Parent { get; internal set; }
    }

    public class Window : System.Windows.Controls.ContentControl
    {
        public string Title { get; set; }

        public Window Owner { get; set; }

        public bool? DialogResult { get; set; }

        /// <summary>Shows the window until it closes; a placeholder closes at once with its DialogResult.</summary>
        public virtual bool? ShowDialog() => DialogResult;

        public void Close()
        {
        }
    }

    public class Application
    {
        public static Application Current { get; } = new Application();

        public Window MainWindow { get; set; }
    }

    /// <summary>
    /// Subscribes handlers to an event of a source by name; this stand-in keeps them as ordinary
    /// handlers, since nothing here depends on the source being collected.
    /// </summary>
    public static class WeakEventManager<TEventSource, TEventArgs>
        where TEventArgs : EventArgs
    {
        public static void AddHandler(TEventSource source, string eventName, EventHandler<TEventArgs> handler) =>
            Change(source, eventName, handler, add: true);

        public static void RemoveHandler(TEventSource source, string eventName, EventHandler<TEventArgs> handler) =>
            Change(source, eventName, handler, add: false);

        private static void Change(TEventSource source, string eventName, EventHandler<TEventArgs> handler, bool add)
        {
            var type = source is null ? typeof(TEventSource) : source.GetType();
            var eventInfo = type.GetEvent(eventName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                            ?? throw new ArgumentException($"No event '{eventName}' on {type.Name}.");
            var converted = Delegate.CreateDelegate(eventInfo.EventHandlerType, handler.Target, handler.Method);
            if (add)
            {
                eventInfo.AddEventHandler(source, converted);
            }
            else
            {
                eventInfo.RemoveEventHandler(source, converted);
            }
        }
    }
}

namespace System.Windows.Controls
{
    using System.Collections.ObjectModel;

    public class Control : FrameworkElement
    {
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : ContentControl
    {
    }

    public class Decorator : FrameworkElement
    {
        public FrameworkElement Child { get; set; }
    }

    public class Panel : FrameworkElement
    {
        public Collection<FrameworkElement> Children { get; } = new Collection<FrameworkElement>();
    }

    /// <summary>An image; Source names what it shows.</summary>
    public class Image : FrameworkElement
    {
        public object Source { get; set; }
    }

    public class ItemsControl : Control
    {
        public Collection<object> Items { get; } = new Collection<object>();
    }
}

namespace System.Windows.Input
{
    public static class Keyboard
    {
        /// <summary>Takes the keyboard focus from the focused element, committing its edit.</summary>
        public static void ClearFocus()
        {
        }
    }
}
