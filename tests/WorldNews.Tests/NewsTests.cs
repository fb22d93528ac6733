/*
 * Runs the app against a local news site reached through the default web proxy, and checks the
 * pages it builds from the site's archives: the manual, a region's sections, headline lists with
 * paging, and the crash report. TestSite starts the site once on a free port and points
 * WebRequest.DefaultWebProxy at it, so the app's requests reach it. Offline swaps in a proxy with
 * nothing listening, to check how the app behaves without the site. Each test starts a fresh phone
 * with cleared settings through TestSite.Start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using Emulator;
using NewsSite;
using Xunit;

namespace WorldNews.Tests
{
    // The news-site stand-in, started in-process on a free port, and reached through the proxy setting
    static class TestSite
    {
        /// <summary>
        /// Collects everything the site writes, including received crash reports; it is shared by
        /// all tests and never cleared, so checks look for a substring.
        /// </summary>
        public static readonly StringWriter Log = new StringWriter();
        /// <summary>
        /// Set by the type initializer, which also sets the proxy before any phone sends a request.
        /// </summary>
        static readonly Site site = StartSite();

        static Site StartSite()
        {
            int port = FreePort();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            return new Site(port, TextWriter.Synchronized(Log));
        }

        static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused loopback port; the listener is
            // stopped at once, leaving the port free for the next binder.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        // The screen after the touch with the site out of reach: the app must give up well before the emulator's cap
        public static string Offline(Phone phone, string touch)
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // A just-freed port has no listener, so each request the touch sends fails to connect.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort());
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                string screen = phone.Touch(touch);
                // The whole touch, retries included, must finish within 5 seconds.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "still asking after " + watch.Elapsed);
                return screen;
            }
            finally
            {
                // Restored even when the assert fails, so later tests reach the site again.
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        // The app started afresh against the site
        public static Phone Start()
        {
            // Reading site forces the type initializer to run, so the site and proxy are ready
            // before the app asks for anything.
            Assert.NotNull(site);
            // Cleared before the phone starts, so no earlier test's cache entries or styles carry
            // over.
            IsolatedStorageSettings.ApplicationSettings.Clear();
            Phone phone = new Phone();
            phone.Start(false);
            return phone;
        }
    }

    // The manual, a region, its headlines and their pages, and the crash report
    public class NewsTests
    {
        static IsolatedStorageSettings Settings
        {
            get { return IsolatedStorageSettings.ApplicationSettings; }
        }

        [Fact]
        public void ManualPageShowsTheManualALineABlock()
        {
            string screen = TestSite.Start().Touch("swipe 3");
            // Each manual line is its own entry, shown in the Text page's default Content style.
            Assert.Contains("  0: WorldNews reads the news archives of Yahoo's regional sites. {28 #FFFFFFFF}\n  1: Region: tap a region", screen);
            Assert.Contains("  5: Article: swipe", screen);
        }

        [Fact]
        public void RegionOpensAPivotPagePerSectionListingItAndItsSubSections()
        {
            Phone phone = TestSite.Start();
            // tap 26 opens United States: one pivot item per section, each listing the section and
            // then its sub-sections at the Category size of 60.
            Assert.Contains("== Tier1 ==\ntitle: United States\npivot: [World] | Sports\n  0: World {60 #FFFFFFFF}\n  1: Africa {60 #FFFFFFFF}\n  2: Europe {60 #FFFFFFFF}\nad: shown\n",
                phone.Touch("tap 26"));
            Assert.Contains("  0: Sports {60 #FFFFFFFF}\nad", phone.Touch("swipe 1"));
            // Opening the region stores each sub-section's archive URL under a CacheURL key;
            // Africa's is under CacheURL-0-1.
            Assert.Equal("http://news.yahoo.com/world/africa/archive/", Settings["CacheURL-0-1"]);

            // Out of reach, it gives up after a few tries and takes its progress bar away
            phone.Touch("back");
            // With the site unreachable the page still opens, with an empty pivot and no loading
            // text left behind.
            string screen = TestSite.Offline(phone, "tap 26");
            Assert.Contains("== Tier1 ==\ntitle: United States\npivot: \nad: shown\n", screen);
            Assert.DoesNotContain("loading", screen);
        }

        [Fact]
        public void BackFromARegionForgetsItsCategoriesAndNews()
        {
            Phone phone = TestSite.Start();
            Assert.Contains("title: Argentina", phone.Touch("tap 0"));
            Assert.Equal("http://ar.noticias.yahoo.com/world/archivo/", Settings["CacheURL-0-0"]);
            // The news list's title carries its headline count, here 3.
            Assert.Contains("title: 3 Argentina News", phone.Touch("tap 0"));
            phone.Touch("back");

            Assert.Contains("== MainPage ==", phone.Touch("back"));
            // Back on the main page, no setting whose key starts with Cache remains.
            Assert.DoesNotContain(Settings.Keys, key => key.StartsWith("Cache"));
        }

        [Fact]
        public void SubCategoryListsTheHeadlinesOfEveryArchivePageNumberedAndStyledByTurns()
        {
            Phone phone = TestSite.Start();
            phone.Touch("swipe 1");
            // Tap 3 moves Title 2 to #FFFFFF00, so alternating headlines can be told apart before
            // United States is opened.
            phone.Touch("tap 3");
            phone.Touch("swipe 0");
            phone.Touch("tap 26");

            // Africa has 60 headlines, numbered from 1, with odd numbers in Title 1's style and
            // even numbers in Title 2's, and Prev and Next on the app bar.
            string screen = phone.Touch("tap 1");
            Assert.Contains("== Tier2 ==\ntitle: 60 United States News\npivot: World | [Africa] | Europe\n"
                + "  0: 1. {28 #FFFFFFFF} Africa brief 1 {28 #FFFFFFFF}\n  1: 2. {28 #FFFFFF00} Africa brief 2 {28 #FFFFFF00}\n", screen);
            Assert.Contains("  59: 60. {28 #FFFFFF00} Africa brief 60 {28 #FFFFFF00}\nad: shown\napp bar: 0 Prev | 1 Next\n", screen);

            // World shows its own 3 headlines, and number 3 takes Title 1's style, as number 1
            // does.
            screen = phone.Touch("swipe 0");
            Assert.Contains("title: 3 United States News\npivot: [World] | Africa | Europe\n  0: 1. {28 #FFFFFFFF} Floods reach the delta", screen);
            Assert.Contains("  2: 3. {28 #FFFFFFFF} Summit ends without a deal {28 #FFFFFFFF}\nad", screen);

            // Out of reach, the archive pages are asked for a few times only
            phone.Touch("back");
            // Without the site the list opens under the title News List with no headlines.
            Assert.Contains("title: News List\npivot: World | [Africa] | Europe\nad", TestSite.Offline(phone, "tap 1"));
        }

        [Fact]
        public void NextAndPrevShowTheNextAndThePreviousThousandHeadlines()
        {
            Phone phone = TestSite.Start();
            phone.Touch("tap 26");
            // Europe has 1050 headlines and a page holds 1000, so the first page shows 1 to 1000.
            string screen = phone.Touch("tap 2");
            Assert.Contains("title: 1050 United States News", screen);
            Assert.Contains("  999: 1000. {28 #FFFFFFFF} Europe brief 1000 {28 #FFFFFFFF}\nad", screen);

            // Prev on the first page shows a message instead of changing the list.
            Assert.Contains("message: There are no earlier news.", phone.Touch("appbar 0"));
            // Next shows 1001 to 1050 as entries 0 to 49, keeping the running numbers; a further
            // Next finds nothing left.
            screen = phone.Touch("appbar 1");
            Assert.Contains("  0: 1001. {28 #FFFFFFFF} Europe brief 1001 ", screen);
            Assert.Contains("  49: 1050. {28 #FFFFFFFF} Europe brief 1050 {28 #FFFFFFFF}\nad", screen);
            Assert.Contains("message: There are no later news.", phone.Touch("appbar 1"));
            Assert.Contains("  0: 1. {28 #FFFFFFFF} Europe brief 1 ", phone.Touch("appbar 0"));
        }

        [Fact]
        public void CaughtErrorShowsCrashMessageAndReportsItsClassAndFunction()
        {
            // Called only to clear the settings and make sure the site is running; the phone it
            // returns is not used.
            TestSite.Start();
            // An unparsable stored colour makes the start fail in StringToColor; the theme is
            // stored too, since the theme test shows a theme change resets the colours.
            Settings["Theme"] = "Visible";
            Settings["RegionColor"] = "not a colour";

            Assert.Contains("message: Sorry, something went wrong. A report has been sent to help fix it.", new Phone().Start(false));
            // The report reaches the site as the class name and then the method name, each ending
            // in CRLF.
            Assert.Contains("crash report from crash-reports.example:\nMainPage\r\nStringToColor\r\n", TestSite.Log.ToString());
        }
    }
}
