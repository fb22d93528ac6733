/*
 * Builds a pivot of news categories for the current region by downloading the region's page, and
 * retries up to five more times when the request fails or the page has no option tags.
 * ParseMainPage walks the page's option elements and turns them into pivot headers and list
 * entries. It stores each entry's title and merged URL in application settings under keys indexed
 * by pivot and item position. Tapping an entry navigates to Tier2.xaml with those same two indexes
 * in the query string. Leaving by Back deletes every setting whose key starts with Cache and nulls
 * LocalPivot, so later download or selection callbacks return early.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using System.Windows.Media;
using Microsoft.Advertising.Mobile.UI;
using Microsoft.Phone.Marketplace;
using System.Reflection;
using System.Resources;

namespace WorldNews
{
    public partial class Tier1 : PhoneApplicationPage
    {
        // How often the region's page has been asked again
        int Retries = 0;

        public Tier1()
        {
            try
            {
                // Required to initialize variables
                InitializeComponent();

                // Get the application settings
                IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;

                // Set header
                ResourceManager rm = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                // The localized title is looked up using the CurrentRegion setting as the resource
                // key. If that setting is missing, the indexer throws, and the rest of the
                // constructor is skipped in favor of CrashMessage.
                this.LocalPivot.Title = rm.GetString(appSettings["CurrentRegion"].ToString());

                WebClient DataFetcher = new WebClient();
                DataFetcher.DownloadStringAsync(new Uri(appSettings["CurrentRegionLink"].ToString(), UriKind.Absolute));
                // The completion handler below also issues every retry, each with a fresh
                // WebClient bound to the same method.
                DataFetcher.DownloadStringCompleted += DataFetcher_DownloadStringCompleted;

                // Start a data refresh progress bar
                PerformanceProgressBar DataLoading = new PerformanceProgressBar();
                DataLoading.IsIndeterminate = true;
                // The progress bar is appended last to LayoutRoot, and both exits of
                // DataFetcher_DownloadStringCompleted remove it by taking the last child. Anything
                // else appended to LayoutRoot during the download would be removed in its place.
                LayoutRoot.Children.Add(DataLoading);

                // Disable the elements before the data refresh
                LocalPivot.IsEnabled = false;

                // Set animation transitions
                NavigationInTransition navIn = new NavigationInTransition();
                navIn.Backward = new TurnstileTransition() { Mode = TurnstileTransitionMode.BackwardIn };
                navIn.Forward = new TurnstileTransition() { Mode = TurnstileTransitionMode.ForwardIn };

                NavigationOutTransition navOut = new NavigationOutTransition();
                navOut.Backward = new TurnstileTransition() { Mode = TurnstileTransitionMode.BackwardOut };
                navOut.Forward = new TurnstileTransition() { Mode = TurnstileTransitionMode.ForwardOut };

                TransitionService.SetNavigationInTransition(this, navIn);
                TransitionService.SetNavigationOutTransition(this, navOut);

                // Check mode
                LicenseInformation ad = new LicenseInformation();
                // Outside trial mode the ad control is collapsed and the pivot's margin is set to
                // zero.
                if (ad.IsTrial() == false)
                {
                    adControl1.Visibility = System.Windows.Visibility.Collapsed;
                    LocalPivot.Margin = new Thickness(0, 0, 0, 0);
                }
            }
            catch (Exception ex)
            {
 		        CrashMessage("Tier1", "Tier1", ex);
            }
        }

        /// <summary>
        /// Parses #AARRGGBB by reading two hex digits at offsets 1, 3, 5 and 7; for example,
        /// #FF336699 gives A 255, R 51, G 102, B 153. A string shorter than nine characters, or one
        /// with non-hex digits, throws. That shows the crash alert and falls back to white under
        /// the dark theme and black otherwise.
        /// </summary>
        private Color StringToColor(string ColorString)
        {
            try
            {
                // The format of the color string is:
                // #AARRGGBB
                Color c = new Color();
                c.A = Convert.ToByte(ColorString.Substring(1, 2), 16);
                c.R = Convert.ToByte(ColorString.Substring(3, 2), 16);
                c.G = Convert.ToByte(ColorString.Substring(5, 2), 16);
                c.B = Convert.ToByte(ColorString.Substring(7, 2), 16);
                return c;
            }
            catch (Exception ex)
            {
                CrashMessage("Tier1", "StringToColor", ex);
                Visibility Dark = (Visibility)Application.Current.Resources["PhoneDarkThemeVisibility"];
                if (Dark == System.Windows.Visibility.Visible)
                {
                    return Colors.White;  
                }
                else
                {
                    return Colors.Black;  
                }
            }
        }

        // The result of the refreshing
        void DataFetcher_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                // LocalPivot is nulled when the page is left by Back, so a response arriving
                // afterward is dropped here.
                if (LocalPivot == null)
                {
                    return;
                }
                // The page is HTML-decoded before parsing, which turns &nbsp; entities into
                // U+00A0, the character ParseMainPage uses to detect indentation.
                string Result = (e.Error != null) ? "" : HttpUtility.HtmlDecode(e.Result);
                // A response without any option tag is treated the same as a network error.
                if ((e.Error != null) || (Result.IndexOf("<option value=\"") == -1))
                {
                    // Give up after five more tries, and remove the progress bar
                    if (++Retries > 5)
                    {
                        // Retries reaches 6 on the sixth failed response, so at most six requests
                        // are made in all. The pivot then stays disabled, and only the progress
                        // bar is removed.
                        LayoutRoot.Children.Remove(LayoutRoot.Children[LayoutRoot.Children.Count - 1]);
                        return;
                    }

                    // Get the application settings
                    IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;

                    // Then re-connect
                    WebClient DataFetcher = new WebClient();
                    DataFetcher.DownloadStringAsync(new Uri(appSettings["CurrentRegionLink"].ToString(), UriKind.Absolute));
                    DataFetcher.DownloadStringCompleted += DataFetcher_DownloadStringCompleted;
                }
                else
                {
                    // The pivot is enabled only after parsing returns, and parsing errors are
                    // caught inside ParseMainPage, so this step still runs after a parse failure.
                    ParseMainPage(Result);

                    // Resume element enability
                    LocalPivot.IsEnabled = true;

                    // Remove the progress bar
                    LayoutRoot.Children.Remove(LayoutRoot.Children[LayoutRoot.Children.Count - 1]);
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier1", "DataFetcher_DownloadStringCompleted", ex);
            }
        }

        /// <summary>
        /// Scans PageContent for option elements in order, keeping i just past the latest match;
        /// for &lt;option value="abc"&gt;News&lt;/option&gt; it extracts URL abc and Title News.
        /// The first option found is never listed, and it becomes the pivot header only when the
        /// page has no indentation. With indentation, each unindented option opens a new pivot and
        /// is also its first entry, while indented options lose their three no-break spaces and
        /// join the current pivot. Without indentation, all later options go into the single pivot.
        /// </summary>
        private void ParseMainPage(string PageContent)
        {
            try
            {
                // Get the application settings
                IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;

                // i: For progressive browsing
                int i = 0;

                // PivotIndex: The pivot index
                int PivotIndex = -1;

                // ItemSource: The index of items
                int ItemSource = 0;

                // IndicatorBase: The base of the indicator
                bool IndicatorBase = true;
                
                // Sub-Level Indicator
                bool LowerLevel;
                // Three no-break spaces anywhere in the page mark a two-level page, where indented
                // options are sub-items of the unindented option before them.
                if (PageContent.IndexOf("\u00A0\u00A0\u00A0") != -1)
                {
                    LowerLevel = true;
                }
                else
                {
                    LowerLevel = false;
                }

                // Find the option list
                while (true)
                {
                    // Find the start of the category title
                    i = PageContent.IndexOf("<option value=\"", i);
                    if (i == -1)
                    {
                        // Done
                        break;
                    }
                    // Stepping one past the '<' makes the next search from i find the quote after
                    // value= rather than this same match, and it keeps the loop moving forward.
                    i++;

                    // Find the end of the option list
                    int EndOptionCore = PageContent.IndexOf("</option>", i);
                    if (EndOptionCore == -1)
                    {
                        // Done
                        break;
                    }

                    // Find the start of the URL
                    int StartURL = PageContent.IndexOf("\"", i);
                    if (StartURL == -1)
                    {
                        // Done
                        break;
                    }

                    // Find the end of the URL
                    if (StartURL > EndOptionCore)
                    {
                        // An option whose opening quote lies past its own closing tag is skipped.
                        // Because i has already advanced, the next pass searches further into the
                        // page.
                        continue;
                    }
                    int EndURL = PageContent.IndexOf("\"", StartURL + 1);
                    if (EndURL == -1)
                    {
                        // Done
                        break;
                    }
                    if (EndURL > EndOptionCore)
                    {
                        continue;
                    }
                    string URL = PageContent.Substring(StartURL + 1, EndURL - StartURL - 1);

                    // Find the start of the title
                    int StartTitle = PageContent.IndexOf(">", i);
                    if (StartTitle == -1)
                    {
                        // Done
                        break;
                    }

                    // Find the end of the title
                    if (StartTitle > EndOptionCore)
                    {
                        continue;
                    }
                    // The title runs from the first '>' after the option start to the next '<',
                    // which is the closing tag when the option holds plain text.
                    int EndTitle = PageContent.IndexOf("<", StartTitle);
                    if (EndTitle == -1)
                    {
                        // Done
                        break;
                    }
                    if (StartTitle > EndOptionCore)
                    {
                        continue;
                    }
                    string Title = PageContent.Substring(StartTitle + 1, EndTitle - StartTitle - 1);

                    // IndicatorBase is true only for the first option processed, which is consumed
                    // here and never added as a list entry.
                    if (IndicatorBase)
                    {
                        // Change the indicator base
                        IndicatorBase = false;

                        // Add the pivot
                        if (LowerLevel == false)
                        {
                            PivotIndex = PivotIndex + 1;
                            ItemSource = 0;
                            PivotItem LocalPivotItem = new PivotItem();
                            LocalPivotItem.Header = Title;
                            ListBox LocalListBox = new ListBox();
                            LocalListBox.SelectionChanged += ListBox_SelectionChanged;
                            LocalPivotItem.Content = LocalListBox;
                            LocalPivot.Items.Add(LocalPivotItem);
                        }
                    }
                    else
                    {
                        // Test whether this is the end of the page
                        int IndicatorA = PageContent.LastIndexOf("</option>", i);
                        // Searching backward from the current option, if the nearest </span> comes
                        // after the nearest </option>, a span has closed since the previous
                        // option. That is taken as the end of the list, and parsing stops.
                        int IndicatorB = PageContent.LastIndexOf("</span>", i);
                        if ((IndicatorA != -1) && (IndicatorB != -1))
                        {
                            if (IndicatorA < IndicatorB)
                            {
                                break;
                            }
                        }

                        // Add new category
                        if ((PivotIndex == -1) || ((LowerLevel == true) && (Title.IndexOf("\u00A0\u00A0\u00A0") == -1)))
                        {
                            // Increase the pivot counter
                            PivotIndex = PivotIndex + 1;

                            // Reset the item counter
                            ItemSource = 0;

                            // Add new category
                            PivotItem LocalPivotItem = new PivotItem();
                            // A pivot opens when none exists yet, or on a two-level page when the
                            // title is unindented. The same title is then also added below as item
                            // 0 of its own list.
                            LocalPivotItem.Header = Title;
                            ListBox LocalListBox = new ListBox();
                            LocalListBox.SelectionChanged += ListBox_SelectionChanged;
                            LocalPivotItem.Content = LocalListBox;
                            LocalPivot.Items.Add(LocalPivotItem);
                        }
                        else
                        {
                            // Remove the indentation
                            Title = Title.Replace("\u00A0\u00A0\u00A0", "");
                        }

                        // Add new item
                        TextBlock LocalTextBlock = new TextBlock();
                        LocalTextBlock.Text = Title;
                        // Font size, color and padding come from settings that must exist and hold
                        // an integer, a #AARRGGBB string and an integer. A missing key throws and
                        // abandons the remaining options.
                        LocalTextBlock.FontSize = Convert.ToInt32(appSettings["CategoryFontSize"].ToString());
                        LocalTextBlock.Foreground = new SolidColorBrush(StringToColor(appSettings["CategoryColor"].ToString()));
                        LocalTextBlock.Padding = new Thickness(Convert.ToInt32(appSettings["GlobalPadding"].ToString()));
                        ((ListBox)((PivotItem)LocalPivot.Items[PivotIndex]).Content).Items.Add(LocalTextBlock);

                        // Cache the title
                        string CacheTitle = "CacheTitle-" + PivotIndex.ToString() + "-" + ItemSource.ToString();
                        // Keys combine pivot and item position, so the third entry of the second
                        // pivot is CacheTitle-1-2, matching Index1=1 and Index2=2 in the
                        // navigation query.
                        if (appSettings.Contains(CacheTitle) == true)
                        {
                            appSettings[CacheTitle] = Title;
                        }
                        else
                        {
                            appSettings.Add(CacheTitle, Title);
                        }

                        // Cache the URL
                        string BaseURL = appSettings["CurrentRegionLink"].ToString();
                        string BaseURLStage1 = BaseURL.Substring(0, BaseURL.IndexOf("/", 7));
                        string BaseURLStage2 = BaseURL.Substring(BaseURL.IndexOf("/", 7));
                        string CacheURL = "CacheURL-" + PivotIndex.ToString() + "-" + ItemSource.ToString();
                        string URLMerge = BaseURLStage1 + "/" + URL + BaseURLStage2;
                        if (appSettings.Contains(CacheURL) == true)
                        {
                            appSettings[CacheURL] = URLMerge;
                        }
                        else
                        {
                            appSettings.Add(CacheURL, URLMerge);
                        }

                        // Update item counter
                        ItemSource++;
                    }
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier1", "ParseMainPage", ex);
            }
        }

        /// <summary>
        /// Finds which pivot owns the sending ListBox by reference and uses that pivot's position
        /// as Index1.
        /// </summary>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (LocalPivot == null)
                {
                    return;
                }
                // Check the source of the event
                for (int i = 0; i < LocalPivot.Items.Count; i++)
                {
                    if (sender == ((PivotItem)LocalPivot.Items[i]).Content)
                    {
                        // Check the clicked item
                        int ClickSelected = ((ListBox)sender).SelectedIndex;
                        // Clearing the selection lets the same entry be tapped again. That
                        // assignment raises SelectionChanged once more with index -1, which this
                        // check ignores.
                        if (ClickSelected != -1)
                        {
                            // Ignore the event
                            ((ListBox)sender).SelectedIndex = -1;

                            // Navigate to the second tier
                            this.NavigationService.Navigate(new Uri("/Tier2.xaml?Index1=" + i.ToString() + "&Index2=" + ClickSelected.ToString(), UriKind.Relative));
                        }

                        // Done
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier1", "ListBox_SelectionChanged", ex);
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // Only a Back navigation clears the cache, so cached titles and URLs remain in
                // settings while a page opened from here is showing.
                if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
                {
                    // Clear historical cache
                    int i, j;
                    IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
                    j = appSettings.Keys.Count;
                    string[] arrKeys = new string[j];
                    // Keys are copied to an array first, so removing settings does not alter the
                    // collection being looped over.
                    appSettings.Keys.CopyTo(arrKeys, 0);
                    for (i = 0; i < j; i++)
                    {
                        // Every key starting with Cache is removed. That covers the CacheTitle and
                        // CacheURL entries and also CacheDisplayImageURL, which PicH reads.
                        if (arrKeys[i].IndexOf("Cache") == 0)
                        {
                            if (appSettings.Contains(arrKeys[i]))
                            {
                                appSettings.Remove(arrKeys[i]);
                            }
                        }
                    }
                    // With LocalPivot null, pending download completions and selection events bail
                    // out at their null checks.
                    LocalPivot = null;
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier1", "OnNavigatedFrom", ex);
            }
        }

        private void CrashMessage(string Class, string Function, Exception ex)
        {
            // Show message
            ResourceManager rm = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
            // Same reporting routine as in PicH: a localized alert, then an encoded GET whose
            // response is ignored.
            MessageBox.Show(rm.GetString("CrashMessage"));

            // Log exception
            string Message = Class + "\r\n" + Function + "\r\n" + ex.Message + "\r\n" + "====" + "\r\n";
            Message = HttpUtility.UrlEncode(Message);
            WebClient Diagnosis = new WebClient();
            Diagnosis.DownloadStringAsync(new Uri("http://crashreports.example/WorldNews/CrashMessage.php?message=" + Message, UriKind.Absolute));
        }
    }
}
