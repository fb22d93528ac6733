// Stand-in for the Silverlight for Windows Phone Toolkit (Microsoft.Phone.Controls): only what WorldNews uses.
// Its transitions animate the pages, which needs a renderer: here they are kept and do nothing.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{
    public enum TurnstileTransitionMode { ForwardIn, ForwardOut, BackwardIn, BackwardOut }

    public class TurnstileTransition
    {
        public TurnstileTransitionMode Mode { get; set; }
    }

    public class NavigationTransition
    {
        public TurnstileTransition Backward { get; set; }
        public TurnstileTransition Forward { get; set; }
    }

    public class NavigationInTransition : NavigationTransition
    {
    }

    public class NavigationOutTransition : NavigationTransition
    {
    }

    public static class TransitionService
    {
        public static void SetNavigationInTransition(UIElement element, NavigationInTransition value)
        {
        }

        public static void SetNavigationOutTransition(UIElement element, NavigationOutTransition value)
        {
        }
    }

    public class TransitionFrame : PhoneApplicationFrame
    {
    }

    public class PerformanceProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }
}
