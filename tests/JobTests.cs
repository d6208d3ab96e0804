/*
 * Drives the whole app through PhoneApp. Each test starts a BingServer that serves a given number
 * of pictures, plus any named extras, and hands it to PhoneApp. It then runs console commands such
 * as "button 1", "tap name" or "wait 2" and asserts on the screen text and on the server's request
 * log. Start keeps both objects in fields so that Dispose frees them after each test. Shown and
 * Star read single values out of the screen text. ShowsSoon is used where a change follows network
 * or timer work; Show is used where the change must already be on screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Images.Tests
{
    // One test a job, through the app as the phone starts it: the stand-in phone's console on a fresh
    // store, the Bing stand-in on a folder of small pictures.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Set by Start and read by ImageDownloads and the tests' request checks; Dispose frees it
        /// after the app.
        /// </summary>
        BingServer m_bing;
        /// <summary>
        /// Replaced in State_KeptWhenTheAppClosesOrIsDeactivated by the reopened app, so Dispose
        /// frees whichever app is current.
        /// </summary>
        PhoneApp m_app;

        /// <summary>
        /// Every test must start through here rather than building PhoneApp directly, or Dispose
        /// would leave the app and server running.
        /// </summary>
        PhoneApp Start(BingServer bing)
        {
            m_bing = bing;
            m_app = new PhoneApp(bing);
            return m_app;
        }

        /// <summary>
        /// Frees the app before the server it talks to, and skips whichever was never started.
        /// </summary>
        public void Dispose()
        {
            if (m_app != null)
                m_app.Dispose();
            if (m_bing != null)
                m_bing.Dispose();
        }

        /// <summary>
        /// Returns the quoted value after " name: " on the screen, or null when the control is
        /// absent. For example, a line `  keywordTextBlock: "Paintings"` gives Paintings. The
        /// leading space keeps a name from matching the tail of a longer one.
        /// </summary>
        static string Shown(string screen, string name)
        {
            var match = Regex.Match(screen, " " + name + ": \"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        // sets the slide show's period to its shortest, 1 s, on the settings page
        static void SlideShowEverySecond(PhoneApp app)
        {
            // Button 3 opens the settings page; picker entry 0 is the shortest period, and back
            // returns to the main page.
            app.Run("button 3");
            app.Run("select SlideShowPeriodPicker 0");
            app.Run("back");
        }

        /// <summary>
        /// Counts picture downloads, meaning requests under /images/, apart from the /xml.aspx?
        /// searches.
        /// </summary>
        int ImageDownloads
        {
            get { return m_bing.Requests.Count(r => r.Contains("/images/")); }
        }

        [Fact]
        public void Start_SearchesTheFirstKeywordAndShowsItsFirstPicture()
        {
            // Twenty-five pictures match Paintings; the extra others_01.jpg is expected not to be
            // counted in the 1/25.
            var app = Start(BingServer.Serving(25, "others_01.jpg"));
            var screen = app.ShowsSoon("index: \"1/25\"");
            Assert.Equal("Paintings", Shown(screen, "keywordTextBlock"));
            Assert.StartsWith("http://api.bing.net/pages/paintings_", Shown(screen, "sourcePageUrl"));
            // The first request is the search: a page of 20 from offset 0, with the adult filter
            // strict by default.
            Assert.EndsWith("Query=Paintings&Image.Count=20&Image.Offset=0&Adult=Strict", m_bing.Requests[0]);
        }

        [Fact]
        public void Browse_NextAndPreviousUntilThereIsNoMore()
        {
            var app = Start(BingServer.Serving(25));
            app.ShowsSoon("index: \"1/25\"");
            // Button 1 and a left flick both move forward; a right flick and button 0 move back.
            app.Run("button 1");
            Assert.Contains("index: \"2/25\"", app.Show());
            app.Run("flick left");
            Assert.Contains("index: \"3/25\"", app.Show());
            app.Run("flick right");
            app.Run("button 0");
            Assert.Contains("index: \"1/25\"", app.Show());
            // On the first picture, the previous button is disabled.
            Assert.Contains("button 0: previous (Assets/Images/icon_previous.png) disabled", app.Show());

            // Pictures past the twentieth come from a second page, so each step waits with
            // ShowsSoon; the next assertion checks that the offset-20 page was asked for.
            for (int i = 2; i <= 25; i++)
            {
                app.Run("button 1");
                app.ShowsSoon("index: \"" + i + "/25\"");
            }
            Assert.Contains(m_bing.Requests, r => r.Contains("Image.Offset=20&"));
            // Past the last picture, the index stays at 25/25 and a message shows. The doubled
            // backslash matches a literal \n in the screen text.
            app.Run("button 1");
            var screen = app.Show();
            Assert.Contains("There is no more images\\n(Adult Filter is On)", screen);
            Assert.Contains("index: \"25/25\"", screen);
        }

        [Fact]
        public void Refresh_SearchesAgainWithoutDownloadingTheCachedPictures()
        {
            var app = Start(BingServer.Serving(3));
            app.ShowsSoon("index: \"1/3\"");
            app.Run("button 1");
            app.ShowsSoon("index: \"2/3\"");
            // After two pictures are shown, all three have already been downloaded.
            Assert.Equal(3, ImageDownloads);

            app.Run("tap refreshImage");
            app.ShowsSoon("index: \"1/3\"");
            // The refresh makes a second search, but the download count stays 3 because the
            // pictures come from the cache.
            Assert.Equal(2, m_bing.Requests.Count(r => r.Contains("/xml.aspx?")));
            Assert.Equal(3, ImageDownloads);

            // the Bing server gone: the search ends without a hang
            m_bing.Dispose();
            // With the server disposed, the search must still end: the message shows and the
            // progress bar is gone.
            app.Run("tap refreshImage");
            var screen = app.ShowsSoon("There is no more images");
            Assert.DoesNotContain("progressBar", screen);
            app.Close();
            // Closing the app writes its state, including the cache size, to myDataFile.txt in the
            // store.
            Assert.Contains("<CacheSize>903</CacheSize>", File.ReadAllText(app.StoreFile("myDataFile.txt")));
        }

        [Fact]
        public void KeywordTap_OpensTheFavoriteKeywordsAndSearchesThePickedOne()
        {
            // The two extra pictures match Paintings as well, giving 1/5 here, and are the only
            // matches for Van Gogh paintings, giving 1/2 later.
            var app = Start(BingServer.Serving(3, "van gogh paintings_01.jpg", "van gogh paintings_02.jpg"));
            app.ShowsSoon("index: \"1/5\"");
            // Tapping the keyword opens the favorite keywords with searching on selection turned
            // on. The list holds the fixed keywords.
            Assert.Contains("navigated: /KeywordsFavoritesList.xaml?LaunchSearchOnSelection=true", app.Run("tap keywordTextBlock"));
            Assert.Contains("\"Paintings\", \"Impressionism paintings\", \"Van Gogh paintings\"", app.Show());

            // Picking entry 2 returns to the main page and searches that keyword, with spaces sent
            // as %20 in both page URLs and the query.
            Assert.Contains("navigated: /MainPage.xaml", app.Run("select keywordsList 2"));
            var screen = app.ShowsSoon("index: \"1/2\"");
            Assert.Equal("Van Gogh paintings", Shown(screen, "keywordTextBlock"));
            Assert.Contains("/pages/van%20gogh%20paintings_0", screen);
            Assert.Contains("Query=Van%20Gogh%20paintings&", m_bing.Requests.Last(r => r.Contains("xml.aspx")));
        }

        [Fact]
        public void FavoriteKeywords_TheStarAddsAndRemovesTheTypedKeyword()
        {
            var app = Start(BingServer.Serving(3));
            app.ShowsSoon("index: \"1/3\"");
            // Button 3 opens the settings page, where the search box and the star are.
            app.Run("button 3");

            // not under 2 letters
            app.Run("type searchInput M");
            // A one-letter keyword is refused, so the star stays empty.
            app.Run("tap favoriteButton");
            Assert.Contains("star_empty.png", Star(app.Show(), "favoriteButton"));

            // Monet is added to the favorites and the star fills.
            app.Run("type searchInput Monet");
            app.Run("tap favoriteButton");
            Assert.Contains("star_full.png", Star(app.Show(), "favoriteButton"));

            // the list star opens the list; picking there fills the box, no search
            Assert.Contains("navigated: /KeywordsFavoritesList.xaml?LaunchSearchOnSelection=false", app.Run("tap favoriteListButton"));
            Assert.Contains("\"Monet\"", app.Show());
            // Taken here so the last assertion can show that nothing from this point sends a
            // request.
            int searches = m_bing.Requests.Length;
            // The list is in sorted order, so entry 0 is Impressionism paintings. With search on
            // selection off, picking only fills the box.
            app.Run("select keywordsList 0");
            Assert.Equal("Impressionism paintings", Shown(app.Show(), "input"));

            // a fixed keyword stays
            app.Run("tap favoriteButton");
            Assert.Contains("star_full.png", Star(app.Show(), "favoriteButton"));

            // A second tap on Monet's star removes it from the list.
            app.Run("type searchInput Monet");
            app.Run("tap favoriteButton");
            Assert.Contains("star_empty.png", Star(app.Show(), "favoriteButton"));
            app.Run("tap favoriteListButton");
            Assert.DoesNotContain("\"Monet\"", app.Show());
            Assert.Equal(searches, m_bing.Requests.Length);
        }

        /// <summary>
        /// Returns the screen line right after the first line naming the control, which is where
        /// its icon is listed. First throws when the name is absent, which fails the test.
        /// </summary>
        static string Star(string screen, string name)
        {
            return screen.Split('\n').SkipWhile(l => !l.Contains(" " + name)).Skip(1).First();
        }

        [Fact]
        public void Settings_KeywordAdultFilterAndCache()
        {
            // Under the strict filter only monet_01.jpg matches Monet, giving 1/1. After the
            // filter is switched off, the adult picture joins it, giving 1/2.
            var app = Start(BingServer.Serving(2, 300000, "monet_01.jpg", "adult/monet_02.jpg"));
            app.ShowsSoon("index: \"1/2\"");
            // Marks the first picture as a favorite, so clearing the cache later must keep it.
            app.Run("tap favoriteStar");
            app.Run("wait 1"); // the second picture is in the cache too
            app.Run("button 3");
            Assert.Equal("Current Cache Size : 0.57 MB", Shown(app.Show(), "currentCacheSize"));

            // a keyword typed and Enter: searched, back to the main page
            app.Run("type searchInput Monet");
            // Enter in the search box searches and navigates back to the main page.
            Assert.Contains("navigated: /MainPage.xaml", app.Run("enter searchInput"));
            Assert.Equal("Monet", Shown(app.ShowsSoon("index: \"1/1\""), "keywordTextBlock"));

            // the adult filter changed: searched again with it
            app.Run("button 3");
            // Changing the adult filter and going back starts a new search with Adult=Off.
            app.Run("tap adultFilterSwitch");
            app.Run("back");
            app.ShowsSoon("index: \"1/2\"");
            Assert.EndsWith("Query=Monet&Image.Count=20&Image.Offset=0&Adult=Off", m_bing.Requests.Last(r => r.Contains("xml.aspx")));

            // clear cache: the favorite picture stays
            app.Run("wait 1");
            app.Run("button 3");
            // Clearing drops the cache to the 0.29 MB the single favorite picture takes. Exactly
            // one file stays in CachedPictures.
            Assert.Equal("Current Cache Size : 1.14 MB", Shown(app.Show(), "currentCacheSize"));
            app.Run("tap Clear cache");
            Assert.Equal("Current Cache Size : 0.29 MB", Shown(app.Show(), "currentCacheSize"));
            Assert.Single(Directory.GetFiles(Path.Combine(app.PhoneData, "IsolatedStore", "CachedPictures")));
        }

        [Fact]
        public void SlideShow_ANewPictureEachPeriodWithAnAd()
        {
            var app = Start(BingServer.Serving(5));
            app.ShowsSoon("index: \"1/5\"");
            SlideShowEverySecond(app);

            // Starting the show swaps the icon to pause, brings the ad, and moves to the next
            // picture at once.
            app.Run("button 2");
            var screen = app.Show();
            Assert.Contains("button 2: Start Slide Show (Assets/Images/icon_pause.png)", screen);
            Assert.Contains("AdControl adControl: ad", screen);
            Assert.Contains("index: \"2/5\"", screen);
            // With a 1 s period, the show passes 4/5 without further commands.
            app.ShowsSoon("index: \"4/5\"", 5);

            // Pausing swaps the icon back to play, and the index then holds through a 2 s wait.
            app.Run("button 2");
            screen = app.Show();
            Assert.Contains("button 2: Start Slide Show (Assets/Images/icon_play.png)", screen);
            var index = Shown(screen, "index");
            app.Run("wait 2");
            Assert.Equal(index, Shown(app.Show(), "index"));

            // played to the end, it stops there: a picture shown after that stays
            app.Run("button 2");
            app.ShowsSoon("Start Slide Show (Assets/Images/icon_play.png)", 5);
            app.Run("button 0");
            app.Run("wait 2.5");
            Assert.Equal("4/5", Shown(app.Show(), "index"));
        }

        [Fact]
        public void FavoritePictures_MarkedBrowsedAndUnmarked()
        {
            var app = Start(BingServer.Serving(3));
            app.ShowsSoon("index: \"1/3\"");
            SlideShowEverySecond(app);
            // The period is set to 1 s before the favorites page's show runs later in this test.
            var first = Shown(app.Show(), "sourcePageUrl");
            app.Run("tap favoriteStar");
            Assert.Contains("star_full.png", Star(app.Show(), "favoriteStar"));
            app.Run("button 1");
            var second = Shown(app.ShowsSoon("index: \"2/3\""), "sourcePageUrl");
            app.Run("tap favoriteStar");

            // The favorites page opens on the first picture marked. A left flick moves forward and
            // button 0 moves back.
            Assert.Contains("navigated: /Favorites.xaml", app.Run("tap favoriteListStar"));
            Assert.Equal(first, Shown(app.Show(), "sourcePageUrl"));
            app.Run("flick left");
            Assert.Equal(second, Shown(app.Show(), "sourcePageUrl"));
            app.Run("button 0");
            Assert.Equal(first, Shown(app.Show(), "sourcePageUrl"));

            // the slide show started on the last one begins again at the first, and stops after the last
            app.Run("flick left");
            app.Run("button 2");
            Assert.Equal(first, Shown(app.Show(), "sourcePageUrl"));
            app.ShowsSoon("slide show (Assets/Images/icon_play.png)", 5);
            app.Run("button 0");
            app.Run("wait 2.5");
            Assert.Equal(first, Shown(app.Show(), "sourcePageUrl"));

            // unmarked on the main page: none left
            app.Run("back");
            app.Run("tap favoriteStar");
            app.Run("button 0");
            app.Run("tap favoriteStar");
            app.Run("tap favoriteListStar");
            var screen = app.Show();
            Assert.Contains("No favorite", screen);
            Assert.Null(Shown(screen, "sourcePageUrl"));
        }

        [Fact]
        public void SaveToPhone_JpegOnly()
        {
            // Two pictures, one of them PNG, come back in an order the test does not fix. Each
            // branch checks that saving is disabled on the PNG and ends on the JPEG.
            var app = Start(BingServer.Serving(1, "paintings_02.png"));
            var screen = app.ShowsSoon("index: \"1/2\"");
            if (Shown(screen, "sourcePageUrl").EndsWith(".png"))
            {
                Assert.Contains("menu 1: Save to My Phone disabled", screen);
                app.Run("button 1");
                screen = app.ShowsSoon("index: \"2/2\"");
            }
            else
            {
                app.Run("button 1");
                Assert.Contains("menu 1: Save to My Phone disabled", app.ShowsSoon("index: \"2/2\""));
                app.Run("button 0");
                screen = app.ShowsSoon("index: \"1/2\"");
            }
            Assert.DoesNotContain("Save to My Phone disabled", screen);
            // Saved names take the keyword and a four-digit counter; the favorites save below gets
            // _0001. The result is two files in Pictures.
            Assert.Matches("pictures: saved Paintings_[-0-9_]+_0000.jpg \\(300 bytes\\)", app.Run("menu 1"));
            Assert.Contains("Image saved", app.Show());

            // and from the favorites
            app.Run("tap favoriteStar");
            app.Run("tap favoriteListStar");
            Assert.Contains("_0001.jpg (300 bytes)", app.Run("menu 0"));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(app.PhoneData, "Pictures")).Length);
        }

        [Fact]
        public void SourcePage_OpensInTheBrowser()
        {
            var app = Start(BingServer.Serving(3));
            var page = Shown(app.ShowsSoon("index: \"1/3\""), "sourcePageUrl");
            // Both the picture and its page link open the source page in the browser.
            Assert.Contains("browser: " + page, app.Run("tap image"));
            Assert.Contains("browser: " + page, app.Run("tap sourcePageUrl"));
        }

        [Fact]
        public void About_NameVersionAndPrivacyDetailsThatBackCloses()
        {
            // The About page is opened from menu 0, without waiting for the first picture.
            var app = Start(BingServer.Serving(3));
            Assert.Contains("navigated: /AboutPage.xaml", app.Run("menu 0"));
            var screen = app.Show();
            Assert.Contains("\"Paintings\"", screen);
            Assert.Contains("v1.0", screen);
            Assert.DoesNotContain("privacyPolicyDetail", screen);
            // The privacy details are hidden until tapped. The first back closes them without
            // navigating; the second leaves the page.
            app.Run("tap Privacy policy");
            Assert.Contains("privacyPolicyDetail", app.Show());
            Assert.DoesNotContain("navigated", app.Run("back"));
            Assert.DoesNotContain("privacyPolicyDetail", app.Show());
            Assert.Contains("navigated: /MainPage.xaml", app.Run("back"));
        }

        [Fact]
        public void CompanyLink_OpensTheCompanySite()
        {
            var app = Start(BingServer.Serving(3));
            // The company link opens the fixed site in the browser.
            Assert.Contains("browser: http://garladex.com/paintings", app.Run("tap companyUrl"));
        }

        [Fact]
        public void State_KeptWhenTheAppClosesOrIsDeactivated()
        {
            var app = Start(BingServer.Serving(25));
            app.ShowsSoon("index: \"1/25\"");
            app.Run("button 1");
            var page = Shown(app.ShowsSoon("index: \"2/25\""), "sourcePageUrl");
            app.Run("tap favoriteStar");
            // Deactivating and activating keeps the picture shown. Back on the main page closes
            // the app, which saves its state.
            app.Run("deactivate");
            app.Run("activate");
            Assert.Equal(page, Shown(app.Show(), "sourcePageUrl"));
            Assert.Contains("> back\napp: closing", app.Close("back"));

            // Reopened on the same phone data folder and server, the app must restore the picture,
            // keyword and favorite mark. It must not run the first search again, so only one
            // offset-0 search appears across both runs.
            m_app = new PhoneApp(m_bing, app.PhoneData);
            var screen = m_app.ShowsSoon("index: \"2/25\"");
            Assert.Equal(page, Shown(screen, "sourcePageUrl"));
            Assert.Equal("Paintings", Shown(screen, "keywordTextBlock"));
            Assert.Contains("star_full.png", Star(screen, "favoriteStar"));
            Assert.Single(m_bing.Requests, r => r.Contains("xml.aspx") && r.Contains("Offset=0"));

            // the favourite read back is unmarked on the main page
            m_app.Run("tap favoriteStar");
            m_app.Run("tap favoriteListStar");
            Assert.Contains("No favorite", m_app.Show());
        }

        [Fact]
        public void NoDataConnection_TheSearchSaysSo()
        {
            var app = Start(BingServer.Serving(3));
            app.ShowsSoon("index: \"1/3\"");
            // With the network off, the refresh shows the message and sends no second search.
            app.Run("network off");
            app.Run("tap refreshImage");
            Assert.Contains("No data connection available", app.Show());
            Assert.Single(m_bing.Requests, r => r.Contains("xml.aspx"));
        }

        [Fact]
        public void Ads_ClosedByThemselvesOrByTheirButtonAndATapStopsTheSlideShow()
        {
            var app = Start(BingServer.Serving(25));
            app.ShowsSoon("index: \"1/25\"");
            Assert.Contains("AdControl adControl: ad", app.Show());
            // The ad's close button removes it. After the next picture, it is back within a 14 s
            // wait and gone again 2 s later.
            app.Run("tap closeButton");
            Assert.DoesNotContain("adControl", app.Show());

            app.Run("button 1");
            app.ShowsSoon("index: \"2/25\"");
            app.Run("wait 14");
            Assert.Contains("AdControl adControl: ad", app.Show());
            app.Run("wait 2");
            Assert.DoesNotContain("adControl", app.Show());

            SlideShowEverySecond(app);
            // Tapping the ad while the show runs stops the show, so the index holds through 2.5 s.
            app.Run("button 2");
            app.Run("tap adControl");
            var index = Shown(app.Show(), "index");
            app.Run("wait 2.5");
            Assert.Equal(index, Shown(app.Show(), "index"));
        }

        [Fact]
        public void Landscape_ThePictureTakesTheScreen()
        {
            var app = Start(BingServer.Serving(3));
            app.ShowsSoon("index: \"1/3\"");
            // In landscape, the keyword and favorites star are hidden while the picture and index
            // stay. Portrait brings them back.
            app.Run("rotate landscape");
            var screen = app.Show();
            Assert.Contains("orientation: LandscapeLeft", screen);
            Assert.DoesNotContain("keywordTextBlock", screen);
            Assert.DoesNotContain("favoriteListStar", screen);
            Assert.Contains("index: \"1/3\"", screen);
            app.Run("rotate portrait");
            Assert.Contains("keywordTextBlock", app.Show());
        }
    }
}
