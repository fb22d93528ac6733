/*
 * Shows one picture whose absolute URL is read from the isolated application settings under
 * "CacheDisplayImageURL"; when that setting is absent, the page stays empty. Double-tapping the
 * picture goes back to the previous page. The page also gets turnstile transitions for both
 * directions in and out. Any exception in the constructor or in the double-tap handler goes to
 * CrashMessage, which shows a localized message and sends the class, method and exception text to
 * a crash-report URL.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net;
using Microsoft.Phone.Controls;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Resources;

namespace WorldNews
{
    public partial class PicV : PhoneApplicationPage
    {
        public PicV()
        {
            try
            {
                InitializeComponent();

                // Get the application settings
                IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;

                // Display the image
                if (appSettings.Contains("CacheDisplayImageURL") == true)
                {
                    string ImageURL = appSettings["CacheDisplayImageURL"].ToString();
                    // The Image is built in code and added to LayoutRoot, so its double-tap
                    // handler is attached before it appears.
                    Image TempImage = new Image();
                    TempImage.DoubleTap += TempImage_DoubleTap;
                    // With UriKind.Absolute, a relative or malformed stored value throws here and
                    // is caught below; the bitmap itself downloads asynchronously, so a failed
                    // download never reaches that catch.
                    TempImage.Source = new BitmapImage(new Uri(ImageURL, UriKind.Absolute));
                    LayoutRoot.Children.Add(TempImage);
                }

                // Set animation transitions
                NavigationInTransition navIn = new NavigationInTransition();
                navIn.Backward = new TurnstileTransition() { Mode = TurnstileTransitionMode.BackwardIn };
                navIn.Forward = new TurnstileTransition() { Mode = TurnstileTransitionMode.ForwardIn };

                NavigationOutTransition navOut = new NavigationOutTransition();
                navOut.Backward = new TurnstileTransition() { Mode = TurnstileTransitionMode.BackwardOut };
                navOut.Forward = new TurnstileTransition() { Mode = TurnstileTransitionMode.ForwardOut };

                TransitionService.SetNavigationInTransition(this, navIn);
                TransitionService.SetNavigationOutTransition(this, navOut);
            }
            catch (Exception ex)
            {
                CrashMessage("PicV", "PicV", ex);
            }
        }

        private void TempImage_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                // GoBack throws when there is no page to go back to; that case is caught and
                // reported like any other.
                this.NavigationService.GoBack();
            }
            catch (Exception ex)
            {
                CrashMessage("PicV", "TempImage_DoubleTap", ex);
            }
        }

        private void CrashMessage(string Class, string Function, Exception ex)
        {
            // Show message
            ResourceManager rm = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
            MessageBox.Show(rm.GetString("CrashMessage"));

            // Log exception
            string Message = Class + "\r\n" + Function + "\r\n" + ex.Message + "\r\n" + "====" + "\r\n";
            // Encoding keeps the line breaks and the separator inside the single query value, e.g.
            // "PicV\r\nPicV\r\n" becomes "PicV%0D%0APicV%0D%0A".
            Message = HttpUtility.UrlEncode(Message);
            WebClient Diagnosis = new WebClient();
            // The request is started and never awaited, and its reply is not read, so the report
            // is sent on a best-effort basis.
            Diagnosis.DownloadStringAsync(new Uri("http://crashreports.example/WorldNews/CrashMessage.php?message=" + Message, UriKind.Absolute));
        }
    }
}
