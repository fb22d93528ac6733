/*
 * Builds the settings and launch page as a four-tab pivot. The Region tab opens a news page for a
 * chosen region, the Text tab cycles colours and steps font sizes for five kinds of text, the
 * Source tab picks which regions are shown, and the Manual tab is filled from downloaded text. All
 * state is shared through string values in IsolatedStorageSettings, under keys such as
 * RegionFontSize, "<kind>Color", "<region>Available", GlobalPadding, CurrentRegion and
 * CurrentRegionLink. The constructor must seed defaults before building the tabs, because the
 * builders read keys with the indexer, and handlers find tabs by fixed index 0, 2 and 3. Every
 * method except CrashMessage catches its own exceptions and hands them to CrashMessage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using System.IO.IsolatedStorage;
using System.Windows.Media;
using System.Text;
using System.Resources;
using System.Reflection;
using System.Net;

namespace WorldNews
{
    public partial class MainPage : PhoneApplicationPage
    {

        #region Class Initial

        // Constructor
        public MainPage()
        {
            // Any exception during setup is caught and reported through CrashMessage, so the
            // constructor itself never throws, though the page may be left partly built.
            try
            {
                InitializeComponent();

                // Seeds GlobalPadding, which every list entry built below reads with the indexer,
                // so this call must come before the CreatePage calls.
                InitialSetting();

                // Turnstile transitions from the phone toolkit's TransitionService are attached
                // for forward and backward navigation, both into and out of this page.
                NavigationInTransition navIn = new NavigationInTransition() {
                    Backward = new TurnstileTransition {Mode = TurnstileTransitionMode.BackwardIn},
                    Forward = new TurnstileTransition() { Mode = TurnstileTransitionMode.ForwardIn }
                };
                NavigationOutTransition navOut = new NavigationOutTransition() {
                    Backward = new TurnstileTransition { Mode = TurnstileTransitionMode.BackwardOut },
                    Forward = new TurnstileTransition { Mode = TurnstileTransitionMode.ForwardOut }
                };
                TransitionService.SetNavigationInTransition(this, navIn);
                TransitionService.SetNavigationOutTransition(this, navOut);

                // Only a non-trial license hides the ad control and sets the pivot margin to zero;
                // in trial mode both are left as the XAML defines them.
                LicenseInformation x_licence = new LicenseInformation();
                if (!x_licence.IsTrial())
                {
                    adControl1.Visibility = Visibility.Collapsed;
                    LocalPivot.Margin = new Thickness(0, 0, 0, 0);
                }

                // Theme stores the PhoneDarkThemeVisibility resource as text. If there is no
                // stored theme, or it differs from the current one, all five colour keys are
                // removed so that InitialText re-seeds them for the current theme. For example, a
                // stored "Visible" with a custom red region colour, followed by a switch to the
                // light theme ("Collapsed"), resets that colour to black. Custom colours survive
                // only while the theme stays the same.
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                if (settings.Contains("Theme"))
                {
                    if (settings["Theme"].ToString() != App.Current.Resources["PhoneDarkThemeVisibility"].ToString())
                    {
                        ResetColor();
                    }
                    settings["Theme"] = App.Current.Resources["PhoneDarkThemeVisibility"].ToString();
                }
                else
                {
                    ResetColor();
                    settings.Add("Theme", App.Current.Resources["PhoneDarkThemeVisibility"].ToString());
                }

                // This must run after ResetColor: InitialText adds only missing keys, so this
                // order replaces exactly the colours that were just removed.
                InitialText();

                // The pivot title is read from the same resource set that supplies every label,
                // header and the manual URL.
                ResourceManager rm = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                LocalPivot.Title = rm.GetString("MainPageTitle");
                // Switching tabs re-applies stored settings, so font, colour and source changes
                // made on the Text and Source tabs show on the Region and Source lists.
                LocalPivot.SelectionChanged += new SelectionChangedEventHandler(LocalPivot_SelectionChanged);

                // The build order fixes the tab indexes: 0 Region, 1 Text, 2 Source, 3 Manual.
                // LocalPivot_SelectionChanged and ManualFetcher_DownloadStringCompleted depend on
                // those positions.
                CreatePage1();
                CreatePage2();
                CreatePage3();
                CreatePage4();
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "MainPage", ex);
            }

        }

        #endregion

        #region Page1

        /// <summary>
        /// On each tab change this re-styles the Region list from settings and re-applies the
        /// region font size to the Source list. The Items.Count checks skip tabs that do not exist
        /// yet, for example when a tab was never added because an earlier builder threw.
        /// </summary>
        private void LocalPivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

                if (LocalPivot.Items.Count > 0)
                {
                    // Region entries are laid out as [0] hidden key, [1] hidden URL, [2] visible
                    // label, as built by AddRegionListItem, so Children[2] is the text being
                    // styled.
                    for (int i = 0; i < ((ListBox)((PivotItem)LocalPivot.Items[0]).Content).Items.Count; i++)
                    {
                        ((TextBlock)((StackPanel)((ListBox)((PivotItem)LocalPivot.Items[0]).Content).Items[i]).Children[2]).FontSize = Convert.ToInt32(settings["RegionFontSize"].ToString());
                        ((TextBlock)((StackPanel)((ListBox)((PivotItem)LocalPivot.Items[0]).Content).Items[i]).Children[2]).Foreground = new SolidColorBrush(StringToColor(settings["RegionColor"].ToString()));

                        // The hidden key, such as "RegionUS", is the prefix of its visibility
                        // flag, so the lookup below reads "RegionUSAvailable".
                        String currKey = ((TextBlock)((StackPanel)((ListBox)((PivotItem)LocalPivot.Items[0]).Content).Items[i]).Children[0]).Text;
                        // The indexer is used without a Contains check; the flags are seeded by
                        // AddSourceListItem during construction, and a missing one ends the loop
                        // through CrashMessage.
                        if (settings[currKey + "Available"].ToString()=="true")
                        {
                            ((StackPanel)((ListBox)((PivotItem)LocalPivot.Items[0]).Content).Items[i]).Visibility = Visibility.Visible;
                        }
                        else
                        {
                            ((StackPanel)((ListBox)((PivotItem)LocalPivot.Items[0]).Content).Items[i]).Visibility = Visibility.Collapsed;
                        }
                    }
                }

                // Source entries have only [0] hidden key and [1] label, so Children[1] is resized
                // here; colour is not applied on this tab.
                if (LocalPivot.Items.Count > 2)
                {
                    for (int i = 0; i < ((ListBox)((PivotItem)LocalPivot.Items[2]).Content).Items.Count; i++)
                    {
                        ((TextBlock)((StackPanel)((ListBox)((PivotItem)LocalPivot.Items[2]).Content).Items[i]).Children[1]).FontSize = Convert.ToInt32(settings["RegionFontSize"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "LocalPivot_SelectionChanged", ex);
            }
        }


        /// <summary>
        /// Adds the Region tab as the first pivot item, with one entry for each region. Each entry
        /// pairs a key with an archive URL.
        /// </summary>
        private void CreatePage1()
        {
            try
            {
                PivotItem _pi = new PivotItem();
                ResourceManager rm = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                _pi.Header = rm.GetString("Region");
                LocalPivot.Items.Add(_pi);

                ListBox RegionList = new ListBox();
                _pi.Content = RegionList;
                // Tapping an entry leads to RegionList_SelectionChanged, which stores the choice
                // and navigates away.
                RegionList.SelectionChanged += new SelectionChangedEventHandler(RegionList_SelectionChanged);

                // Each key serves three uses: resource name for the visible label, prefix of its
                // "<key>Available" flag, and the value saved as CurrentRegion.
                AddRegionListItem("RegionAR", "http://ar.noticias.yahoo.com/archivo/", RegionList);
                AddRegionListItem("RegionBR", "http://br.noticias.yahoo.com/arquivo/", RegionList);
                AddRegionListItem("RegionCA", "http://ca.news.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionCL", "http://cl.noticias.yahoo.com/archivo/", RegionList);
                AddRegionListItem("RegionCO", "http://co.noticias.yahoo.com/archivo/", RegionList);
                AddRegionListItem("RegionENMAKTOOB", "http://en-maktoob.news.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionES", "http://es.noticias.yahoo.com/archivo/", RegionList);
                AddRegionListItem("RegionESUS", "http://es-us.noticias.yahoo.com/archivo/", RegionList);
                AddRegionListItem("RegionFR", "http://fr.news.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionFRCA", "http://fr-ca.actualites.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionGR", "http://gr.news.yahoo.com/arxeio/", RegionList);
                AddRegionListItem("RegionHK", "http://hk.news.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionID", "http://id.berita.yahoo.com/arsip/", RegionList);
                AddRegionListItem("RegionIN", "http://in.news.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionIT", "http://it.notizie.yahoo.com/archivio/", RegionList);
                AddRegionListItem("RegionMALAYALAM", "http://malayalam.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionMARATHI", "http://marathi.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionMX", "http://mx.noticias.yahoo.com/archivo/", RegionList);
                AddRegionListItem("RegionMY", "http://my.news.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionPE", "http://pe.noticias.yahoo.com/archivo/", RegionList);
                AddRegionListItem("RegionPH", "http://ph.news.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionRO", "http://ro.stiri.yahoo.com/arhiva/", RegionList);
                AddRegionListItem("RegionSG", "http://sg.news.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionTAMIL", "http://tamil.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionTW", "http://tw.news.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionUK", "http://uk.news.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionUS", "http://news.yahoo.com/archive/", RegionList);
                AddRegionListItem("RegionVE", "http://ve.noticias.yahoo.com/archivo/", RegionList);
                AddRegionListItem("RegionVN", "http://vn.news.yahoo.com/luutru/", RegionList);
                AddRegionListItem("RegionZA", "http://za.news.yahoo.com/archive/", RegionList);
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "CreatePage1", ex);
            }

        }

        /// <summary>
        /// Reads the hidden key and URL of the tapped entry, saves them as CurrentRegion and
        /// CurrentRegionLink, clears the selection and navigates to Tier1.xaml.
        /// </summary>
        private void RegionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Clearing the selection before navigating raises SelectionChanged again with
                // index -1; this early return stops that second call from navigating a second
                // time.
                if (((ListBox)sender).SelectedIndex == -1) { return; }
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                // Children[0] and Children[1] are the collapsed key and URL TextBlocks that
                // AddRegionListItem put at those positions.
                String currentRegion = ((TextBlock)((StackPanel)((ListBox)sender).Items[((ListBox)sender).SelectedIndex]).Children[0]).Text;
                String currentRegionLink = ((TextBlock)((StackPanel)((ListBox)sender).Items[((ListBox)sender).SelectedIndex]).Children[1]).Text;
                // Each value is written with the indexer if the key already exists and with Add on
                // first use.
                if (settings.Contains("CurrentRegion"))
                {
                    settings["CurrentRegion"] = currentRegion;
                }
                else
                {
                    settings.Add("CurrentRegion", currentRegion);
                }
                if (settings.Contains("CurrentRegionLink"))
                {
                    settings["CurrentRegionLink"] = currentRegionLink;
                }
                else
                {
                    settings.Add("CurrentRegionLink", currentRegionLink);
                }
                ((ListBox)sender).SelectedIndex = -1;
                // The selection is already cleared, so returning to this page and tapping the same
                // region raises SelectionChanged again.
                NavigationService.Navigate(new Uri("/Tier1.xaml", UriKind.Relative));
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "RegionList_SelectionChanged", ex);
            }
        }

        /// <summary>
        /// Builds one Region entry, a vertical StackPanel whose children are [0] collapsed key, [1]
        /// collapsed URL and [2] localized visible label. The other handlers reach those children
        /// by index, so the order must not change.
        /// </summary>
        private void AddRegionListItem(String RegionName, String URLLink, ListBox RegionList)
        {
            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                ResourceManager rm = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());

                StackPanel _sp = new StackPanel();
                TextBlock _tb = new TextBlock();
                TextBlock LinkTextBlock = new TextBlock();
                TextBlock IconTextBlock = new TextBlock();
                // The panel is added to the list before its children are filled in.
                RegionList.Items.Add(_sp);
                _sp.Orientation = Orientation.Vertical;
                _sp.Children.Add(_tb);
                _sp.Children.Add(LinkTextBlock);
                _sp.Children.Add(IconTextBlock);
                _tb.Text = RegionName;
                _tb.Visibility = Visibility.Collapsed;
                LinkTextBlock.Text = URLLink;
                LinkTextBlock.Visibility = Visibility.Collapsed;
                IconTextBlock.Text = rm.GetString(RegionName);
                // RegionFontSize and GlobalPadding are read without a check, because InitialText
                // and InitialSetting have already seeded them.
                IconTextBlock.FontSize = Convert.ToInt32(settings["RegionFontSize"].ToString());

                IconTextBlock.Padding = new Thickness(Convert.ToInt32(settings["GlobalPadding"].ToString()));

                // On first run the Available flags do not exist yet, since AddSourceListItem
                // creates them later in CreatePage3. A missing flag therefore means shown, and
                // only an explicit "false" hides the entry.
                if (settings.Contains(RegionName + "Available") && settings[RegionName + "Available"].ToString() == "false")
                {
                    _sp.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "AddRegionListItem", ex);
            }

        }

        #endregion

        #region Page2

        /// <summary>
        /// Adds a default font size and colour for each of the five text kinds (Region, Title1,
        /// Title2, Content, Category), but only where the key is missing, so values the user has
        /// stored are kept. Sizes are stored as strings: 36 for Region, 60 for Category and 28 for
        /// the rest.
        /// </summary>
        private void InitialText()
        {
            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                if (!settings.Contains("RegionFontSize"))
                {
                    settings.Add("RegionFontSize", "36");
                }
                if (!settings.Contains("RegionColor"))
                {
                    // Colours are stored as Color.ToString() text in "#AARRGGBB" form, for example
                    // white as "#FFFFFFFF", which StringToColor parses back. A dark theme, where
                    // PhoneDarkThemeVisibility is Visible, gets white and a light theme gets
                    // black.
                    settings.Add("RegionColor", ((Visibility)App.Current.Resources["PhoneDarkThemeVisibility"] == Visibility.Visible) ? System.Windows.Media.Colors.White.ToString() : System.Windows.Media.Colors.Black.ToString());
                }
                if (!settings.Contains("Title1FontSize"))
                {
                    settings.Add("Title1FontSize", "28");
                }
                if (!settings.Contains("Title1Color"))
                {
                    settings.Add("Title1Color", ((Visibility)App.Current.Resources["PhoneDarkThemeVisibility"] == Visibility.Visible) ? System.Windows.Media.Colors.White.ToString() : System.Windows.Media.Colors.Black.ToString());
                }
                if (!settings.Contains("Title2FontSize"))
                {
                    settings.Add("Title2FontSize", "28");
                }
                if (!settings.Contains("Title2Color"))
                {
                    settings.Add("Title2Color", ((Visibility)App.Current.Resources["PhoneDarkThemeVisibility"] == Visibility.Visible) ? System.Windows.Media.Colors.White.ToString() : System.Windows.Media.Colors.Black.ToString());
                }
                if (!settings.Contains("ContentFontSize"))
                {
                    settings.Add("ContentFontSize", "28");
                }
                if (!settings.Contains("ContentColor"))
                {
                    settings.Add("ContentColor", ((Visibility)App.Current.Resources["PhoneDarkThemeVisibility"] == Visibility.Visible) ? System.Windows.Media.Colors.White.ToString() : System.Windows.Media.Colors.Black.ToString());
                }
                if (!settings.Contains("CategoryFontSize"))
                {
                    settings.Add("CategoryFontSize", "60");
                }
                if (!settings.Contains("CategoryColor"))
                {
                    settings.Add("CategoryColor", ((Visibility)App.Current.Resources["PhoneDarkThemeVisibility"] == Visibility.Visible) ? System.Windows.Media.Colors.White.ToString() : System.Windows.Media.Colors.Black.ToString());
                }
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "InitialText", ex);
            }

        }

        /// <summary>
        /// Seeds two app-wide defaults if they are missing. GlobalPadding "4" becomes the uniform
        /// padding on every label built here, and NewsContentPreview "false" is not read in this
        /// page.
        /// </summary>
        private void InitialSetting()
        {
            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                if (!settings.Contains("NewsContentPreview"))
                {
                    settings.Add("NewsContentPreview", "false");
                }
                if (!settings.Contains("GlobalPadding"))
                {
                    settings.Add("GlobalPadding", "4");
                }
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "InitialSetting", ex);
            }
        }

        /// <summary>
        /// Deletes only the five colour keys, leaving font sizes, flags and region choice alone, so
        /// that the next InitialText run re-adds theme-matched colours.
        /// </summary>
        private void ResetColor()
        {
            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                if (settings.Contains("RegionColor"))
                {
                    settings.Remove("RegionColor");
                }
                if (settings.Contains("Title1Color"))
                {
                    settings.Remove("Title1Color");
                }
                if (settings.Contains("Title2Color"))
                {
                    settings.Remove("Title2Color");
                }
                if (settings.Contains("ContentColor"))
                {
                    settings.Remove("ContentColor");
                }
                if (settings.Contains("CategoryColor"))
                {
                    settings.Remove("CategoryColor");
                }
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "ResetColor", ex);
            }
        }

        /// <summary>
        /// Adds the Text tab as the second pivot item. Each ID is both a resource name for its
        /// label and the prefix of its settings keys, for example "Title1" for Title1FontSize and
        /// Title1Color.
        /// </summary>
        private void CreatePage2()
        {
            try
            {
                PivotItem _pi = new PivotItem();
                ResourceManager rm = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                _pi.Header = rm.GetString("Text");
                LocalPivot.Items.Add(_pi);

                ListBox TextSelectorBox = new ListBox();
                _pi.Content = TextSelectorBox;
                TextSelectorBox.SelectionChanged += new SelectionChangedEventHandler(TextSelectorBox_SelectionChanged);

                AddTextSelectorItem("Region", TextSelectorBox);
                AddTextSelectorItem("Category", TextSelectorBox);
                AddTextSelectorItem("Title1", TextSelectorBox);
                AddTextSelectorItem("Title2", TextSelectorBox);
                AddTextSelectorItem("Content", TextSelectorBox);
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "CreatePage2", ex);
            }
        }

        /// <summary>
        /// Tapping an entry moves its sample label to the next colour in a fixed cycle (black,
        /// blue, brown, cyan, dark gray, gray, green, light gray, magenta, orange, purple, red,
        /// white, yellow, then black again) and stores the new colour. For example, the dark-theme
        /// default white becomes yellow, saved as "#FFFFFF00". A colour outside the cycle matches
        /// no branch and is left unchanged.
        /// </summary>
        private void TextSelectorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The selection is reset to -1 at the end so the same entry can be tapped again;
                // that reset raises this handler once more, and this check makes that call do
                // nothing.
                if (((ListBox)sender).SelectedIndex != -1)
                {
                    IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                    // Text entries are laid out as [0] hidden ID, [1] "<" button, [2] label, [3]
                    // ">" button, so Children[0] gives the key prefix and Children[2] is the
                    // sample label.
                    TextBlock TextTextBlock = (TextBlock)((StackPanel)((ListBox)sender).Items[((ListBox)sender).SelectedIndex]).Children[0];
                    TextBlock ColorTextBlock = (TextBlock)((StackPanel)((ListBox)sender).Items[((ListBox)sender).SelectedIndex]).Children[2];
                    String key = TextTextBlock.Text;
                    // The cast depends on AddTextSelectorItem having set a SolidColorBrush as the
                    // label's foreground. The comparisons use exact ARGB values, so a colour only
                    // has to match a cycle entry, not be the same object.
                    if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.Black)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.Blue);
                        // The key becomes, for example, "CategoryColor". On this page,
                        // LocalPivot_SelectionChanged applies only RegionColor to the lists.
                        settings[key + "Color"] = Colors.Blue.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.Blue)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.Brown);
                        settings[key + "Color"] = Colors.Brown.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.Brown)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.Cyan);
                        settings[key + "Color"] = Colors.Cyan.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.Cyan)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.DarkGray);
                        settings[key + "Color"] = Colors.DarkGray.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.DarkGray)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.Gray);
                        settings[key + "Color"] = Colors.Gray.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.Gray)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.Green);
                        settings[key + "Color"] = Colors.Green.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.Green)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.LightGray);
                        settings[key + "Color"] = Colors.LightGray.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.LightGray)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.Magenta);
                        settings[key + "Color"] = Colors.Magenta.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.Magenta)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.Orange);
                        settings[key + "Color"] = Colors.Orange.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.Orange)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.Purple);
                        settings[key + "Color"] = Colors.Purple.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.Purple)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                        settings[key + "Color"] = Colors.Red.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.Red)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.White);
                        settings[key + "Color"] = Colors.White.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.White)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.Yellow);
                        settings[key + "Color"] = Colors.Yellow.ToString();
                    }
                    else if (((SolidColorBrush)ColorTextBlock.Foreground).Color == Colors.Yellow)
                    {
                        ColorTextBlock.Foreground = new SolidColorBrush(Colors.Black);
                        settings[key + "Color"] = Colors.Black.ToString();
                    }
                    ((ListBox)sender).SelectedIndex = -1;
                }
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "TextSelectorBox_SelectionChanged", ex);
            }
        }

        /// <summary>
        /// Builds one Text entry. Its label shows the localized name at the stored size and colour,
        /// and the "&gt;" and "&lt;" buttons step the size.
        /// </summary>
        private void AddTextSelectorItem(string ID, ListBox TextSelectorBox)
        {
            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                ResourceManager rm = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());

                StackPanel _sp = new StackPanel();
                _sp.Orientation = Orientation.Vertical;
                TextSelectorBox.Items.Add(_sp);
                // Both keys are read with the indexer, so the ID must be one of the five kinds
                // seeded by InitialText, otherwise CrashMessage is called.
                int defaultFontSize = Convert.ToInt32(settings[ID + "FontSize"].ToString());
                Color defaultColor = StringToColor(settings[ID + "Color"].ToString());

                TextBlock _tb = new TextBlock();
                TextBlock IconTextBlock = new TextBlock();
                Button IncButton = new Button();
                Button DecButton = new Button();
                _sp.Children.Add(_tb);
                _sp.Children.Add(DecButton);
                _sp.Children.Add(IconTextBlock);
                _sp.Children.Add(IncButton);
                _tb.Text = ID;
                _tb.Visibility = Visibility.Collapsed;
                IconTextBlock.Foreground = new SolidColorBrush(StringToColor(settings[ID + "Color"].ToString()));

                // The buttons carry their panel in Tag, so Large_Click and Small_Click reach the
                // hidden ID at Children[0] and the label at Children[2] without searching the
                // list.
                IncButton.Tag = _sp;
                DecButton.Tag = _sp;

                IconTextBlock.VerticalAlignment = VerticalAlignment.Center;
                IncButton.VerticalAlignment = VerticalAlignment.Center;
                DecButton.VerticalAlignment = VerticalAlignment.Center;

                IconTextBlock.Text = rm.GetString(ID);
                IconTextBlock.FontSize = defaultFontSize;
                IconTextBlock.Foreground = new SolidColorBrush(defaultColor);
                
                // Uses the same single GlobalPadding value on all four sides, as the other lists
                // do.
                IconTextBlock.Padding = new Thickness(Convert.ToInt32(settings["GlobalPadding"].ToString()));

                IncButton.Content = ">";
                DecButton.Content = "<";
                IncButton.Click += Large_Click;
                DecButton.Click += Small_Click;
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "AddTextSelectorItem", ex);
            }
        }

        /// <summary>
        /// Lowers the label size by 2 and stores it, stopping at the lower limit: 14 becomes 12,
        /// and 12 stays 12. The seeded sizes are even, so the steps keep them even; an odd 13 would
        /// still drop to 11. The value is saved even when unchanged.
        /// </summary>
        private void Small_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                String key = ((TextBlock)((StackPanel)((Button)sender).Tag).Children[0]).Text;
                int tempInt = (int)((TextBlock)((StackPanel)((Button)sender).Tag).Children[2]).FontSize;
                // The cast to int truncates the double FontSize before the comparison.
                if (tempInt > 12) { tempInt -= 2;  }
                ((TextBlock)((StackPanel)((Button)sender).Tag).Children[2]).FontSize = tempInt;
                settings[key + "FontSize"] = tempInt.ToString();
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "Small_Click", ex);
            }
        }

        /// <summary>
        /// Raises the label size by 2 and stores it, stopping at the upper limit: Category's 60
        /// becomes 62 and then 64, and 64 stays 64.
        /// </summary>
        private void Large_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                String key = ((TextBlock)((StackPanel)((Button)sender).Tag).Children[0]).Text;
                int tempInt = (int)((TextBlock)((StackPanel)((Button)sender).Tag).Children[2]).FontSize;
                if (tempInt < 64) { tempInt += 2; }
                ((TextBlock)((StackPanel)((Button)sender).Tag).Children[2]).FontSize = tempInt;
                settings[key + "FontSize"] = tempInt.ToString();
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "Large_Click", ex);
            }
        }

        /// <summary>
        /// Parses "#AARRGGBB" text by fixed positions: character 0 ('#') is skipped and the pairs
        /// at offsets 1, 3, 5 and 7 are read as hex A, R, G and B. For example, "#FF0000FF" gives
        /// A=255, R=0, G=0, B=255, which is blue.
        /// </summary>
        private Color StringToColor(String ColorString)
        {
            try
            {
                Color tmpColor = new Color();
                // Text shorter than 9 characters, null, or containing non-hex pairs throws, which
                // leads to the catch block.
                tmpColor.A = Convert.ToByte(ColorString.Substring(1, 2), 16);
                tmpColor.R = Convert.ToByte(ColorString.Substring(3, 2), 16);
                tmpColor.G = Convert.ToByte(ColorString.Substring(5, 2), 16);
                tmpColor.B = Convert.ToByte(ColorString.Substring(7, 2), 16);
                return tmpColor;
            }
            catch (Exception ex)
            {
                // After CrashMessage runs, the caller still gets a usable colour: white under the
                // dark theme and black otherwise.
                CrashMessage("MainPage", "StringToColor", ex);
                return ((Visibility)App.Current.Resources["PhoneDarkThemeVisibility"] == Visibility.Visible) ? System.Windows.Media.Colors.White : System.Windows.Media.Colors.Black;
            }
        }

        #endregion

        #region Page3

        /// <summary>
        /// Adds the Source tab as the third pivot item, listing the same region keys as the Region
        /// tab. The list is built after the Region tab, so the Available flags it seeds are missing
        /// while the Region tab is built.
        /// </summary>
        private void CreatePage3()
        {
            try
            {
                PivotItem _pi = new PivotItem();
                ResourceManager rm = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                _pi.Header = rm.GetString("Source");
                LocalPivot.Items.Add(_pi);

                ListBox SourceList = new ListBox();
                // Multiple selection lets each tap toggle one region on or off without clearing
                // the others.
                SourceList.SelectionMode = System.Windows.Controls.SelectionMode.Multiple;
                _pi.Content = SourceList;
                SourceList.SelectionChanged += new SelectionChangedEventHandler(SourceList_SelectionChanged);

                AddSourceListItem("RegionAR", SourceList);
                AddSourceListItem("RegionBR", SourceList);
                AddSourceListItem("RegionCA", SourceList);
                AddSourceListItem("RegionCL", SourceList);
                AddSourceListItem("RegionCO", SourceList);
                AddSourceListItem("RegionENMAKTOOB", SourceList);
                AddSourceListItem("RegionES", SourceList);
                AddSourceListItem("RegionESUS", SourceList);
                AddSourceListItem("RegionFR", SourceList);
                AddSourceListItem("RegionFRCA", SourceList);
                AddSourceListItem("RegionGR", SourceList);
                AddSourceListItem("RegionHK", SourceList);
                AddSourceListItem("RegionID", SourceList);
                AddSourceListItem("RegionIN", SourceList);
                AddSourceListItem("RegionIT", SourceList);
                AddSourceListItem("RegionMALAYALAM", SourceList);
                AddSourceListItem("RegionMARATHI", SourceList);
                AddSourceListItem("RegionMY", SourceList);
                AddSourceListItem("RegionMX", SourceList);
                AddSourceListItem("RegionPE", SourceList);
                AddSourceListItem("RegionPH", SourceList);
                AddSourceListItem("RegionRO", SourceList);
                AddSourceListItem("RegionSG", SourceList);
                AddSourceListItem("RegionTAMIL", SourceList);
                AddSourceListItem("RegionTW", SourceList);
                AddSourceListItem("RegionUK", SourceList);
                AddSourceListItem("RegionUS", SourceList);
                AddSourceListItem("RegionVE", SourceList);
                AddSourceListItem("RegionVN", SourceList);
                AddSourceListItem("RegionZA", SourceList);
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "CreatePage3", ex);
            }
        }

        /// <summary>
        /// Every change rewrites the Available flag of every entry from the current selection, not
        /// only the entry that changed, so the stored flags always match the list as a whole.
        /// </summary>
        private void SourceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

                ListBox SourceList = (ListBox)sender;
                for (int i = 0; i < SourceList.Items.Count; i++)
                {
                    // Children[0] is the hidden region key that AddSourceListItem placed there.
                    String currKey = ((TextBlock)((StackPanel)SourceList.Items[i]).Children[0]).Text;
                    if (SourceList.SelectedItems.Contains(SourceList.Items[i]))
                    {
                        settings[currKey + "Available"] = "true";
                    }
                    else
                    {
                        settings[currKey + "Available"] = "false";
                    }
                }
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "SourceList_SelectionChanged", ex);
            }
        }

        /// <summary>
        /// Builds one Source entry as [0] hidden key and [1] localized label, and sets its initial
        /// selection from the stored flag.
        /// </summary>
        private void AddSourceListItem(string RegionName, ListBox SourceList)
        {
            try
            {
                ResourceManager rm = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                // A region seen for the first time defaults to "true", so new regions start out
                // shown on the Region tab.
                if (!settings.Contains(RegionName + "Available"))
                {
                    settings.Add(RegionName + "Available", "true");
                }

                StackPanel _sp = new StackPanel();

                TextBlock _tb = new TextBlock();
                TextBlock IconTextBlock = new TextBlock();

                _tb.Text = RegionName;
                _tb.Visibility = Visibility.Collapsed;
                IconTextBlock.Text = rm.GetString(RegionName);
                IconTextBlock.FontSize = Convert.ToInt32(settings["RegionFontSize"].ToString());
                IconTextBlock.Padding = new Thickness(Convert.ToInt32(settings["GlobalPadding"].ToString()));


                _sp.Children.Add(_tb);
                _sp.Children.Add(IconTextBlock);

                // The panel must be in Items before it can be added to SelectedItems.
                SourceList.Items.Add(_sp);
                if (settings[RegionName + "Available"].ToString() == "true")
                {
                    SourceList.SelectedItems.Add(_sp);
                }
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "AddSourceListItem", ex);
            }
        }

        #endregion

        #region Page4

        /// <summary>
        /// Adds the Manual tab as the fourth pivot item: a ScrollViewer around an empty StackPanel.
        /// The panel is filled when the download of the text at the ManualURL resource completes.
        /// </summary>
        private void CreatePage4()
        {
            try
            {
                PivotItem _pi = new PivotItem();
                ResourceManager rm = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
                _pi.Header = rm.GetString("Manual");
                LocalPivot.Items.Add(_pi);

                ScrollViewer _sv = new ScrollViewer();
                _pi.Content = _sv;
                StackPanel _sp = new StackPanel();
                _sv.Content = _sp;

                WebClient ManualFetcher = new WebClient();
                ManualFetcher.DownloadStringAsync(new Uri(rm.GetString("ManualURL"), UriKind.Absolute));
                ManualFetcher.DownloadStringCompleted += new DownloadStringCompletedEventHandler(ManualFetcher_DownloadStringCompleted);
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "CreatePage4", ex);
            }
        }

        /// <summary>
        /// If the download succeeds, the text is split on "\n" and each line becomes a wrapping
        /// TextBlock styled with the Content font size, Content colour and GlobalPadding. If it
        /// fails, the tab stays empty.
        /// </summary>
        private void ManualFetcher_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                if (e.Error == null)
                {
                    IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                    // This path depends on CreatePage4 having made the Manual tab the fourth item
                    // and its content a ScrollViewer holding a StackPanel.
                    StackPanel _sp = (StackPanel)((ScrollViewer)((PivotItem)LocalPivot.Items[3]).Content).Content;
                    String s=e.Result;
                    // Each pass moves the text before the first "\n" into a block and keeps the
                    // rest. For example, "A\nB" gives "A" and "B", and "A\n\nB" gives "A", an
                    // empty block and "B". A trailing "\n" adds no empty block, because the
                    // remaining text is then empty. With "\r\n" line endings, each block keeps a
                    // trailing "\r".
                    while (s.Length>0)
                    {
                        TextBlock _tb = new TextBlock();
                        _tb.FontSize = Convert.ToInt32(settings["ContentFontSize"].ToString());
                        _tb.Foreground = new SolidColorBrush(StringToColor(settings["ContentColor"].ToString()));
                        _tb.Padding = new Thickness(Convert.ToInt32(settings["GlobalPadding"].ToString()));
                        _tb.TextWrapping = TextWrapping.Wrap;
                        if (s.IndexOf("\n") != -1)
                        {
                            _tb.Text = s.Substring(0, s.IndexOf("\n"));
                            s = s.Substring(s.IndexOf("\n") + 1);
                        }
                        else
                        {
                            _tb.Text = s;
                            s = "";
                        }
                        _sp.Children.Add(_tb);
                    }

                }
            }
            catch (Exception ex)
            {
                CrashMessage("MainPage", "ManualFetcher_DownloadStringCompleted", ex);
            }

        }

        #endregion

        #region Crash message

        /// <summary>
        /// Shows the localized crash message, then sends a report as an asynchronous GET whose
        /// message query parameter holds the class, method and exception text. The response is not
        /// read. This method has no try block of its own.
        /// </summary>
        private void CrashMessage(String Class, String Function, Exception ex)
        {
            ResourceManager rm = new ResourceManager("WorldNews.AppResources", Assembly.GetExecutingAssembly());
            MessageBox.Show(rm.GetString("CrashMessage"));
            // For example, ("MainPage", "Small_Click", ex) gives "MainPage\r\nSmall_Click\r\n"
            // followed by ex.Message and "\r\n====\r\n".
            String message = Class+"\r\n"+Function+"\r\n"+ex.Message+"\r\n====\r\n";
            // URL encoding keeps the CR/LF pairs, spaces and symbols intact inside the query
            // string.
            message = System.Net.HttpUtility.UrlEncode(message);
            WebClient CrashUpload = new WebClient();
            CrashUpload.DownloadStringAsync(new Uri("http://crash-reports.example/WorldNews/CrashMessage.php?message=" + message , UriKind.Absolute));
        }

        #endregion

    }
}
