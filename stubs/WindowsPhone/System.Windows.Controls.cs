// Stand-in for Silverlight for Windows Phone (System.Windows.Controls): only what WorldNews uses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace System.Windows.Controls
{
    /// <summary>
    /// No layout or rendering happens here: only Image gets a size, from its downloaded picture,
    /// and Selector raises SelectionChanged only when SelectedIndex changes or when a Multiple
    /// list's SelectedItems gains or loses an item.
    /// </summary>
    public enum Orientation { Vertical, Horizontal }

    public enum SelectionMode { Single, Multiple }

    /// <summary>
    /// Unlike Silverlight's, these args carry no AddedItems or RemovedItems.
    /// </summary>
    public class SelectionChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class ItemCollection : List<object>
    {
    }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; }

        public Control()
        {
            IsEnabled = true;
        }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void OnClick()
        {
            if (Click != null)
            {
                Click(this, new RoutedEventArgs());
            }
        }
    }

    public class ScrollViewer : ContentControl
    {
    }

    public class Panel : FrameworkElement
    {
        public List<UIElement> Children { get; private set; }

        public Panel()
        {
            Children = new List<UIElement>();
        }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public double FontSize { get; set; }
        public Brush Foreground { get; set; }
        public Thickness Padding { get; set; }
        public TextWrapping TextWrapping { get; set; }
    }

    // The only layout here: an Image takes its picture's pixel size once the picture is opened
    public class Image : FrameworkElement
    {
        ImageSource source;

        public event EventHandler<RoutedEventArgs> ImageOpened;

        public ImageSource Source
        {
            get { return source; }
            set
            {
                source = value;
                BitmapImage bitmap = value as BitmapImage;
                if (bitmap != null)
                {
                    bitmap.Opened += delegate { Open(bitmap); };
                }
            }
        }

        void Open(BitmapImage bitmap)
        {
            ActualWidth = bitmap.PixelWidth;
            ActualHeight = bitmap.PixelHeight;
            if (ImageOpened != null)
            {
                ImageOpened(this, new RoutedEventArgs());
            }
            OnSizeChanged();
        }
    }

    // A list whose selection raises SelectionChanged when it changes, as Silverlight's Selector does
    public class Selector : Control
    {
        internal int selectedIndex = -1;

        public ItemCollection Items { get; private set; }

        public event SelectionChangedEventHandler SelectionChanged;

        public Selector()
        {
            Items = new ItemCollection();
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value != selectedIndex)
                {
                    selectedIndex = value;
                    OnSelectionChanged();
                }
            }
        }

        internal void OnSelectionChanged()
        {
            if (SelectionChanged != null)
            {
                SelectionChanged(this, new SelectionChangedEventArgs());
            }
        }
    }

    public class ListBox : Selector
    {
        public SelectionMode SelectionMode { get; set; }

        // In a Multiple-mode list each Add and Remove raises SelectionChanged
        public Collection<object> SelectedItems { get; private set; }

        public ListBox()
        {
            SelectedItems = new SelectedItemCollection(this);
        }

        // No scrolling here
        public void ScrollIntoView(object item)
        {
        }

        class SelectedItemCollection : Collection<object>
        {
            readonly ListBox owner;

            public SelectedItemCollection(ListBox owner)
            {
                this.owner = owner;
            }

            protected override void InsertItem(int index, object item)
            {
                base.InsertItem(index, item);
                owner.OnSelectionChanged();
            }

            protected override void RemoveItem(int index)
            {
                base.RemoveItem(index);
                owner.OnSelectionChanged();
            }
        }
    }
}
