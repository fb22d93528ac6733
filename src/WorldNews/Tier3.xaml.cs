/*
 * Shows one cached news article at a time in a three-item pivot and lets the user swipe to the
 * previous or next cached article. OnNavigatedTo seeds the pivot from the Index query value and
 * selects the middle item, which fires LocalPivot_SelectionChanged. That handler picks the article
 * id, shows a progress bar and starts an asynchronous download whose BaseAddress carries the id.
 * NewsFetcher_DownloadStringCompleted drops stale replies, requests failed or unparsable pages
 * again, and otherwise scrapes the byline and body from the page HTML into text blocks styled from
 * isolated storage settings. State shared between handlers lives in the middle pivot header, the
 * Retries counter and the application settings, and each handler reports exceptions through
 * CrashMessage.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Input;
using System.Windows.Media;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Tasks;
using System.Xml.Linq;
using Microsoft.Advertising.Mobile.UI;
using System.Resources;
using System.Reflection;

namespace WorldNews
{
    public partial class Tier3 : PhoneApplicationPage
    {
        // How often the shown article has been asked again
        int Retries = 0;

        // Constructor
        public Tier3()
        {
            // Setup runs inside the try, so a missing CurrentCategory key or other failure shows
            // the crash message and leaves the page partly built instead of ending the app.
            try
            {
                InitializeComponent();
                // Turnstile transitions are attached for both directions, so entering and leaving
                // this page animate the same way on forward and back navigation.
                NavigationInTransition navigateInTransition = new NavigationInTransition();
                navigateInTransition.Backward = new TurnstileTransition { Mode = TurnstileTransitionMode.BackwardIn };
                navigateInTransition.Forward = new TurnstileTransition { Mode = TurnstileTransitionMode.ForwardIn };
                NavigationOutTransition navigateOutTransition = new NavigationOutTransition();
                navigateOutTransition.Backward = new TurnstileTransition { Mode = TurnstileTransitionMode.BackwardOut };
                navigateOutTransition.Forward = new TurnstileTransition { Mode = TurnstileTransitionMode.ForwardOut };
                TransitionService.SetNavigationInTransition(this, navigateInTransition);
                TransitionService.SetNavigationOutTransition(this, navigateOutTransition);
                
                 // The resource manager supplies the localized label for the application bar
                 // button.
                 ResourceManager resourceManager = new ResourceManager("WorldNews.AppResources",Assembly.GetExecutingAssembly());
                IsolatedStorageSettings IsolatedStore = IsolatedStorageSettings.ApplicationSettings;
                // The pivot title is the category stored in settings under CurrentCategory;
                // reading it through the indexer throws if the key has not been stored yet.
                LocalPivot.Title = IsolatedStore["CurrentCategory"].ToString();
                LicenseInformation licenseInfo = new LicenseInformation();
                // Paid copies collapse the ad control and set the pivot margin to zero.
                if (!licenseInfo.IsTrial())
                {
                    adControl1.Visibility = Visibility.Collapsed;
                    LocalPivot.Margin = new Thickness(0, 0, 0, 0);
                }
                // The application bar is built in code, starts minimized and has a single share
                // button wired to Facebook_Click.
                ApplicationBar = new Microsoft.Phone.Shell.ApplicationBar();
                ApplicationBar.Mode = ApplicationBarMode.Minimized;
               
                ApplicationBarIconButton b = new ApplicationBarIconButton(new Uri("/Images/facebook.png", UriKind.Relative));
                b.Text = resourceManager.GetString("Facebook");
                ApplicationBar.Buttons.Add(b);
                b.Click += new EventHandler(Facebook_Click);
            }
            catch (Exception ex)
            {
                CrashMessage("Tier3", "Tier3", ex);
            }
        }

        /// <summary>
        /// Shares the article currently in the middle pivot item: its header holds a one-based
        /// number, so header "5" gives id 4 and the cached path CacheNewsURL-4. That path is
        /// appended to the scheme and host of CurrentRegionLink, URL-encoded as the u parameter of
        /// the sharer page, and opened in the browser task.
        /// </summary>
        private void Facebook_Click(object sender, EventArgs e)
        {
            try
            {
                IsolatedStorageSettings IsolatedStore = IsolatedStorageSettings.ApplicationSettings;
                string index;
                index = ((PivotItem)LocalPivot.Items[1]).Header.ToString();
                int id= Convert.ToInt32(index)-1;
                string CurrentRegionLink = IsolatedStore["CurrentRegionLink"].ToString();
                string CurrentRegionWebsite = CurrentRegionLink.Substring(0, CurrentRegionLink.IndexOf("/", 7));
                string url = "http://www.facebook.com/sharer/sharer.php?u=" + HttpUtility.UrlEncode(CurrentRegionWebsite + "/" + IsolatedStore["CacheNewsURL-" + id.ToString()].ToString());
                WebBrowserTask webBrowserTask = new WebBrowserTask();

                webBrowserTask.Uri = new Uri(url, UriKind.Absolute);
                webBrowserTask.Show();
            }
            catch (Exception ex)
            {
                CrashMessage("Tier3", "Facebook_Click", ex);
            }
        }


        /// <summary>
        /// The pivot items are built only on a fresh navigation that carries an Index value;
        /// returning to this page in Back mode keeps the existing items and the article already
        /// drawn.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                IsolatedStorageSettings IsolatedStore = IsolatedStorageSettings.ApplicationSettings;
                string index;
                //FILL DATA
                if (this.NavigationContext.QueryString.TryGetValue("Index",out index) && e.NavigationMode==NavigationMode.New)
                {
                    LicenseInformation licenseInformation = new LicenseInformation();

                    // Trial copies count article openings in the Trial setting, stored as a
                    // string; the 21st opening and every later one shows the buy message, opens
                    // the store review page and returns before any pivot item is added.
                    if (licenseInformation.IsTrial())
                    {
                        int trialcount = 0;
                        if (IsolatedStore.Contains("Trial"))
                            trialcount = Convert.ToInt32(IsolatedStore["Trial"].ToString());
                        else
                            trialcount = 0;
                        trialcount += 1;
                        if (IsolatedStore.Contains("Trial"))
                            IsolatedStore["Trial"] = trialcount.ToString();
                        else
                            IsolatedStore.Add("Trial", trialcount.ToString());
                        if (trialcount > 20)
                        {
                            ResourceManager resourceManager = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                            MessageBox.Show(resourceManager.GetString("BuyMessage"));
                            MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();
                            marketplaceReviewTask.Show();
                            return;
                        }
                    }
                    // Index is zero-based while headers are one-based: Index 4 gives headers "",
                    // "5", "". Only the middle header carries the article number; the side items
                    // are empty placeholders that serve as swipe targets.
                    int indexNumber = Convert.ToInt32(index);
                    PivotItem i = new PivotItem();
                    i.Header = "";
                    LocalPivot.Items.Add(i);
                    i = new PivotItem();
                    i.Header = (indexNumber + 1).ToString();
                    LocalPivot.Items.Add(i);
                    i = new PivotItem();
                    i.Header = "";
                    LocalPivot.Items.Add(i);

                    // The handler is subscribed before SelectedIndex is set to 1, so that change
                    // of selection raises SelectionChanged and starts the first download.
                    LocalPivot.SelectionChanged += new SelectionChangedEventHandler(LocalPivot_SelectionChanged);
                    LocalPivot.SelectedIndex = 1;
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier3", "OnNavigatedTo", ex);
            }
        }

        /// <summary>
        /// Turns a swipe into an article id: the middle header gives the current zero-based id,
        /// selecting item 0 steps back one and item 2 steps forward one. With header "5", a swipe
        /// to item 2 gives id 5; if CacheNews-5 is not stored the id falls back to 4 and the
        /// current article is loaded again.
        /// </summary>
        private void LocalPivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // OnNavigatedFrom nulls LocalPivot on back navigation, so events that arrive after
                // leaving stop here.
                if (LocalPivot == null)
                    return;
                IsolatedStorageSettings IsolatedStore = IsolatedStorageSettings.ApplicationSettings;
                string index;
                index = ((PivotItem)LocalPivot.Items[1]).Header.ToString();
                int id = Convert.ToInt32(index)-1;
                int selectid = LocalPivot.SelectedIndex;
                if (selectid == 0)
                    id -= 1;
                else if (selectid == 2)
                    id += 1;

                if(!IsolatedStore.Contains("CacheNews-" + id.ToString()))
                    id = Convert.ToInt32(index)-1;
                // SelectedIndex is -1 when nothing is selected, and then no download is started.
                if (selectid != -1)
                if (IsolatedStore.Contains("CacheNews-" + id.ToString()))
                {
                    //PUSH DATA
                    PivotItem item = (PivotItem)LocalPivot.Items[1];
                    // The middle item becomes the chosen article, with a fresh scroll viewer and
                    // stack panel that hold only an indeterminate progress bar until the reply is
                    // drawn.
                    item.Header = (id + 1).ToString();
                    ScrollViewer sc = new ScrollViewer();
                    item.Content = sc;
                    StackPanel sp = new StackPanel();
                    sc.Content = sp;
                    //REMOVE DATA
                    item = (PivotItem)LocalPivot.Items[0];
                    // Both side items are emptied so they stay blank targets for the next swipe in
                    // either direction.
                    item.Content = null;
                    item.Header = "";
                    item = (PivotItem)LocalPivot.Items[2];
                    item.Content = null;
                    item.Header = "";
                    PerformanceProgressBar perf = new PerformanceProgressBar();
                    perf.IsIndeterminate = true;
                    sp.Children.Add(perf);
                    // The handler is detached while the selection moves back to the middle item;
                    // otherwise that assignment would re-enter this method and start a second
                    // download.
                    LocalPivot.SelectionChanged -= LocalPivot_SelectionChanged;
                    LocalPivot.SelectedIndex = 1;
                    LocalPivot.SelectionChanged += new SelectionChangedEventHandler(LocalPivot_SelectionChanged);

                    //DOWNLOAD SEQUENCE
                    Retries = 0;
                    // The request URL is the region's scheme and host, cut as in Facebook_Click,
                    // plus the cached relative path CacheNewsURL-id.
                    string CurrentRegionLink = IsolatedStore["CurrentRegionLink"].ToString();
                    string CurrentRegionWebsite = CurrentRegionLink.Substring(0, CurrentRegionLink.IndexOf("/",7));
                    WebClient NewsFetcher = new WebClient();
                    NewsFetcher.DownloadStringAsync(new Uri(CurrentRegionWebsite + "/" + IsolatedStore["CacheNewsURL-" + id.ToString()].ToString(),UriKind.Absolute));
                    // BaseAddress carries the id as "prefix/id/" so the completion handler can
                    // tell which article a reply belongs to; each request has its own WebClient,
                    // so replies for several articles can arrive in any order.
                    NewsFetcher.BaseAddress = "http://news.example/" + id.ToString() + "/";//WORKAROUND
                    NewsFetcher.DownloadStringCompleted += new DownloadStringCompletedEventHandler(NewsFetcher_DownloadStringCompleted);
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier3", "LocalPivot_SelectionChanged", ex);
            }
        }

        /// <summary>
        /// Handles each article reply, including replies to its own repeated requests, which copy
        /// the sender's BaseAddress so the id stays the same across attempts.
        /// </summary>
        private void NewsFetcher_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {

                if (LocalPivot == null)
                    return;
                IsolatedStorageSettings IsolatedStore = IsolatedStorageSettings.ApplicationSettings;
                // Stripping the fixed prefix and then the slashes from BaseAddress leaves the
                // number: "prefix/7/" gives id 7.
                string id_string = ((WebClient)sender).BaseAddress.Replace("http://news.example/","");
                id_string = id_string.Replace("/","");
                int id = Convert.ToInt32(id_string);
                // This is the stack panel built in LocalPivot_SelectionChanged, still holding the
                // progress bar.
                StackPanel tcp = (StackPanel)((ScrollViewer)((PivotItem)LocalPivot.Items[1]).Content).Content;
                //CHECK ARGUMENT
                string currentIndex=(string)((PivotItem)LocalPivot.Items[1]).Header;
                // A reply for an article the user has already swiped away from is dropped, so only
                // the article named by the middle header is drawn.
                if (id != Convert.ToInt32(currentIndex) - 1)
                    return;//BREAK
                // On a network error the same URL is requested again with a new client. Retries is
                // shared by all attempts for the current article, so the sixth failure clears the
                // panel, removing the progress bar and leaving the item blank.
                if (e.Error != null)
                {
                    //GIVE UP AFTER 5 RETRIES
                    if (++Retries > 5)
                    {
                        tcp.Children.Clear();
                        return;
                    }
                    string CurrentRegionLink = IsolatedStore["CurrentRegionLink"].ToString();
                    string CurrentRegionWebsite = CurrentRegionLink.Substring(0, CurrentRegionLink.IndexOf("/",7));
                    WebClient NewsFetcher = new WebClient();
                    NewsFetcher.DownloadStringAsync(new Uri(CurrentRegionWebsite + "/" + IsolatedStore["CacheNewsURL-" + id.ToString()].ToString(),UriKind.Absolute));
                    NewsFetcher.BaseAddress = ((WebClient)sender).BaseAddress;
                    NewsFetcher.DownloadStringCompleted += new DownloadStringCompletedEventHandler(NewsFetcher_DownloadStringCompleted);
                }
                else
                {
                    string NewsBody=e.Result;
                    // Line breaks and paragraph ends become blank lines and paragraph starts are
                    // dropped; the loop then collapses runs of three or more newlines until at
                    // most two remain, so "a\n\n\n\nb" ends as "a\n\nb". Blank lines later mark
                    // where the body is split into text blocks.
                    NewsBody = NewsBody.Replace("<br>", "\n\n");
                    NewsBody = NewsBody.Replace("<p>", "");
                    NewsBody = NewsBody.Replace("</p>", "\n\n");
                    for (; NewsBody.IndexOf("\n\n\n") != -1; NewsBody = NewsBody.Replace("\n\n\n", "\n\n")) ;
                    string by="";
                    // The byline is the HTML-decoded text between the ">" that closes the provider
                    // span tag and the next "<"; by stays empty when the span is not found.
                    int ibybegin = NewsBody.IndexOf("<span class=\"provider org\">");
                    if (ibybegin != -1)
                    {
                        ibybegin = NewsBody.IndexOf(">", ibybegin);
                        int ibyend = NewsBody.IndexOf("<", ibybegin);
                        if (ibybegin != -1 && ibyend != -1)
                        {
                            ibybegin += 1;
                            by = HttpUtility.HtmlDecode(NewsBody.Substring(ibybegin, ibyend - ibybegin));
                        }
                    }
                    // ibr counts open div elements inside the article container, starting at 1 for
                    // the container itself; the body ends when the count falls back to 0.
                    string body = "";
                    int iex = 0;
                    int ibr = 0;
                    // Two container markers are tried in turn; a page with neither is requested
                    // again and counts toward the same limit of six failures as network errors.
                    iex = NewsBody.IndexOf("<div class=\"yog-col yog-11u\">");
                    if (iex == -1)
                        iex = NewsBody.IndexOf("<div class=\"yom-mod yom-art-content \">");
                    if (iex == -1)
                     {
                         if (++Retries > 5)
                         {
                             tcp.Children.Clear();
                             return;
                         }
                         string CurrentRegionLink = IsolatedStore["CurrentRegionLink"].ToString();
                         string CurrentRegionWebsite = CurrentRegionLink.Substring(0, CurrentRegionLink.IndexOf("/", 7));
                         WebClient NewsFetcher = new WebClient();
                         NewsFetcher.DownloadStringAsync(new Uri(CurrentRegionWebsite + "/" + IsolatedStore["CacheNewsURL-" + id.ToString()].ToString(),UriKind.Absolute));
                         NewsFetcher.BaseAddress = ((WebClient)sender).BaseAddress;
                         NewsFetcher.DownloadStringCompleted += new DownloadStringCompletedEventHandler(NewsFetcher_DownloadStringCompleted);
                         return;   
                    }
                    ibr = 1;
                    // iex moves past the marker's first character so the search for ">" finds the
                    // end of the container's opening tag; the text between that ">" and the next
                    // "<" is the first piece of body.
                    iex++;
                    int ibegin = NewsBody.IndexOf(">", iex);
                    // If the container's tag never closes, or no "<" follows it, the page is
                    // requested again under the same id.
                    if (ibegin == -1)
                    {
                        string CurrentRegionLink = IsolatedStore["CurrentRegionLink"].ToString();
                        string CurrentRegionWebsite = CurrentRegionLink.Substring(0, CurrentRegionLink.IndexOf("/", 7));
                        WebClient NewsFetcher = new WebClient();
                        NewsFetcher.DownloadStringAsync(new Uri(CurrentRegionWebsite + "/" + IsolatedStore["CacheNewsURL-" + id.ToString()].ToString(), UriKind.Absolute));
                        NewsFetcher.BaseAddress = ((WebClient)sender).BaseAddress;
                        NewsFetcher.DownloadStringCompleted += new DownloadStringCompletedEventHandler(NewsFetcher_DownloadStringCompleted);
                        return;
                    }
                    int iend = NewsBody.IndexOf("<", ibegin);
                    if (iend == -1)
                    {
                        string CurrentRegionLink = IsolatedStore["CurrentRegionLink"].ToString();
                        string CurrentRegionWebsite = CurrentRegionLink.Substring(0, CurrentRegionLink.IndexOf("/", 7));
                        WebClient NewsFetcher = new WebClient();
                        NewsFetcher.DownloadStringAsync(new Uri(CurrentRegionWebsite + "/" + IsolatedStore["CacheNewsURL-" + id.ToString()].ToString(),UriKind.Absolute));
                        NewsFetcher.BaseAddress = ((WebClient)sender).BaseAddress;
                        NewsFetcher.DownloadStringCompleted += new DownloadStringCompletedEventHandler(NewsFetcher_DownloadStringCompleted);
                        return;  
                    }
                    // A "<" that comes before the next ">" is taken as text rather than the start
                    // of a tag, so iend moves on to the last such "<" before a ">". For "x < y
                    // <b>" after a ">", the first "<" is passed over and the piece ends at the "<"
                    // of "<b>".
                    if (NewsBody.IndexOf("<", iend + 1) < NewsBody.IndexOf(">", iend + 1) && NewsBody.IndexOf("<", iend + 1) != -1)
                    {
                        iend = NewsBody.IndexOf("<", iend + 1);
                        if (iend == -1)
                        {
                            string CurrentRegionLink = IsolatedStore["CurrentRegionLink"].ToString();
                            string CurrentRegionWebsite = CurrentRegionLink.Substring(0, CurrentRegionLink.IndexOf("/", 7));
                            WebClient NewsFetcher = new WebClient();
                            NewsFetcher.DownloadStringAsync(new Uri(CurrentRegionWebsite + "/" + IsolatedStore["CacheNewsURL-" + id.ToString()].ToString(),UriKind.Absolute));
                            NewsFetcher.BaseAddress = ((WebClient)sender).BaseAddress;
                            NewsFetcher.DownloadStringCompleted += new DownloadStringCompletedEventHandler(NewsFetcher_DownloadStringCompleted);
                            return;  
                        }
                        while (NewsBody.IndexOf("<", iend + 1) < NewsBody.IndexOf(">", iend + 1) && NewsBody.IndexOf("<", iend + 1)!=-1)
                        {
                            iend = NewsBody.IndexOf("<", iend + 1);
                        }
                    }
                    // Each pass appends the decoded text between ">" and "<" to body, then finds
                    // the next text run the same way; it stops when no further ">" or "<" exists
                    // or when the div depth reaches 0.
                    while (iend != -1)
                    {
                        //ADD CONTENT
                        body = body + HttpUtility.HtmlDecode(NewsBody.Substring(ibegin + 1, iend - ibegin - 1));
                        //PREPARE FOR NEW SECTION LOOP
                        iex = iend + 1;
                        ibegin = NewsBody.IndexOf(">", iex);
                        if (ibegin == -1)
                            break;
                        iend = NewsBody.IndexOf("<", ibegin);
                        if (iend != -1)
                        {
                            if (NewsBody.IndexOf("<", iend + 1) < NewsBody.IndexOf(">", iend + 1) && NewsBody.IndexOf("<", iend + 1) != -1)
                            {
                                iend = NewsBody.IndexOf("<", iend + 1);
                                while (iend != -1)
                                {
                                    if (NewsBody.IndexOf("<", iend + 1) < NewsBody.IndexOf(">", iend + 1) && NewsBody.IndexOf("<", iend + 1) != -1)
                                    {
                                        iend = NewsBody.IndexOf("<", iend + 1);
                                    }
                                    else
                                        break;
                                }
                            }
                        }
                        if (iend == -1)
                            break;
                        //CHECK CLOSE DIV
                        if (NewsBody.LastIndexOf("</div>", ibegin) == ibegin - 5)
                            ibr -= 1;
                        // The check above matches when a "</div>" ends exactly at ibegin, starting
                        // five characters earlier, meaning the run just found follows a closing
                        // div; depth 0 means the container's own closing tag was passed, so that
                        // run is not added.
                        if (ibr == 0)// End NewsBody
                            break;
                        //CHECK OPEN DIV
                        if (NewsBody.IndexOf("<div", iend) == iend)
                        {
                            // A run that ends where a "<div" tag starts adds a level of nesting,
                            // so inner divs do not end the article early.
                            ibr += 1;
                        }
                    }
                    // Exactly one child means only the progress bar is present; it is removed
                    // before the article is drawn.
                    if (tcp.Children.Count == 1)
                    {
                        tcp.Children.Remove(tcp.Children[0]);
                    }
                    //ADD TITLE
                    TextBlock tb = new TextBlock();
                    // The title comes from CacheNewsTitle; even ids use the Title1 size and color
                    // settings and odd ids the Title2 ones, so neighbouring articles alternate in
                    // style.
                    tb.TextWrapping = TextWrapping.Wrap;
                    tb.Text = IsolatedStore["CacheNewsTitle-" + id.ToString()].ToString();
                    tb.Padding = new Thickness(Convert.ToInt32(IsolatedStore["GlobalPadding"].ToString()));
                    if (id % 2 == 0)
                    {
                        tb.FontSize = Convert.ToInt32(IsolatedStore["Title1FontSize"].ToString());
                        tb.Foreground = new SolidColorBrush(StringToColor(IsolatedStore["Title1Color"].ToString()));
                    }
                    else
                    {
                        tb.FontSize = Convert.ToInt32(IsolatedStore["Title2FontSize"].ToString());
                        tb.Foreground = new SolidColorBrush(StringToColor(IsolatedStore["Title2Color"].ToString()));
                    }
                    tcp.Children.Add(tb);
                    //ADD IMAGE
                    Image img = new Image();
                    string imgfoundurl = IsolatedStore["CacheNewsImg-" + id.ToString()].ToString();
                    if (imgfoundurl != "")
                    {
                        imgfoundurl = imgfoundurl.Substring(imgfoundurl.LastIndexOf("http://"));
                        img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgfoundurl,UriKind.Absolute));
                        tcp.Children.Add(img);
                        //ADD TITLE2
                        TextBlock tb2 = new TextBlock();
                        tb2.TextWrapping = TextWrapping.Wrap;
                        // When a picture is shown, the title appears again below it with the same
                        // styling.
                        tb2.Text = tb.Text;
                        tb2.Padding = new Thickness(Convert.ToInt32(IsolatedStore["GlobalPadding"].ToString()));
                        if (id % 2 == 0)
                        {
                            tb2.FontSize = Convert.ToInt32(IsolatedStore["Title1FontSize"].ToString());
                            tb2.Foreground = new SolidColorBrush(StringToColor(IsolatedStore["Title1Color"].ToString()));
                        }
                        else
                        {
                            tb2.FontSize = Convert.ToInt32(IsolatedStore["Title2FontSize"].ToString());
                            tb2.Foreground = new SolidColorBrush(StringToColor(IsolatedStore["Title2Color"].ToString()));
                        }
                        tcp.Children.Add(tb2);
                        //ADD EVENT HANDLER
                        img.DoubleTap += new EventHandler<System.Windows.Input.GestureEventArgs>(LocalImage_DoubleTap);
                        if (IsolatedStore.Contains("CacheDisplayImageURL"))
                            IsolatedStore["CacheDisplayImageURL"] = imgfoundurl;
                        else
                            IsolatedStore.Add("CacheDisplayImageURL", imgfoundurl);
                    }
                    //ADD BY
                    if (by != "")
                    {
                        // The byline is shown in gray at the content font size, after the title
                        // and any picture and before the body.
                        TextBlock byTB = new TextBlock();
                        byTB.FontSize = Convert.ToInt32(IsolatedStore["ContentFontSize"].ToString());
                        byTB.TextWrapping = TextWrapping.Wrap;
                        byTB.Text = by;
                        byTB.Foreground = new SolidColorBrush(Colors.Gray);
                        byTB.Padding = new Thickness(Convert.ToInt32(IsolatedStore["GlobalPadding"].ToString()));
                        tcp.Children.Add(byTB);
                    }
                    //ADD BODY
                    int n = 0;
                    // The body is cut at each blank line into its own text block: "a\n\nb\n\nc"
                    // gives blocks "a\n" and "b\n" here and "c" after the loop. Leading spaces are
                    // trimmed, and the added newline keeps a gap between blocks.
                    while (body.IndexOf("\n\n", n) != -1)
                    {
                        TextBlock contentTB = new TextBlock();
                        contentTB.TextWrapping = TextWrapping.Wrap;
                        contentTB.FontSize = Convert.ToInt32(IsolatedStore["ContentFontSize"].ToString());
                        contentTB.Padding = new Thickness(Convert.ToInt32(IsolatedStore["GlobalPadding"].ToString()));
                        contentTB.Text = body.Substring(n, body.IndexOf("\n\n", n) - n) + "\n";
                        while (contentTB.Text.IndexOf(" ") == 0)
                            contentTB.Text = contentTB.Text.Substring(1);
                        contentTB.Foreground = new SolidColorBrush(StringToColor(IsolatedStore["ContentColor"].ToString()));
                        n = body.IndexOf("\n\n", n) + 2;
                        tcp.Children.Add(contentTB);
                    }
                    // Whatever follows the last blank line, possibly an empty string, becomes the
                    // final block without an added newline.
                    TextBlock contentTB2 = new TextBlock();
                    contentTB2.TextWrapping = TextWrapping.Wrap;
                    contentTB2.FontSize = Convert.ToInt32(IsolatedStore["ContentFontSize"].ToString());
                    contentTB2.Padding = new Thickness(Convert.ToInt32(IsolatedStore["GlobalPadding"].ToString()));
                    contentTB2.Text = body.Substring(n);
                    while (contentTB2.Text.IndexOf(" ") == 0)
                        contentTB2.Text = contentTB2.Text.Substring(1);
                    contentTB2.Foreground = new SolidColorBrush(StringToColor(IsolatedStore["ContentColor"].ToString()));
                    tcp.Children.Add(contentTB2);
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier3", "NewsFetcher_DownloadStringCompleted", ex);
            }
        }

        /// <summary>
        /// Zero size means the bitmap has not been laid out with a size yet, so nothing opens; a
        /// picture taller than wide opens PicV.xaml, and any other, square ones included, opens
        /// PicH.xaml.
        /// </summary>
        private void LocalImage_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                if (LocalPivot == null)
                    return;
                if (((Image)sender).ActualHeight == 0 || ((Image)sender).ActualWidth == 0)
                    return;
                if (((Image)sender).ActualHeight > ((Image)sender).ActualWidth)
                {
                    this.NavigationService.Navigate(new Uri("/PicV.xaml", UriKind.Relative));
                }
                else
                {
                    this.NavigationService.Navigate(new Uri("/PicH.xaml", UriKind.Relative));
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier3", "LocalImage_DoubleTap", ex);
            }
        }
        /// <summary>
        /// Parses an "#AARRGGBB" string: the hex pairs at offsets 1, 3, 5 and 7 become alpha, red,
        /// green and blue, so "#FF102030" gives A 255, R 16, G 32, B 48. A shorter or non-hex
        /// string throws, shows the crash message and falls back to white on the dark theme and
        /// black otherwise.
        /// </summary>
        private Color StringToColor(string ColorString)
        {
            try
            {
                Color c=new Color();
                c.A = Convert.ToByte(ColorString.Substring(1, 2), 16);
                c.R = Convert.ToByte(ColorString.Substring(3, 2), 16);
                c.G = Convert.ToByte(ColorString.Substring(5, 2), 16);
                c.B = Convert.ToByte(ColorString.Substring(7, 2), 16);
                return c;
            }
            catch (Exception ex)
            {
                CrashMessage("Tier3", "StringToColor", ex);
                //ERROR COLOR
                if ((Visibility)Application.Current.Resources["PhoneDarkThemeVisibility"] == Visibility.Visible)
                    return Colors.White;
                else
                    return Colors.Black;
            }
        }

        /// <summary>
        /// On back navigation the pivot reference is cleared, which makes the null checks in the
        /// selection, download and double-tap handlers return early for events that arrive after
        /// the page has been left.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            try
            {
                if (e.NavigationMode == NavigationMode.Back)
                {
                    LocalPivot = null;
                }
            }
            catch (Exception ex)
            {
                CrashMessage("Tier3", "OnNavigatedFrom", ex);
            }
        }

        /// <summary>
        /// Shows the localized crash message, then sends the class, method and exception message,
        /// joined by CRLF and ended by a "====" line, URL-encoded as the message query value of the
        /// report endpoint. No completion handler is attached, so the reply is ignored.
        /// </summary>
        private void CrashMessage(string Class, string Function, Exception ex)
        {
            ResourceManager resourceManager = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
            MessageBox.Show(resourceManager.GetString("CrashMessage"));
            string message = Class + "\r\n" + Function + "\r\n" + ex.Message + "\r\n====\r\n";
            message = HttpUtility.UrlEncode(message);
            WebClient CrashWebClient = new WebClient();
            CrashWebClient.DownloadStringAsync(new Uri("http://news.example/WorldNews/CrashMessage.php?message=" + message, UriKind.Absolute));
        }
    }
}
