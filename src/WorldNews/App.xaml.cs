using System.Windows;
using Microsoft.Phone.Controls;

namespace WorldNews
{
    public partial class App : Application
    {
        // The root frame of the phone application
        public PhoneApplicationFrame RootFrame { get; private set; }

        // Constructor
        public App()
        {
            InitializeComponent();

            // The toolkit's frame, which the pages' turnstile transitions need
            RootFrame = new TransitionFrame();
            RootVisual = RootFrame;
        }
    }
}
