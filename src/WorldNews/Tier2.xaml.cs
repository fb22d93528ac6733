/*
 * Shows a pivot of news categories for one group and fills each category's list from numbered
 * archive pages that are downloaded and scraped one after another. Selecting a pivot item starts a
 * new download chain at page "1.html". Each page that passes the checks is parsed into numbered
 * "CacheNews…" entries in IsolatedStorageSettings, and the next page number is requested.
 * GenerateItem turns those stored entries into list rows, at most 1000 at a time starting at
 * "CacheNewsStart", and the Prev and Next buttons move that window. Every handler stops early once
 * LocalPivot has been set to null by a back navigation, so late downloads and image events leave
 * the page alone.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Marketplace;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using Microsoft.Phone.Tasks;
using Microsoft.Advertising.Mobile.UI;
using System.Resources;
using System.Reflection;

namespace WorldNews
{
    public partial class Tier2 : PhoneApplicationPage
    {
        // The chain of archive pages being loaded, and how often its current page has been asked again
        int Chain = 0, Retries = 0;

        /// <summary>
        /// Sets up the page shell: the localized title, turnstile navigation transitions, a
        /// minimized application bar with Prev and Next buttons, and the ad banner. Pivot items are
        /// not created here; OnNavigatedTo builds them from the query string.
        /// </summary>
        public Tier2()
        {
            try
            {
                InitializeComponent();

                // Every localized string on this page comes from the "WorldNews.AppResources"
                // resource set; the other methods create their own ResourceManager the same way.
                ResourceManager resources = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                LocalPivot.Title = resources.GetString("NewsList");

                // Turnstile animations are attached for both directions, entering and leaving, so
                // that back and forward navigation animate symmetrically.
                NavigationInTransition navInTransition = new NavigationInTransition();
                navInTransition.Backward = new TurnstileTransition { Mode = TurnstileTransitionMode.BackwardIn };
                navInTransition.Forward = new TurnstileTransition { Mode = TurnstileTransitionMode.ForwardIn };

                NavigationOutTransition navOutTransition = new NavigationOutTransition();
                navOutTransition.Backward = new TurnstileTransition { Mode = TurnstileTransitionMode.BackwardOut };
                navOutTransition.Forward = new TurnstileTransition { Mode = TurnstileTransitionMode.ForwardOut };

                Microsoft.Phone.Controls.TransitionService.SetNavigationInTransition(this, navInTransition);
                Microsoft.Phone.Controls.TransitionService.SetNavigationOutTransition(this, navOutTransition);

                this.ApplicationBar = new ApplicationBar();
                this.ApplicationBar.Mode = ApplicationBarMode.Minimized;

                // Buttons are created in Prev, Next order, which fixes their left-to-right order
                // on the bar.
                ApplicationBarIconButton prev = new ApplicationBarIconButton(new Uri("/Images/appbar.transport.rew.rest.png", UriKind.Relative));
                ApplicationBarIconButton next = new ApplicationBarIconButton(new Uri("/Images/appbar.transport.ff.rest.png", UriKind.Relative));

                prev.Text = resources.GetString("Prev");
                next.Text = resources.GetString("Next");

                this.ApplicationBar.Buttons.Add(prev);
                this.ApplicationBar.Buttons.Add(next);

                prev.Click += new EventHandler(Prev_Click);
                next.Click += new EventHandler(Next_Click);

                // For a licensed (non-trial) install the ad control is collapsed and the pivot
                // margin is set to zero, so the list can use the space the banner would take.
                LicenseInformation licenseInformation = new LicenseInformation();
                if (licenseInformation.IsTrial() == false)
                {
                    adControl1.Visibility = Visibility.Collapsed;
                    LocalPivot.Margin = new Thickness(0, 0, 0, 0);
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "Tier2", ex);
            }
        }

        /// <summary>
        /// Moves the visible window forward by one block of 1000 entries, but only when the entry
        /// at the first index of the next block is already cached. For example, with
        /// "CacheNewsStart" at 0 it checks "CacheNews-1000" and, if that exists, shows entries 1000
        /// to 1999.
        /// </summary>
        private void Next_Click(object sender, EventArgs e)
        {
            try
            {
                if (LocalPivot == null)
                {
                    return;
                }
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

                // "CacheNewsStart" is stored as a string; LocalPivot_SelectionChanged sets it to
                // "0" whenever a category is loaded.
                int Start = Convert.ToInt32(settings["CacheNewsStart"].ToString());

                if (settings.Contains("CacheNews-" + (Start + 1000).ToString()))
                {
                    Start += 1000;

                    if (settings.Contains("CacheNewsStart"))
                    {
                        settings["CacheNewsStart"] = Start.ToString();
                    }
                    else
                    {
                        settings.Add("CacheNewsStart", Start.ToString());
                    }

                    // Only the selected pivot item's list is cleared and refilled. GenerateItem
                    // starts at CacheNewsStart plus the current item count, so clearing first
                    // makes it begin exactly at the new Start.
                    ListBox lb = (LocalPivot.Items[LocalPivot.SelectedIndex] as PivotItem).Content as ListBox;
                    lb.Items.Clear();

                    GenerateItem(LocalPivot.SelectedIndex);
                    // UpdateLayout runs before scrolling so the newly added rows exist in the
                    // layout when the list scrolls to the top row.
                    lb.UpdateLayout();
                    lb.ScrollIntoView(lb.Items[0]);
                }
                else
                {
                    ResourceManager resources = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                    MessageBox.Show(resources.GetString("NoNextNews"));
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "Next_Click", ex);
            }
        }

        /// <summary>
        /// Moves the window back one block of 1000 entries when the current block is not the first
        /// one. For example, Start 2000 becomes 1000 and shows entries 1000 to 1999, scrolled to
        /// the bottom row so that reading continues from where the later block began.
        /// </summary>
        private void Prev_Click(object sender, EventArgs e)
        {
            try 
            {
                if (LocalPivot == null)
                {
                    return;
                }
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

                int Start = Convert.ToInt32(settings["CacheNewsStart"].ToString());

                // Start is a multiple of 1000, so anything above 999 means at least one earlier
                // block exists; at 0 the "NoPrevNews" message is shown instead.
                if (Start > 999)
                {
                    Start -= 1000;
                    if (settings.Contains("CacheNewsStart"))
                    {
                        settings["CacheNewsStart"] = Start.ToString();
                    }
                    else
                    {
                        settings.Add("CacheNewsStart", Start.ToString());
                    }

                    ListBox lb = (LocalPivot.Items[LocalPivot.SelectedIndex] as PivotItem).Content as ListBox;
                    lb.Items.Clear();

                    GenerateItem(LocalPivot.SelectedIndex);

                    lb.UpdateLayout();
                    lb.ScrollIntoView(lb.Items[lb.Items.Count - 1]);
                }
                else
                {
                    ResourceManager resources = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                    MessageBox.Show(resources.GetString("NoPrevNews"));
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "Prev_Click", ex);
            }
        }

        /// <summary>
        /// Parses a colour string of the form "#AARRGGBB" by skipping the first character and
        /// reading four two-digit hex pairs. For example, "#FF336699" gives A=255, R=51, G=102,
        /// B=153.
        /// </summary>
        private Color StringToColor(string ColorString)
        {
            try
            {
                Color color = new Color();
                color.A = Convert.ToByte(ColorString.Substring(1, 2), 16);
                color.R = Convert.ToByte(ColorString.Substring(3, 2), 16);
                color.G = Convert.ToByte(ColorString.Substring(5, 2), 16);
                color.B = Convert.ToByte(ColorString.Substring(7, 2), 16);
                return color;
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "StringToColor", ex);

                // If the string is malformed, for example too short or not hex, the crash report
                // is sent and a colour that contrasts with the current theme is returned: white on
                // the dark theme, black otherwise.
                if ((Visibility)Application.Current.Resources["PhoneDarkThemeVisibility"] == Visibility.Visible)
                    return Colors.White;
                else
                    return Colors.Black;
            }
        }

        /// <summary>
        /// Clears the selection in the current list when leaving, so that tapping the same row
        /// after coming back raises SelectionChanged again. Setting it to -1 also raises
        /// ListBox_SelectionChanged, which ignores index -1.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                if (LocalPivot == null)
                {
                    return;
                }
                if (LocalPivot.SelectedIndex < LocalPivot.Items.Count)
                {
                    (((PivotItem)LocalPivot.Items[LocalPivot.SelectedIndex]).Content as ListBox).SelectedIndex = -1;
                }
                // On a back navigation the page is being left for good. Nulling LocalPivot is the
                // signal every handler checks, so pending downloads and image events stop touching
                // the page.
                if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
                {
                    LocalPivot = null;
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "OnNavigatedFrom", ex); 
            }
        }

        /// <summary>
        /// Builds the pivot only on a fresh forward navigation that carries both "Index1" (the
        /// group) and "Index2" (the category within it). When the page is returned to, it keeps the
        /// items it already has.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                string strIndex1;
                string strIndex2;

                if (this.NavigationContext.QueryString.TryGetValue("Index1", out strIndex1) && this.NavigationContext.QueryString.TryGetValue("Index2", out strIndex2) && e.NavigationMode == System.Windows.Navigation.NavigationMode.New)
                {
                    int intIndex1 = Convert.ToInt32(strIndex1);
                    int intIndex2 = Convert.ToInt32(strIndex2);
                    // Adds one pivot item per stored title "CacheTitle-{Index1}-{i}", counting i
                    // up from 0 until a key is missing. Pivot position i therefore matches child
                    // index i of that group.
                    for (int i = 0; settings.Contains("CacheTitle-" + (intIndex1).ToString() + "-" + i.ToString()); i++)
                    {
                        PivotItem pi = new PivotItem();
                        pi.Header = settings["CacheTitle-" + (intIndex1).ToString() + "-" + i.ToString()].ToString();
                        LocalPivot.Items.Add(pi);

                        ListBox lb = new ListBox();
                        // Each list takes the width of the first pivot item. GenerateItem later
                        // reads that width to size titles, abstracts and separators.
                        lb.Width = (LocalPivot.Items[0] as PivotItem).ActualWidth;
                        lb.SelectionChanged += new SelectionChangedEventHandler(ListBox_SelectionChanged);
                        (LocalPivot.Items[i] as PivotItem).Content = lb;
                    }
                    // The selection is set before the handler is attached, and the handler is then
                    // called by hand once. This way the initial load runs exactly one time for the
                    // chosen category.
                    LocalPivot.SelectedIndex = intIndex2;
                    LocalPivot.SelectionChanged += new SelectionChangedEventHandler(LocalPivot_SelectionChanged);
                    LocalPivot_SelectionChanged(LocalPivot, null);
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "OnNavigatedTo", ex);
            }
        }

        /// <summary>
        /// Starts loading the selected category. It clears every list, finds that category's stored
        /// URL by its title, resets the cached entry sequence and the window start, and begins a
        /// new download chain at page 1.
        /// </summary>
        private void LocalPivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (LocalPivot == null)
                {
                    return;
                }
                ResourceManager resources = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                LocalPivot.Title = resources.GetString("NewsList");

                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

                // All lists are cleared, not only the selected one, because the cached entries are
                // shared by every category and are about to be replaced.
                int i = 0;
                for (; i < LocalPivot.Items.Count; i++)
                {
                    ListBox lb = (LocalPivot.Items[i] as PivotItem).Content as ListBox;
                    lb.Items.Clear();
                }

                int intChild = 0;
                bool fetched = false;
                // Searches every group i, and within it every child intChild, for a stored title
                // equal to the selected pivot header. The nested breaks leave i and intChild
                // pointing at the match.
                for (i = 0; settings.Contains("CacheTitle-" + i.ToString() + "-0"); i++)
                {
                    intChild = 0;
                    for (; settings.Contains("CacheTitle-" + i.ToString() + "-" + intChild.ToString()); intChild++)
                    {
                        if ((LocalPivot.Items[LocalPivot.SelectedIndex] as PivotItem).Header == settings["CacheTitle-" + i.ToString() + "-" + intChild.ToString()])
                        {
                            fetched = true;
                            break;
                        }
                    }
                    if (fetched == true)
                    {
                        break;
                    }
                }

                // If no title matched, fetched stays false and nothing is loaded. The lists are
                // left empty.
                if (fetched && settings.Contains("CacheURL-" + i.ToString() + "-" + intChild.ToString()))
                {
                    // Archive pages are numbered files under the category URL. The chain starts at
                    // "1.html", and NewsFetcher_DownloadStringCompleted then increments the number
                    // page by page.
                    string PageURL = settings["CacheURL-" + i.ToString() + "-" + intChild.ToString()].ToString() + "1.html";

                    WebClient NewsFetcher = new WebClient();
                    // ++Chain tags this download with a new chain number. Completions from chains
                    // started earlier no longer match Chain and are dropped.
                    NewsFetcher.DownloadStringAsync(new Uri(PageURL), ++Chain);
                    NewsFetcher.BaseAddress = PageURL;
                    NewsFetcher.DownloadStringCompleted += new DownloadStringCompletedEventHandler(NewsFetcher_DownloadStringCompleted);
                    Retries = 0;

                    // Removing "CacheNews-0" makes ParsePage's scan for a free slot stop at 0. The
                    // new chain therefore overwrites the cached entries from the start instead of
                    // appending after old ones.
                    if (settings.Contains("CacheNews-0"))
                    {
                        settings.Remove("CacheNews-0");
                    }
                    if (settings.Contains("CacheNewsStart"))
                    {
                        settings["CacheNewsStart"] = "0";
                    }
                    else
                    {
                        settings.Add("CacheNewsStart", "0");
                    }
                    // "CacheCurrentURL" is the prefix that a downloaded page's canonical link must
                    // contain for its entries to be accepted.
                    if (settings.Contains("CacheCurrentURL"))
                    {
                        settings["CacheCurrentURL"] = settings["CacheURL-" + i.ToString() + "-" + intChild.ToString()].ToString();
                    }
                    else
                    {
                        settings.Add("CacheCurrentURL", settings["CacheURL-" + i.ToString() + "-" + intChild.ToString()].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "LocalPivot_SelectionChanged", ex);
            }
        }

        /// <summary>
        /// Handles one finished page of the current chain. Failed or incomplete downloads are
        /// retried, a page whose canonical link does not belong to the current category ends the
        /// chain, and a good page is parsed before the next page number is requested with the same
        /// chain tag.
        /// </summary>
        private void NewsFetcher_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                // A result tagged with an older chain number belongs to a category that is no
                // longer selected, so it is ignored.
                if (LocalPivot == null || !Chain.Equals(e.UserState))
                {
                    return;
                }
                if (e.Error != null)
                {
                    // Retries counts consecutive failures for the current page. Up to five
                    // re-requests of the same URL are made, and on the sixth failure the chain
                    // stops quietly.
                    if (++Retries > 5)
                    {
                        return;
                    }
                    string BaseAddress = ((WebClient)sender).BaseAddress;
                    WebClient NewsFetcher = new WebClient();
                    NewsFetcher.DownloadStringAsync(new Uri(BaseAddress), Chain);
                    NewsFetcher.BaseAddress = BaseAddress;
                    NewsFetcher.DownloadStringCompleted += new DownloadStringCompletedEventHandler(NewsFetcher_DownloadStringCompleted);
                }
                else
                {
                    IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

                    int i = 0, intChild = 0;
                    bool fetched = false;
                    // The same title search as in LocalPivot_SelectionChanged, repeated here to
                    // find intChild. intChild is then passed to ParsePage as the pivot item index
                    // whose list gets the new rows.
                    for (i = 0; settings.Contains("CacheTitle-" + i.ToString() + "-0"); i++)
                    {
                        intChild = 0;
                        for (; settings.Contains("CacheTitle-" + i.ToString() + "-" + intChild.ToString()); intChild++)
                        {
                            if ((LocalPivot.Items[LocalPivot.SelectedIndex] as PivotItem).Header == settings["CacheTitle-" + i.ToString() + "-" + intChild.ToString()])
                            {
                                fetched = true;
                                break;
                            }
                        }
                        if (fetched == true)
                        {
                            break;
                        }
                    }

                    // The decoded copy is used only for the checks below. ParsePage receives the
                    // raw e.Result and decodes each extracted field itself.
                    string DecodedPage = System.Net.HttpUtility.HtmlDecode(e.Result);

                    int Start = -1, End = -1;

                    // End is the ">" closing the canonical link tag, so the range Start to End
                    // covers that tag's attributes.
                    Start = DecodedPage.IndexOf("<link rel=\"canonical\" href=\"");
                    if (Start != -1)
                    {
                        End = DecodedPage.IndexOf(">", Start);
                    }

                    // A page without any "</cite><p>" entry marker, or without a complete
                    // canonical link, is treated like a failed download and retried under the same
                    // five-attempt limit.
                    if (DecodedPage.IndexOf("</cite><p>") == -1 || Start == -1 || End == -1)
                    {
                        if (++Retries > 5)
                        {
                            return;
                        }
                        string BaseAddress = ((WebClient)sender).BaseAddress;
                        WebClient NewsFetcher = new WebClient();
                        NewsFetcher.DownloadStringAsync(new Uri(BaseAddress), Chain);
                        NewsFetcher.BaseAddress = BaseAddress;
                        NewsFetcher.DownloadStringCompleted += new DownloadStringCompletedEventHandler(NewsFetcher_DownloadStringCompleted);
                    }
                    else if (!settings.Contains("CacheCurrentURL") || DecodedPage.Substring(Start, End - Start).IndexOf(settings["CacheCurrentURL"].ToString()) == -1)
                    {
                        // The canonical link does not contain the current category URL, so the
                        // page is not part of this category's sequence. The chain ends here
                        // without requesting further pages.
                        return;
                    }
                    else
                    {
                        // Retries is reset only after a page parses, so the five-attempt limit
                        // applies to each page separately.
                        ParsePage(e.Result, intChild);
                        Retries = 0;

                        string BaseAddress = ((WebClient)sender).BaseAddress;
                        // Takes the number between the last "/" and ".html" and adds one. For
                        // example, ".../3.html" gives "3", then "4", so the next request goes to
                        // ".../4.html".
                        string PageNumber = BaseAddress.Substring(BaseAddress.LastIndexOf("/") + 1, BaseAddress.LastIndexOf(".html") - BaseAddress.LastIndexOf("/") - 1);
                        PageNumber = (Convert.ToInt32(PageNumber) + 1).ToString();
                        string PageURL = BaseAddress.Substring(0, BaseAddress.LastIndexOf("/") + 1) + PageNumber + ".html";

                        WebClient NewsFetcher = new WebClient();
                        NewsFetcher.DownloadStringAsync(new Uri(PageURL), Chain);
                        NewsFetcher.BaseAddress = PageURL;
                        NewsFetcher.DownloadStringCompleted += new DownloadStringCompletedEventHandler(NewsFetcher_DownloadStringCompleted);
                    }
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "NewsFetcher_DownloadStringCompleted", ex);
            }
        }

        /// <summary>
        /// Appends rows to the list of pivot item Index for cached entries from CacheNewsStart plus
        /// the rows already shown, up to the end of the 1000-entry window or the first missing
        /// "CacheNews-n" marker. ParsePage calls it after each stored entry, so only the new
        /// entries are added.
        /// </summary>
        private void GenerateItem(int Index)
        {
            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

                // Example: with CacheNewsStart 1000 and 5 rows already listed, the loop starts at
                // entry 1005 and can run up to 1999.
                int _child = Convert.ToInt32(settings["CacheNewsStart"].ToString()) + ((LocalPivot.Items[Index] as PivotItem).Content as ListBox).Items.Count;
                for (; _child < Convert.ToInt32(settings["CacheNewsStart"].ToString()) + 1000; _child++)
                {
                    if (!settings.Contains("CacheNews-" + (_child).ToString()))
                    {
                        break;
                    }
                    // Each row is a vertical panel. Child 0 is the title line, child 1 is the
                    // image row when an image exists, then the text block below it, then a gray
                    // separator. AdjustLayout depends on this child order.
                    StackPanel newItem = new StackPanel();
                    StackPanel newImg = new StackPanel();
                    // The panel's Tag keeps the full abstract text so that AdjustLayout can split
                    // it between the image row and the block below.
                    newItem.Tag = settings["CacheNewsContent-" + (_child).ToString()].ToString();
                    newImg.Orientation = Orientation.Horizontal;

                    StackPanel sp = new StackPanel();
                    TextBlock tb1 = new TextBlock();
                    TextBlock tb2 = new TextBlock();
                    Rectangle r1 = new Rectangle();
                    Rectangle r2 = new Rectangle();
                    sp.Orientation = Orientation.Horizontal;
                    sp.Children.Add(r1);
                    sp.Children.Add(r2);
                    sp.Children.Add(tb1);
                    sp.Children.Add(tb2);
                    newItem.Children.Add(sp);

                    // Even and odd absolute entry indexes use the "Title1" and "Title2" font size
                    // and colour settings, so neighbouring rows alternate in style.
                    if (_child % 2 == 0)
                    {
                        tb1.FontSize = Convert.ToInt32(settings["Title1FontSize"].ToString());
                        tb1.Foreground = new SolidColorBrush(StringToColor(settings["Title1Color"].ToString()));
                        tb2.FontSize = Convert.ToInt32(settings["Title1FontSize"].ToString());
                        tb2.Foreground = new SolidColorBrush(StringToColor(settings["Title1Color"].ToString()));
                        r1.Fill = new SolidColorBrush(StringToColor(settings["Title1Color"].ToString()));
                    }
                    else
                    {
                        tb1.FontSize = Convert.ToInt32(settings["Title2FontSize"].ToString());
                        tb1.Foreground = new SolidColorBrush(StringToColor(settings["Title2Color"].ToString()));
                        tb2.FontSize = Convert.ToInt32(settings["Title2FontSize"].ToString());
                        tb2.Foreground = new SolidColorBrush(StringToColor(settings["Title2Color"].ToString()));
                        r1.Fill = new SolidColorBrush(StringToColor(settings["Title2Color"].ToString()));
                    }

                    // Both rectangles are given zero width, so they take no horizontal space from
                    // the title.
                    r1.Width = 0;
                    r2.Width = 0;

                    tb1.TextWrapping = TextWrapping.Wrap;
                    tb2.TextWrapping = TextWrapping.Wrap;
                    tb1.Padding = new Thickness(Convert.ToInt32(settings["GlobalPadding"].ToString()));
                    tb2.Padding = new Thickness(Convert.ToInt32(settings["GlobalPadding"].ToString()));
                    // Rows are numbered from 1 by their absolute index. Entry 1004 is shown as
                    // "1005. ".
                    tb1.Text = (_child + 1).ToString() + ". ";
                    tb2.Text = settings["CacheNewsTitle-" + (_child).ToString()].ToString();
                    // Leading spaces are removed first and then leading tabs. So " \tA" becomes
                    // "A", but "\t A" becomes " A".
                    while (tb2.Text.IndexOf(" ") == 0)
                    {
                        tb2.Text = tb2.Text.Substring(1);
                    }
                    while (tb2.Text.IndexOf("\t") == 0)
                    {
                        tb2.Text = tb2.Text.Substring(1);
                    }
                    tb2.Width = ((LocalPivot.Items[Index] as PivotItem).Content as ListBox).Width - tb1.ActualWidth - r1.Width - r2.Width;
                    r1.Height = tb2.ActualHeight;
                    r2.Height = tb2.ActualHeight;

                    // The image and abstract preview parts are built only when the
                    // "NewsContentPreview" setting is the string "true".
                    if (settings["NewsContentPreview"].ToString() == "true")
                    {
                        TextBlock ImgAbstract = new TextBlock();
                        TextBlock tb3 = new TextBlock();
                        ImgAbstract.TextWrapping = TextWrapping.Wrap;
                        tb3.TextWrapping = TextWrapping.Wrap;
                        ImgAbstract.FontSize = Convert.ToInt32(settings["ContentFontSize"].ToString());
                        tb3.FontSize = Convert.ToInt32(settings["ContentFontSize"].ToString());
                        ImgAbstract.Foreground = new SolidColorBrush(StringToColor(settings["ContentColor"].ToString()));
                        tb3.Foreground = new SolidColorBrush(StringToColor(settings["ContentColor"].ToString()));
                        ImgAbstract.Padding = new Thickness(Convert.ToInt32(settings["GlobalPadding"].ToString()));
                        tb3.Padding = new Thickness(Convert.ToInt32(settings["GlobalPadding"].ToString()));
                        // An empty image URL means ParsePage found no background image for this
                        // entry. In that case the row has no image row, and the abstract goes
                        // straight into tb3.
                        if (settings["CacheNewsImg-" + (_child).ToString()].ToString() != "")
                        {
                            Image img = new Image();
                            img.Source = new BitmapImage(new Uri(settings["CacheNewsImg-" + (_child).ToString()].ToString()));
                            // The image height is four times the content font size. AdjustLayout
                            // later fits the abstract beside the image to that height.
                            img.Height = Convert.ToInt32(settings["ContentFontSize"].ToString()) * 4;
                            img.SizeChanged += new SizeChangedEventHandler(Image_SizeChanged);
                            img.ImageOpened += new EventHandler<RoutedEventArgs>(Image_ImageOpened);
                            // The image's Tag points to its row panel so that the image events can
                            // hand the whole row to AdjustLayout.
                            img.Tag = newItem;

                            newImg.Children.Add(img);
                            newImg.Children.Add(ImgAbstract);
                            newItem.Children.Add(newImg);
                        }
                        newItem.Children.Add(tb3);
                        // tb3 first gets the whole abstract. AdjustLayout moves part of it next to
                        // the image once the image has a size.
                        tb3.Text = settings["CacheNewsContent-" + (_child).ToString()].ToString();
                        tb3.Width = ((LocalPivot.Items[Index] as PivotItem).Content as ListBox).Width;
                    }

                    // A 2-pixel gray rectangle as wide as the list separates consecutive rows.
                    Rectangle r = new Rectangle();
                    r.Width = ((LocalPivot.Items[Index] as PivotItem).Content as ListBox).Width;
                    r.Fill = new SolidColorBrush(Colors.Gray);
                    r.Height = 2;
                    newItem.Children.Add(r);
                    
                    ((LocalPivot.Items[Index] as PivotItem).Content as ListBox).Items.Add(newItem);
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "GenerateItem", ex);
            }
        }

        /// <summary>
        /// Scrapes every entry of one archive page. Each "&lt;/cite&gt;&lt;p&gt;" marker is one
        /// entry, and the title, link and image for it are found by searching backward from the
        /// marker. Each entry is stored under the next free "CacheNews-n" index and added to the
        /// list of pivot item Index2 right away.
        /// </summary>
        private void ParsePage(string PageContent, int Index2)
        {
            try
            {
                // Start walks forward through the markers. The other positions are worked out
                // again for each entry relative to Start.
                int Start = PageContent.IndexOf("</cite><p>"), Start2 = -1, End = -1, Start3 = -1, End2 = -1, Start4 = -1;
                if (Start == -1)
                {
                    return;
                }
                else
                {
                    IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                    do
                    {
                        // LastIndexOf with a start index only finds matches that end at or before
                        // Start, so this finds the previous entry's marker, or -1 for the first
                        // entry. It is used below to decide whether an image belongs to this
                        // entry.
                        Start2 = PageContent.LastIndexOf("</cite><p>", Start);
                        // The title is the text of the last link closed by "</a></h4>" before this
                        // entry's marker.
                        Start3 = PageContent.LastIndexOf("</a></h4>", Start);
                        if (Start3 == -1)
                        {
                            break;
                        }
                        // Searching backward from the "<" of "</a></h4>" finds the ">" that ends
                        // the opening anchor tag. The title is the text between the two.
                        Start3 = PageContent.LastIndexOf(">", Start3);
                        if (Start3 == -1)
                        {
                            break;
                        }
                        string Title = System.Net.HttpUtility.HtmlDecode(PageContent.Substring(Start3 + 1, PageContent.IndexOf("</a></h4>", Start3) - Start3 - 1));
                        Title = Title.Replace("\n", "");
                        while (Title.IndexOf(" ") == 0)
                        {
                            Title = Title.Substring(1);
                        }
                        // 10 is the length of "</cite><p>". The abstract runs from just after the
                        // marker up to the next "<".
                        Start3 = Start + 10;
                        End2 = PageContent.IndexOf("<", Start3);
                        if (End2 == -1)
                        {
                            break;
                        }
                        string Abstract = System.Net.HttpUtility.HtmlDecode(PageContent.Substring(Start3, End2 - Start3));
                        Abstract = Abstract.Replace("\n", "");
                        while (Abstract.IndexOf(" ") == 0)
                        {
                            Abstract = Abstract.Substring(1);
                        }
                        string ImgUrl = "";
                        // A "background-image:url('" occurrence is used only if it lies after the
                        // previous entry's marker. An earlier one belongs to another entry, and
                        // this entry keeps an empty image URL.
                        Start4 = PageContent.LastIndexOf("background-image:url('", Start);
                        if (Start4 != -1)
                        {
                            if (Start2 == -1 || Start2 < Start4)
                            {
                                // 22 is the length of "background-image:url('", so Start4 moves to
                                // the first character of the URL, which ends at the next single
                                // quote.
                                Start4 += 22;
                                int End3 = PageContent.IndexOf("'", Start4);
                                if (End3 == -1)
                                {
                                    break;
                                }
                                ImgUrl = System.Net.HttpUtility.HtmlDecode(PageContent.Substring(Start4, End3 - Start4));
                            }
                        }
                        // The entry's link is the last `<a href="` before the marker. 9 is the
                        // length of that prefix, and the URL runs to the closing double quote.
                        Start4 = PageContent.LastIndexOf("<a href=\"", Start);
                        if (Start4 == -1)
                        {
                            break;
                        }
                        Start4 += 9;
                        End = PageContent.IndexOf("\"", Start4);
                        if (End == -1)
                        {
                            break;
                        }
                        string URL = System.Net.HttpUtility.HtmlDecode(PageContent.Substring(Start4, End - Start4));
                        // Finds the first index with no "CacheNews-n" marker. Since each chain
                        // starts by removing "CacheNews-0", the first entry of a chain lands at 0,
                        // the next at 1, and so on.
                        int _child = 0;
                        for (; settings.Contains("CacheNews-" + (_child).ToString()); _child++) ;
                        settings.Add("CacheNews-" + (_child).ToString(), "");
                        // Removing the marker after the new slot keeps the run of markers ending
                        // at this entry. Entries from an earlier, longer run past this point are
                        // then treated as absent by the free-slot scan, GenerateItem and
                        // Next_Click.
                        if (settings.Contains("CacheNews-" + (_child + 1).ToString()))
                        {
                            settings.Remove("CacheNews-" + (_child + 1).ToString());
                        }
                        if (settings.Contains("CacheNewsContent-" + (_child).ToString()))
                        {
                            settings["CacheNewsContent-" + (_child).ToString()] = Abstract;
                        }
                        else
                        {
                            settings.Add("CacheNewsContent-" + (_child).ToString(), Abstract);
                        }
                        if (settings.Contains("CacheNewsURL-" + (_child).ToString()))
                        {
                            settings["CacheNewsURL-" + (_child).ToString()] = URL;
                        }
                        else
                        {
                            settings.Add("CacheNewsURL-" + (_child).ToString(), URL);
                        }
                        if (settings.Contains("CacheNewsTitle-" + (_child).ToString()))
                        {
                            settings["CacheNewsTitle-" + (_child).ToString()] = Title;
                        }
                        else
                        {
                            settings.Add("CacheNewsTitle-" + (_child).ToString(), Title);
                        }
                        if (settings.Contains("CacheNewsImg-" + (_child).ToString()))
                        {
                            settings["CacheNewsImg-" + (_child).ToString()] = ImgUrl;
                        }
                        else
                        {
                            settings.Add("CacheNewsImg-" + (_child).ToString(), ImgUrl);
                        }
                        // The stored entry is shown immediately. GenerateItem adds it only if it
                        // falls inside the current 1000-entry window.
                        GenerateItem(Index2);
                        ResourceManager resources = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                        // The pivot title shows how many entries are cached so far, followed by
                        // the localized region name and the word for news. For example, after
                        // entry index 41 it reads "42 " plus those two strings.
                        LocalPivot.Title = (_child + 1).ToString() + " " + resources.GetString(settings["CurrentRegion"].ToString()) + " " + resources.GetString("News");
                        // Searching from Start + 1 moves on to the next marker. The loop ends when
                        // no marker is left, or earlier through a break when an entry's title,
                        // abstract, image or link cannot be found, which drops the rest of the
                        // page.
                        Start = PageContent.IndexOf("</cite><p>", Start + 1);
                    }
                    while (Start != -1);
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "ParsePage", ex);
            }
        }

        /// <summary>
        /// Once the image has loaded, it has a real size, so the abstract can be split around it.
        /// </summary>
        private void Image_ImageOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                if (LocalPivot == null)
                {
                    return;
                }
                AdjustLayout((StackPanel)((Image)sender).Tag);
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "Image_ImageOpened", ex);
            }
        }

        /// <summary>
        /// The split is redone whenever the image's rendered size changes, because the width beside
        /// it and the height to fill depend on that size.
        /// </summary>
        private void Image_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (LocalPivot == null)
                {
                    return;
                }
                AdjustLayout((StackPanel)((Image)sender).Tag);
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "Image_SizeChanged", ex);
            }
        }

        /// <summary>
        /// Splits a row's abstract between the text beside the image (text1) and the block under it
        /// (text2), so that text1 is no taller than the image. It relies on GenerateItem's child
        /// order: Children[1] is the image row holding the image and text1, and Children[2] is
        /// text2.
        /// </summary>
        private void AdjustLayout(StackPanel BasePanel)
        {
            try
            {
                TextBlock text1 = ((StackPanel)BasePanel.Children[1]).Children[1] as TextBlock;
                TextBlock text2 = BasePanel.Children[2] as TextBlock;
                Image image = ((StackPanel)BasePanel.Children[1]).Children[0] as Image;
                string abst = BasePanel.Tag as string;

                // An image with no size yet gets no text beside it, and the whole abstract stays
                // below.
                if (image.ActualHeight == 0 && image.ActualWidth == 0)
                {
                    text1.Text = "";
                    text2.Text = abst;
                    return;
                }

                // The text beside the image gets the width that remains once the image is placed
                // next to it.
                text1.Width = text2.Width - image.ActualWidth;
                text1.Text = abst;

                // If the whole abstract fits beside the image, the block below is emptied.
                if (text1.ActualHeight <= image.ActualHeight)
                {
                    text2.Text = "";
                    return;
                }

                // Bisects over the split position, measuring text1's rendered height for each
                // trial prefix and halving the range each time. Example with a 10-character
                // abstract: it tries length 6 (too tall, End=5), then 3 (fits, Start=2), then 4
                // (Start=3), then 5 (Start=4). The loop stops, text1 gets the first 5 characters
                // and text2 the rest.
                int Start = 0;
                int End = abst.Length;

                while (Start != End - 1)
                {
                    text1.Text = abst.Substring(0, (Start + End) / 2 + 1);
                    if (text1.ActualHeight > image.ActualHeight)
                    {
                        End = (Start + End) / 2;
                    }
                    else
                    {
                        Start = (Start + End) / 2;
                    }
                }
                text1.Text = abst.Substring(0, End);
                text2.Text = abst.Substring(End);
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "AdjustLayout", ex);
            }
        }

        /// <summary>
        /// Opens the tapped entry. The row index within the list is turned into the absolute cache
        /// index by adding CacheNewsStart, and the category header is saved as "CurrentCategory"
        /// for the next page.
        /// </summary>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (LocalPivot == null)
                {
                    return;
                }
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                // Index -1 comes from OnNavigatedFrom clearing the selection and does not
                // navigate.
                if ((sender as ListBox).SelectedIndex != -1)
                {
                    if (settings.Contains("CurrentCategory"))
                    {
                        settings["CurrentCategory"] = (LocalPivot.Items[LocalPivot.SelectedIndex] as PivotItem).Header;
                    }
                    else
                    {
                        settings.Add("CurrentCategory", (LocalPivot.Items[LocalPivot.SelectedIndex] as PivotItem).Header);
                    }
                    // Example: with CacheNewsStart 1000 and the fifth row tapped (index 4), the
                    // page navigates to Tier3 with "Index=1004".
                    this.NavigationService.Navigate(new Uri("/Tier3.xaml?Index=" + ((sender as ListBox).SelectedIndex + Convert.ToInt32(settings["CacheNewsStart"].ToString())).ToString(), UriKind.Relative));
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier2", "ListBox_SelectionChanged", ex);
            }
        }
        
        /// <summary>
        /// Shows the localized crash message and then reports the class, method and exception
        /// message to a crash-report web service. The request is started asynchronously, and its
        /// response is not read.
        /// </summary>
        private void CrashMessage(string Class, string Function, Exception ex)
        {
            ResourceManager resources = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
            MessageBox.Show(resources.GetString("CrashMessage"));
            string s;
            // The three parts are separated by CRLF and followed by a "====" line. The whole text
            // is URL-encoded so that it can be passed as the message query parameter.
            s = Class + "\r\n" + Function + "\r\n" + ex.Message + "\r\n====\r\n";
            s = System.Net.HttpUtility.UrlEncode(s);
            WebClient client = new WebClient();
            client.DownloadStringAsync(new Uri(@"http://crash-report.example/WorldNews/CrashMessage.php?message=" + s));
        }
    }
}
