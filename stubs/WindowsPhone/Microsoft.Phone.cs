// Stand-in for the Windows Phone SDK (Microsoft.Phone.Controls, .Shell, .Marketplace, .Tasks): only what WorldNews uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : ContentControl
    {
        public ApplicationBar ApplicationBar { get; set; }
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        internal void NavigatedTo(NavigationMode mode)
        {
            OnNavigatedTo(new NavigationEventArgs(mode));
        }

        internal void NavigatedFrom(NavigationMode mode)
        {
            OnNavigatedFrom(new NavigationEventArgs(mode));
        }
    }

    // Shows one page at a time; navigation completes after the handler that asked for it returns, as on the phone
    public class PhoneApplicationFrame : ContentControl
    {
        readonly Stack<PhoneApplicationPage> pages = new Stack<PhoneApplicationPage>();
        readonly NavigationService navigationService;

        public PhoneApplicationFrame()
        {
            navigationService = new NavigationService(this);
        }

        public bool Navigate(Uri source)
        {
            SynchronizationContext.Current.Post(delegate { Open(source); }, null);
            return true;
        }

        public void GoBack()
        {
            SynchronizationContext.Current.Post(delegate { Back(); }, null);
        }

        // Create the page whose XAML stands at the uri's path, and hand it the uri's query
        void Open(Uri source)
        {
            string[] parts = source.OriginalString.Split('?');
            Assembly app = Application.Current.GetType().Assembly;
            string pageClass = Application.ReadXaml(app, parts[0]).Root.Attribute(Application.XamlNamespace + "Class").Value;
            PhoneApplicationPage page = (PhoneApplicationPage)Activator.CreateInstance(app.GetType(pageClass));

            Dictionary<string, string> query = new Dictionary<string, string>();
            if (parts.Length > 1)
            {
                foreach (string pair in parts[1].Split('&'))
                {
                    string[] keyValue = pair.Split('=');
                    query[Uri.UnescapeDataString(keyValue[0])] = keyValue.Length > 1 ? Uri.UnescapeDataString(keyValue[1]) : "";
                }
            }
            page.NavigationService = navigationService;
            page.NavigationContext = new NavigationContext(query);

            if (pages.Count > 0)
            {
                pages.Peek().NavigatedFrom(NavigationMode.New);
            }
            pages.Push(page);
            Content = page;
            page.NavigatedTo(NavigationMode.New);
        }

        // Back on the first page closes the app: the frame is left empty
        void Back()
        {
            pages.Pop().NavigatedFrom(NavigationMode.Back);
            Content = pages.Count > 0 ? pages.Peek() : null;
            if (pages.Count > 0)
            {
                pages.Peek().NavigatedTo(NavigationMode.Back);
            }
        }
    }

    public class Pivot : Selector
    {
        public object Title { get; set; }

        // Its SelectedIndex is 0 once it has an item
        public Pivot()
        {
            selectedIndex = 0;
        }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum ApplicationBarMode { Default, Minimized }

    public class ApplicationBar
    {
        public ApplicationBarMode Mode { get; set; }
        public IList Buttons { get; private set; }

        public ApplicationBar()
        {
            Buttons = new ArrayList();
        }
    }

    public class ApplicationBarIconButton
    {
        public Uri IconUri { get; set; }
        public string Text { get; set; }

        public event EventHandler Click;

        public ApplicationBarIconButton(Uri iconUri)
        {
            IconUri = iconUri;
        }

        internal void OnClick()
        {
            if (Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }
    }
}

namespace Microsoft.Phone.Marketplace
{
    // The Marketplace's licence: unpaid (trial); only a test's own call may set it otherwise
    public sealed class LicenseInformation
    {
        internal static bool Trial = true;

        public bool IsTrial()
        {
            return Trial;
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    // The tasks launch other apps: here they are recorded for the host to show
    public sealed class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            MessageBox.Shown.Add("task: WebBrowserTask " + Uri.AbsoluteUri);
        }
    }

    public sealed class MarketplaceReviewTask
    {
        public void Show()
        {
            MessageBox.Shown.Add("task: MarketplaceReviewTask");
        }
    }
}
