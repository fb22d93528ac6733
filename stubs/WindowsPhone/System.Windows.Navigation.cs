// Stand-in for Silverlight for Windows Phone (System.Windows.Navigation): only what WorldNews uses.
using System;
using System.Collections.Generic;
using Microsoft.Phone.Controls;

namespace System.Windows.Navigation
{
    /// <summary>
    /// NavigationMode lacks Silverlight's Forward and Refresh; NavigationService just hands
    /// Navigate and GoBack to its frame.
    /// </summary>
    public enum NavigationMode { New, Back }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationMode NavigationMode { get; private set; }

        internal NavigationEventArgs(NavigationMode navigationMode)
        {
            NavigationMode = navigationMode;
        }
    }

    public sealed class NavigationContext
    {
        public IDictionary<string, string> QueryString { get; private set; }

        internal NavigationContext(IDictionary<string, string> queryString)
        {
            QueryString = queryString;
        }
    }

    // The pages' handle on their frame
    public sealed class NavigationService
    {
        readonly PhoneApplicationFrame frame;

        internal NavigationService(PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }

        public void GoBack()
        {
            frame.GoBack();
        }
    }
}
