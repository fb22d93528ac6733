// Stand-in for Silverlight for Windows Phone (System.Windows): only what WorldNews uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public enum TextWrapping { NoWrap, Wrap }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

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

        /// <summary>
        /// Records the text for the host and returns at once, unlike Silverlight, where the box
        /// blocks until it is closed and returns a MessageBoxResult.
        /// </summary>
        public static void Show(string messageBoxText)
        {
            Shown.Add("message: " + messageBoxText);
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

        // Builds the tree of the XAML at "/Assembly;component/Name.xaml", embedded in the component's assembly as
        // "/Name.xaml"; its root element is the component itself
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = resourceLocator.OriginalString.Substring(resourceLocator.OriginalString.IndexOf(";component") + 10);
            Build(ReadXaml(component.GetType().Assembly, path).Root, component, component as FrameworkElement);
        }

        internal static readonly XNamespace XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

        // The XAML embedded in the assembly under its root path, "/Name.xaml"
        internal static XDocument ReadXaml(Assembly assembly, string path)
        {
            using (Stream stream = assembly.GetManifestResourceStream(path))
            {
                return XDocument.Load(stream);
            }
        }

        static void Build(XElement element, object target, FrameworkElement root)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                if (attribute.Name == XamlNamespace + "Name")
                {
                    root.Names[attribute.Value] = target;
                }
                else if (!attribute.IsNamespaceDeclaration && attribute.Name.Namespace == XNamespace.None && !attribute.Value.StartsWith("{"))
                {
                    SetProperty(target, attribute.Name.LocalName, attribute.Value);
                }
            }
            foreach (XElement child in element.Elements())
            {
                // Property elements (Application.Resources and the like) are passed over
                if (child.Name.LocalName.Contains("."))
                {
                    continue;
                }
                string ns = child.Name.NamespaceName.StartsWith("clr-namespace:") ? child.Name.NamespaceName.Substring(14).Split(';')[0] : null;
                Assembly phone = typeof(Application).Assembly;
                Type type = ns != null ? phone.GetType(ns + "." + child.Name.LocalName) : phone.GetType("System.Windows.Controls." + child.Name.LocalName) ?? phone.GetType("System.Windows." + child.Name.LocalName);
                object created = Activator.CreateInstance(type);
                Build(child, created, root);
                if (target is Panel)
                {
                    ((Panel)target).Children.Add((UIElement)created);
                }
                else
                {
                    ((ContentControl)target).Content = created;
                }
            }
        }

        // Sets the attributes that there is a property for; the rest is passed over
        static void SetProperty(object target, string name, string value)
        {
            PropertyInfo property = target.GetType().GetProperty(name);
            // An attribute with no settable property is skipped silently, whereas Silverlight's
            // XAML parser throws a XamlParseException.
            if (property == null || property.GetSetMethod() == null)
            {
                return;
            }
            Type type = property.PropertyType;
            // Properties of any other type, such as bool or Brush, keep their default, whereas
            // Silverlight converts them from the text.
            if (type == typeof(string) || type == typeof(object))
            {
                property.SetValue(target, value);
            }
            else if (type == typeof(double))
            {
                property.SetValue(target, double.Parse(value, CultureInfo.InvariantCulture));
            }
            else if (type.IsEnum)
            {
                property.SetValue(target, Enum.Parse(type, value));
            }
            else if (type == typeof(Thickness))
            {
                string[] sides = value.Split(',');
                double[] lengths = new double[sides.Length];
                for (int i = 0; i < sides.Length; i++)
                {
                    lengths[i] = double.Parse(sides[i], CultureInfo.InvariantCulture);
                }
                // Two values become one uniform length taken from the first, whereas Silverlight
                // reads "a,b" as a for left and right and b for top and bottom.
                property.SetValue(target, lengths.Length == 4 ? new Thickness(lengths[0], lengths[1], lengths[2], lengths[3]) : new Thickness(lengths[0]));
            }
        }
    }
}
