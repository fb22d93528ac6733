/*
 * Drives the app's main page through a Phone as a user would: each test clears the stored
 * settings, starts a phone, sends touch commands such as swipe and tap, and checks the returned
 * screen text and the values written to isolated storage. Screens list numbered entries with their
 * font size and colour in braces, so one Contains check covers both layout and style. The licence
 * flag is static and is put back after use.
 */
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.RegularExpressions;
using Emulator;
using Microsoft.Phone.Marketplace;
using Xunit;

// The tests share the stand-in's static state: one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldNews.Tests
{
    // The main page (start, text, sources, theme) and the ads, through the emulator as the start runs them
    public class MainPageTests
    {
        /// <summary>
        /// The application-wide settings store, which the tests clear before starting and then
        /// inspect.
        /// </summary>
        static IsolatedStorageSettings Settings
        {
            get { return IsolatedStorageSettings.ApplicationSettings; }
        }

        [Fact]
        public void StartShowsFourPagesTheThirtyRegionsAndTheTextEntries()
        {
            Settings.Clear();
            Phone phone = new Phone();
            // Start returns the first rendered screen as text, opening on the Region pivot item.
            string screen = phone.Start(false);

            Assert.Contains("== MainPage ==\ntitle: WORLD NEWS\npivot: [Region] | Text | Source | Manual\n  0: Argentina {36}\n", screen);
            Assert.Contains("  26: United States {36}\n", screen);
            Assert.Contains("  29: South Africa {36}\n", screen);
            // The count covers the whole screen, so it also shows that only the Region page's 30
            // entries are rendered.
            Assert.Equal(30, Regex.Matches(screen, @"^  \d+: ", RegexOptions.Multiline).Count);

            // On the Text page each entry has [<] and [>] size buttons and starts white at its own
            // default size: 36, 60 or 28.
            screen = phone.Touch("swipe 1");
            Assert.Contains("  0: [<] Region {36 #FFFFFFFF} [>]\n  1: [<] Category {60 #FFFFFFFF} [>]\n  2: [<] Title 1 {28 #FFFFFFFF} [>]\n"
                + "  3: [<] Title 2 {28 #FFFFFFFF} [>]\n  4: [<] Content {28 #FFFFFFFF} [>]\n", screen);
        }

        [Fact]
        public void TextEntryCyclesItsColourAndStepsItsSizeWithinTheBounds()
        {
            Settings.Clear();
            Phone phone = new Phone();
            phone.Start(false);
            phone.Touch("swipe 1");

            // A plain tap steps the colour through a fixed cycle starting from #FFFFFFFF, and the
            // value after the third tap is the one stored.
            Assert.Contains("  0: [<] Region {36 #FFFFFF00} [>]", phone.Touch("tap 0"));
            Assert.Contains("  0: [<] Region {36 #FF000000} [>]", phone.Touch("tap 0"));
            Assert.Contains("  0: [<] Region {36 #FF0000FF} [>]", phone.Touch("tap 0"));
            Assert.Equal("#FF0000FF", Settings["RegionColor"]);

            // Each [<] tap lowers the size by 2 (36 to 34); twelve more would reach 10, but the
            // size stops at 12.
            Assert.Contains("  0: [<] Region {34 ", phone.Touch("tap 0 <"));
            for (int i = 0; i < 12; i++)
            {
                phone.Touch("tap 0 <");
            }
            Assert.Equal("12", Settings["RegionFontSize"]);
            // From 12, 27 taps of [>] would give 66, but the size stops at 64, so the bounds are
            // 12 and 64.
            for (int i = 0; i < 27; i++)
            {
                phone.Touch("tap 0 >");
            }
            Assert.Equal("64", Settings["RegionFontSize"]);

            // Kept for the region list
            Assert.Contains("  0: Argentina {64 #FF0000FF}", phone.Touch("swipe 0"));
        }

        [Fact]
        public void UntickedSourceIsHiddenFromRegionWhenThePivotNextChanges()
        {
            Settings.Clear();
            Phone phone = new Phone();
            phone.Start(false);
            phone.Touch("swipe 2");

            // Unticking Argentina stores RegionARAvailable as the string false, while Brazil stays
            // ticked.
            Assert.Contains("  0: ( ) Argentina {36}\n  1: (x) Brazil", phone.Touch("tap 0"));
            Assert.Equal("false", Settings["RegionARAvailable"]);
            // Argentina is gone from the rebuilt Region list, yet Brazil keeps index 1, so indices
            // follow the full region list rather than the visible entries.
            string screen = phone.Touch("swipe 0");
            Assert.DoesNotContain("Argentina", screen);
            Assert.Contains("  1: Brazil {36 #FFFFFFFF}", screen);

            // A second tap ticks it again, and the next return to Region shows it.
            phone.Touch("swipe 2");
            phone.Touch("tap 0");
            Assert.Contains("  0: Argentina", phone.Touch("swipe 0"));
        }

        [Fact]
        public void ChangedThemeResetsTheColoursToItsDefault()
        {
            Settings.Clear();
            Phone phone = new Phone();
            phone.Start(false);
            phone.Touch("swipe 1");
            // tap 2 moves Title 1 one step to #FFFFFF00, and quit must persist it so the next
            // phone can read it.
            phone.Touch("tap 2");
            phone.Touch("quit");
            Assert.Equal("#FFFFFF00", Settings["Title1Color"]);

            phone = new Phone();
            phone.Start(false);
            Assert.Contains("  2: [<] Title 1 {28 #FFFFFF00} [>]", phone.Touch("swipe 1"));

            phone = new Phone();
            // Start(true) is the case where the theme differs: each text colour is reset to
            // #FF000000 and the new theme is stored as Collapsed.
            phone.Start(true);
            Assert.Contains("  0: [<] Region {36 #FF000000} [>]\n  1: [<] Category {60 #FF000000} [>]\n  2: [<] Title 1 {28 #FF000000} [>]", phone.Touch("swipe 1"));
            Assert.Equal("Collapsed", Settings["Theme"]);
        }

        [Fact]
        public void AdShowsInTrialAndHidesWithABoughtLicence()
        {
            Settings.Clear();
            Assert.Contains("ad: shown", new Phone().Start(false));
            // Trial is static, so a bought licence lasts for one start only and is restored in
            // finally even if the assert fails, keeping later tests in trial mode.
            LicenseInformation.Trial = false;
            try
            {
                Assert.Contains("ad: hidden", new Phone().Start(false));
            }
            finally
            {
                LicenseInformation.Trial = true;
            }
        }
    }
}
