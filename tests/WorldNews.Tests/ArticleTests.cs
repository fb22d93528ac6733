using Emulator;
using Xunit;

namespace WorldNews.Tests
{
    // The article, the trial limit, sharing and the picture, against the news-site stand-in
    public class ArticleTests
    {
        // The headlines of the United States' World category
        static Phone OpenWorld()
        {
            Phone phone = TestSite.Start();
            phone.Touch("tap 26");
            phone.Touch("tap 0");
            return phone;
        }

        [Fact]
        public void HeadlineOpensItsArticleAndSwipesShowTheNextAndThePrevious()
        {
            Phone phone = OpenWorld();
            // The first headline opens Tier3 on pivot item [1], showing the picture, the title,
            // the provider in grey, the paragraphs, the ad and one app bar button.
            Assert.Contains("== Tier3 ==\ntitle: World\npivot:  | [1] | \n  0: Floods reach the delta {28 #FFFFFFFF}\n"
                + "  1: picture http://news.yahoo.com/pictures/wide.png\n  2: Floods reach the delta {28 #FFFFFFFF}\n  3: Reuters {28 #FF808080}\n"
                + "  4: Rivers rose overnight across the delta's farmland, and thousands left their homes. {28 #FFFFFFFF}\n"
                + "  5: Officials expect the water to fall by the end of the week. {28 #FFFFFFFF}\nad: shown\napp bar: 0 Facebook\n", phone.Touch("tap 0"));

            // "swipe 2" moves the pivot to the next article and "swipe 0" moves it back, as the
            // bracketed header shows.
            Assert.Contains("pivot:  | [2] | \n  0: Lighthouse keeper retires after 40 years {28 #FFFFFFFF}\n", phone.Touch("swipe 2"));
            Assert.Contains("pivot:  | [3] | \n  0: Summit ends without a deal {28 #FFFFFFFF}\n  1: AFP {28 #FF808080}\n", phone.Touch("swipe 2"));
            Assert.Contains("pivot:  | [2] | \n  0: Lighthouse keeper", phone.Touch("swipe 0"));

            // Out of reach, the article is asked for a few times only, and its progress bar goes
            Assert.Contains("pivot:  | [3] | \nad: shown\n", TestSite.Offline(phone, "swipe 2"));
        }

        [Fact]
        public void TwentyFirstArticleInTrialShowsBuyMessageAndTheMarketplaceInstead()
        {
            Phone phone = OpenWorld();
            // Twenty openings each show the article, so the trial limit has not yet been reached.
            for (int i = 0; i < 20; i++)
            {
                Assert.Contains("  0: Floods reach the delta", phone.Touch("tap 0"));
                phone.Touch("back");
            }

            // The twenty-first opening shows no article, only the buy message and the review task.
            string screen = phone.Touch("tap 0");
            Assert.DoesNotContain("Floods", screen);
            Assert.Contains("message: The trial shows 20 articles. Buy WorldNews to read on.\ntask: MarketplaceReviewTask\n", screen);
        }

        [Fact]
        public void FacebookOpensTheSharerOnTheArticlesUrl()
        {
            Phone phone = OpenWorld();
            phone.Touch("tap 2");
            // The third headline's own URL, percent-encoded, is what the sharer link must carry.
            Assert.Contains("task: WebBrowserTask http://www.facebook.com/sharer/sharer.php?u=http%3A%2F%2Fnews.yahoo.com%2Fsummit-ends-without-deal.html\n",
                phone.Touch("appbar 0"));
        }

        [Fact]
        public void DoubleTappedPictureOpensFullScreenWideOrTallAndGoesBack()
        {
            Phone phone = OpenWorld();
            phone.Touch("tap 0");
            // A wide picture opens PicH and a tall one opens PicV; double-tapping either returns
            // to the same pivot item.
            Assert.Contains("== PicH ==\n  picture http://news.yahoo.com/pictures/wide.png\n", phone.Touch("doubletap"));
            Assert.Contains("== Tier3 ==\ntitle: World\npivot:  | [1] | \n  0: Floods reach the delta", phone.Touch("doubletap"));

            phone.Touch("swipe 2");
            Assert.Contains("== PicV ==\n  picture http://news.yahoo.com/pictures/tall.png\n", phone.Touch("doubletap"));
            Assert.Contains("== Tier3 ==\ntitle: World\npivot:  | [2] | \n  0: Lighthouse keeper", phone.Touch("doubletap"));
        }
    }
}
