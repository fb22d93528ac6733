// Stand-in for Silverlight for Windows Phone (System.Windows): only what WorldNews uses.
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public enum TextWrapping { NoWrap, Wrap }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public enum MessageBoxResult { None, OK, Cancel }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;

        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class SizeChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class UIElement
    {
        public Visibility Visibility { get; set; }

        public event EventHandler<GestureEventArgs> DoubleTap;

        // No layout here
        public void UpdateLayout()
        {
        }

        internal void OnDoubleTap()
        {
            if (DoubleTap != null)
            {
                DoubleTap(this, new GestureEventArgs());
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        // The x:Name'd elements of the XAML whose root this is
        internal readonly Dictionary<string, object> Names = new Dictionary<string, object>();

        public double Width { get; set; }
        public double Height { get; set; }
        public double ActualWidth { get; internal set; }
        public double ActualHeight { get; internal set; }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public object Tag { get; set; }

        public event SizeChangedEventHandler SizeChanged;

        public object FindName(string name)
        {
            object element;
            return Names.TryGetValue(name, out element) ? element : null;
        }

        internal void OnSizeChanged()
        {
            if (SizeChanged != null)
            {
                SizeChanged(this, new SizeChangedEventArgs());
            }
        }
    }

    public static class MessageBox
    {
        // What the phone showed, message boxes and launched tasks, for the host to show
        internal static readonly List<string> Shown = new List<string>();

        public static MessageBoxResult Show(string messageBoxText)
        {
            Shown.Add("message: " + messageBoxText);
            return MessageBoxResult.OK;
        }
    }

    public class Application
    {
        // The phone's theme, set by the host before it creates the app
        internal static bool DarkTheme = true;

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; private set; }

        public UIElement RootVisual { get; set; }

        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
            Resources["PhoneDarkThemeVisibility"] = DarkTheme ? Visibility.Visible : Visibility.Collapsed;
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
        }
    }
}
