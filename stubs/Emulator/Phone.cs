// The phone's part, as a console emulator: it starts WorldNews on the page that WMAppManifest.xml names, then takes
// typed touches, one a line, runs the UI thread until it is idle after each, and prints the screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Advertising.Mobile.UI;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Emulator
{
    /// <summary>
    /// Plays the phone for WorldNews on a console. Start installs the UIThread context, builds the
    /// app and opens the manifest's default page. After that, each typed touch acts on the shown
    /// page, and Run drains the UI queue (for up to ten seconds) before printing the screen and any
    /// recorded messages or tasks. Unlike a phone, nothing renders: the printout lists only the
    /// visible leaf elements, and a touch the page can't take prints the touch list instead of
    /// acting.
    /// </summary>
    public class Phone
    {
        // The longest that a touch may run: a page that fails to load asks again a few times
        static readonly TimeSpan Cap = TimeSpan.FromSeconds(10);

        const string Touches = "touches: swipe N, tap N, tap N <, tap N >, appbar N, doubletap, back, quit\n";

        readonly UIThread ui = new UIThread();
        WorldNews.App app;
        bool closed;

        public bool Closed
        {
            get { return closed; }
        }

        static void Main(string[] args)
        {
            Phone phone = new Phone();
            Console.Write(phone.Start(args.Contains("--light")));
            string line;
            while (!phone.Closed && (line = Console.ReadLine()) != null)
            {
                Console.Write(phone.Touch(line));
            }
            if (!phone.Closed)
            {
                Console.Write(phone.Touch("quit"));
            }
        }

        public string Start(bool light)
        {
            SynchronizationContext.SetSynchronizationContext(ui);
            Application.DarkTheme = !light;
            app = new WorldNews.App();
            XDocument manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "WMAppManifest.xml"));
            string page = manifest.Descendants("DefaultTask").First().Attribute("NavigationPage").Value;
            app.RootFrame.Navigate(new Uri("/" + page, UriKind.Relative));
            return Run();
        }

        // swipe N, tap N, tap N <, tap N >, appbar N, doubletap, back, quit; a touch that the shown page can't take
        // changes nothing
        public string Touch(string line)
        {
            string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            PhoneApplicationPage page = (PhoneApplicationPage)app.RootFrame.Content;
            Pivot pivot = ((Panel)page.Content).Children.OfType<Pivot>().FirstOrDefault();
            ListBox list = pivot == null ? null : ShownContent(pivot) as ListBox;
            int n;
            if (words.Length < 2 || !int.TryParse(words[1], out n))
            {
                n = -1;
            }
            switch (words.Length > 0 ? words[0] : "")
            {
                case "swipe":
                    if (!Holds(pivot == null ? null : pivot.Items, n))
                    {
                        return Touches;
                    }
                    // A swipe here jumps straight to pivot page N, and it raises SelectionChanged
                    // only if N differs from the page already shown.
                    pivot.SelectedIndex = n;
                    break;
                case "tap":
                    if (!Holds(list == null ? null : list.Items, n))
                    {
                        return Touches;
                    }
                    if (words.Length > 2)
                    {
                        Button button = Leaves(list.Items[n]).OfType<Button>().FirstOrDefault(b => (string)b.Content == words[2]);
                        if (button == null)
                        {
                            return Touches;
                        }
                        button.OnClick();
                    }
                    else if (list.SelectionMode == SelectionMode.Multiple && list.SelectedItems.Contains(list.Items[n]))
                    {
                        list.SelectedItems.Remove(list.Items[n]);
                    }
                    else if (list.SelectionMode == SelectionMode.Multiple)
                    {
                        list.SelectedItems.Add(list.Items[n]);
                    }
                    else
                    {
                        list.SelectedIndex = n;
                    }
                    break;
                case "appbar":
                    if (!Holds(page.ApplicationBar == null ? null : page.ApplicationBar.Buttons, n))
                    {
                        return Touches;
                    }
                    ((ApplicationBarIconButton)page.ApplicationBar.Buttons[n]).OnClick();
                    break;
                case "doubletap":
                    Image picture = Leaves(page).OfType<Image>().FirstOrDefault();
                    if (picture == null)
                    {
                        return Touches;
                    }
                    picture.OnDoubleTap();
                    break;
                case "back":
                    app.RootFrame.GoBack();
                    break;
                case "quit":
                    closed = true;
                    break;
                default:
                    return Touches;
            }
            return Run();
        }

        // Whether items has an item n
        static bool Holds(IList items, int n)
        {
            return items != null && n >= 0 && n < items.Count;
        }

        string Run()
        {
            if (!closed)
            {
                // Unlike a phone's UI thread, posted work runs only here, between touches, so a
                // navigation or a download's completion takes effect only once Run drains the
                // queue; work still pending after Cap waits for the next touch.
                ui.RunUntilIdle(Cap);
            }
            StringBuilder screen = new StringBuilder();
            PhoneApplicationPage page = closed ? null : (PhoneApplicationPage)app.RootFrame.Content;
            if (page == null)
            {
                // Closing the app saves its settings, as the phone does
                closed = true;
                IsolatedStorageSettings.ApplicationSettings.Save();
                screen.AppendLine("(closed)");
            }
            else
            {
                screen.AppendLine("== " + page.GetType().Name + " ==");
                foreach (UIElement element in ((Panel)page.Content).Children)
                {
                    if (element is Pivot)
                    {
                        PrintPivot((Pivot)element, screen);
                    }
                    else if (element is AdControl)
                    {
                        screen.AppendLine("ad: " + (element.Visibility == Visibility.Visible ? "shown" : "hidden"));
                    }
                    else
                    {
                        string shown = Describe(element);
                        if (shown != "")
                        {
                            screen.AppendLine("  " + shown);
                        }
                    }
                }
                if (page.ApplicationBar != null)
                {
                    screen.AppendLine("app bar: " + string.Join(" | ", page.ApplicationBar.Buttons.Cast<ApplicationBarIconButton>().Select((b, i) => i + " " + b.Text)));
                }
            }
            foreach (string shown in MessageBox.Shown)
            {
                screen.AppendLine(shown);
            }
            MessageBox.Shown.Clear();
            return screen.ToString();
        }

        static void PrintPivot(Pivot pivot, StringBuilder screen)
        {
            screen.AppendLine("title: " + pivot.Title);
            screen.AppendLine("pivot: " + string.Join(" | ", pivot.Items.Cast<PivotItem>().Select((p, i) => i == pivot.SelectedIndex ? "[" + p.Header + "]" : p.Header)));
            object content = ShownContent(pivot);
            if (content is ScrollViewer)
            {
                content = ((ScrollViewer)content).Content;
            }
            IList items = content is ListBox ? ((ListBox)content).Items : content is Panel ? (IList)((Panel)content).Children : new object[0];
            for (int i = 0; i < items.Count; i++)
            {
                string item = Describe((UIElement)items[i]);
                if (item == "")
                {
                    continue;
                }
                if (content is ListBox && ((ListBox)content).SelectionMode == SelectionMode.Multiple)
                {
                    item = (((ListBox)content).SelectedItems.Contains(items[i]) ? "(x) " : "( ) ") + item;
                }
                screen.AppendLine("  " + i + ": " + item);
            }
        }

        static object ShownContent(Pivot pivot)
        {
            return pivot.Items.Count > 0 ? ((PivotItem)pivot.Items[pivot.SelectedIndex]).Content : null;
        }

        // What the element shows: texts with their font size and colour, buttons, pictures and progress bars
        static string Describe(UIElement element)
        {
            return string.Join(" ", Leaves(element).Select(leaf =>
                leaf is TextBlock ? Text((TextBlock)leaf)
                : leaf is Button ? "[" + ((Button)leaf).Content + "]"
                : leaf is Image ? "picture " + ((BitmapImage)((Image)leaf).Source).UriSource
                : leaf is PerformanceProgressBar ? "loading"
                : "").Where(s => s != ""));
        }

        static string Text(TextBlock text)
        {
            if (string.IsNullOrEmpty(text.Text))
            {
                return "";
            }
            string style = text.Foreground is SolidColorBrush ? " " + ((SolidColorBrush)text.Foreground).Color : "";
            return text.Text.Trim() + " {" + text.FontSize + style + "}";
        }

        // The visible elements that hold no others, in order: a pivot's shown page only
        static IEnumerable<UIElement> Leaves(object element)
        {
            if (element is UIElement && ((UIElement)element).Visibility == Visibility.Collapsed)
            {
                return Enumerable.Empty<UIElement>();
            }
            if (element is Panel)
            {
                return ((Panel)element).Children.SelectMany(Leaves);
            }
            if (element is Pivot)
            {
                return Leaves(ShownContent((Pivot)element));
            }
            if (element is ListBox)
            {
                return ((ListBox)element).Items.SelectMany(Leaves);
            }
            if (element is ContentControl && !(element is Button))
            {
                return Leaves(((ContentControl)element).Content);
            }
            return element is UIElement ? new UIElement[] { (UIElement)element } : Enumerable.Empty<UIElement>();
        }
    }
}
