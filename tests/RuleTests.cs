/*
 * Checks DataManager's rules inside this process without the phone console. Each test builds a
 * Data object, serializes it with XmlSerializer, and passes it to DataManager's private static
 * SetData through reflection. It then calls DataManager, Image, BingImagesWrapper and Apps
 * directly. DataManager's state is static, so the collection turns off parallel runs, and each
 * test loads its own Data before asserting. A BingServer on a local port behind the default web
 * proxy answers the search calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Xunit;

namespace Images.Tests
{
    // The rules that the jobs rest on, run in this process: DataManager is static, so these run one at a time.
    [CollectionDefinition("DataManager", DisableParallelization = true)]
    public class DataManagerCollection
    {
    }

    /// <summary>
    /// The collection attribute ties this class to the non-parallel definition above.
    /// </summary>
    [Collection("DataManager")]
    public class RuleTests
    {
        /// <summary>
        /// Created once for the class; every test points PHONE_DATA at this same folder, so files
        /// in the isolated store persist between tests.
        /// </summary>
        static readonly string s_phoneData = ConsoleProgram.NewFolder();

        /// <summary>
        /// xUnit builds a new instance for each test, so the variable is set before every test
        /// runs.
        /// </summary>
        public RuleTests()
        {
            Environment.SetEnvironmentVariable("PHONE_DATA", s_phoneData);
        }

        static Image Picture(string name, int size = 100)
        {
            // The keyword is always Paintings, and the picture and page URLs share the file name,
            // so tests can compare them by URL alone.
            return new Image() { Keyword = "Paintings", Url = "http://api.bing.net/images/" + name, PageUrl = "http://api.bing.net/pages/" + name, Size = size };
        }

        /// <summary>
        /// Passes Data through the same XML text form DataManager saves, so loading tests the
        /// serialized shape and not just the object.
        /// </summary>
        static void Load(Data data)
        {
            var writer = new StringWriter();
            new XmlSerializer(typeof(Data)).Serialize(writer, data);
            Call("SetData", writer.ToString());
        }

        /// <summary>
        /// Finds a non-public static method of DataManager by name; a wrong name makes GetMethod
        /// return null, and the call then throws.
        /// </summary>
        static object Call(string method, params object[] arguments)
        {
            return typeof(DataManager).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, arguments);
        }

        [Fact]
        public void NextAndPreviousStayWithinThePicturesFound()
        {
            var data = new Data() { CurrentKeyword = "Paintings", CurrentImageIndex = 0 };
            data.ImagesSet.Images.AddRange(new[] { Picture("a.jpg"), Picture("b.jpg") });
            Load(data);
            Image image;

            // no search: no move
            Assert.False(DataManager.RequestNextImage(out image));

            // A searcher at its end with Total 2 bounds the moves: there is no previous at 0, one
            // step next reaches index 1, and there is no step beyond it.
            data.Searcher = new BingImagesWrapper("Paintings") { NoMoreResults = true, Total = 2 };
            Load(data);
            Assert.False(DataManager.RequestPreviousImage(out image));
            Assert.True(DataManager.RequestNextImage(out image));
            Assert.Equal("http://api.bing.net/images/b.jpg", image.Url);
            Assert.Equal(1, DataManager.CurrentImageIndex);
            Assert.False(DataManager.RequestNextImage(out image));
            Assert.True(DataManager.RequestPreviousImage(out image));
            Assert.Equal("http://api.bing.net/images/a.jpg", image.Url);
        }

        [Fact]
        public void FavoritePicturesMoveWithinTheirSet()
        {
            var data = new Data();
            data.FavoriteImagesSet.Images.AddRange(new[] { Picture("a.jpg", 10), Picture("b.jpg", 20), Picture("c.jpg", 30) });
            Load(data);
            Image image;

            // no index yet: the first one
            Assert.Equal("http://api.bing.net/images/a.jpg", DataManager.CurrentFavoriteImage.Url);
            Assert.False(DataManager.RequestPreviousFavoriteImage(out image));
            Assert.True(DataManager.RequestNextFavoriteImage(out image));
            Assert.True(DataManager.RequestNextFavoriteImage(out image));
            var last = image;
            Assert.Equal("http://api.bing.net/images/c.jpg", last.Url);
            Assert.False(DataManager.RequestNextFavoriteImage(out image));

            // the last one unmarked: the index falls back into the set
            last.IsFavorite = false;
            Assert.Equal("http://api.bing.net/images/b.jpg", DataManager.CurrentFavoriteImage.Url);
            Assert.Equal(30, DataManager.FavoriteImagesSet.SetSizeOnDisk);

            // Marking d twice adds it once: a, b and d make 3.
            var picture = Picture("d.jpg");
            picture.IsFavorite = true;
            picture.IsFavorite = true;
            Assert.Equal(3, DataManager.FavoriteImagesSet.ImagesCount);
        }

        [Fact]
        public void FavoriteKeywordsKeepTheFixedOnesAndRefuseShortOnes()
        {
            Load(new Data());
            // Empty data starts the input on the first fixed keyword, and the favorites hold
            // exactly the fixed ones.
            Assert.Equal(Data.SearchHardCodedKeyword[0], DataManager.CurrentSearchInput);
            Assert.Equal(Data.SearchHardCodedKeyword.OrderBy(k => k), DataManager.KeywordsFavorites.OrderBy(k => k));

            DataManager.CurrentSearchInput = "M";
            DataManager.AddCurrentToFavoriteKeywords();
            Assert.DoesNotContain("M", DataManager.KeywordsFavorites);

            DataManager.CurrentSearchInput = "Monet";
            DataManager.AddCurrentToFavoriteKeywords();
            // Adding Monet twice keeps one copy, and the list stays sorted by the current culture.
            DataManager.AddCurrentToFavoriteKeywords();
            Assert.Single(DataManager.KeywordsFavorites, k => k == "Monet");
            Assert.Equal(DataManager.KeywordsFavorites.OrderBy(k => k, StringComparer.CurrentCulture), DataManager.KeywordsFavorites);
            Assert.True(DataManager.RemoveCurrentFromFavoriteKeywords());
            Assert.DoesNotContain("Monet", DataManager.KeywordsFavorites);

            // A fixed keyword cannot be removed: the call returns false and the keyword stays.
            DataManager.CurrentSearchInput = Data.SearchHardCodedKeyword[1];
            Assert.False(DataManager.RemoveCurrentFromFavoriteKeywords());
            Assert.Contains(Data.SearchHardCodedKeyword[1], DataManager.KeywordsFavorites);
        }

        [Fact]
        public void DataIsSavedAndReadBackWhole()
        {
            var data = new Data() { AdultFilter = false, CacheSize = 1234, CurrentKeyword = "Paintings", CurrentImageIndex = 1, Total = 60, SlideShowPeriod = 10, SavedFilesCounter = 3 };
            data.Searcher = new BingImagesWrapper("Paintings") { Offset = 20, Total = 60 };
            data.ImagesSet.Images.AddRange(new[] { Picture("a.jpg"), Picture("b.jpg") });
            data.ImagesQueue.Enqueue(Picture("c.jpg"));
            data.ImagesQueue.Enqueue(Picture("d.jpg"));
            data.CachedImagesList.Add("http://api.bing.net/images/a.jpg", "CachedPictures\\x_1.jpg");
            data.FavoriteImagesSet.Images.Add(Picture("a.jpg"));
            data.KeywordsFavorites.Add("Monet");
            Load(data);

            // Saves, loads empty data, and loads the saved text back. Saving again must give the
            // same text, so no field is lost in the round trip.
            var saved = (string)Call("GetSerializedData");
            Load(new Data());
            Call("SetData", saved);

            Assert.Equal(saved, (string)Call("GetSerializedData"));
            // The queue keeps its order, index 1 restores b as the current picture, and the
            // searcher that is not at its end reads back as a search in progress.
            Assert.Equal(new[] { "http://api.bing.net/images/c.jpg", "http://api.bing.net/images/d.jpg" }, DataManager.ImagesQueue.Select(i => i.Url));
            Assert.Contains("CachedPictures\\x_1.jpg", saved);
            Assert.Equal("http://api.bing.net/images/b.jpg", DataManager.CurrentImage.Url);
            Assert.False(DataManager.AdultFilter);
            Assert.True(DataManager.IsSearchInProgress);
        }

        [Fact]
        public void OnlyJpegPicturesAreSaved()
        {
            // The extension test accepts .jpg and .JPEG and rejects .png and a null picture. With
            // nothing loaded, saving returns false.
            Assert.True(DataManager.IsJpeg(new Image() { CachedPath = "CachedPictures\\a_1.jpg" }));
            Assert.True(DataManager.IsJpeg(new Image() { CachedPath = "CachedPictures\\a_1.JPEG" }));
            Assert.False(DataManager.IsJpeg(new Image() { CachedPath = "CachedPictures\\a_1.png" }));
            Assert.False(DataManager.IsJpeg(null));
            Load(new Data());
            Assert.False(DataManager.SaveCurrentToMyPhone());
        }

        [Fact]
        public void APictureCachedBeforeIsTakenFromTheCacheIntoTheSetOnce()
        {
            var data = new Data() { CurrentKeyword = "Paintings" };
            data.CachedImagesList.Add("http://api.bing.net/images/a.jpg", "CachedPictures\\cached_1.jpg");
            // An empty file is created at the cached path so the cache entry points at an existing
            // file.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.DirectoryExists("CachedPictures"))
                    store.CreateDirectory("CachedPictures");
                store.CreateFile("CachedPictures\\cached_1.jpg").Close();
            }

            var image = Picture("a.jpg");
            // Enqueuing takes the cached path from the cache list, puts the same object in the
            // set, and numbers it from 1.
            Image.EnqueueImage(image, data);

            Assert.Equal("CachedPictures\\cached_1.jpg", image.CachedPath);
            Assert.Same(image, data.ImagesSet.Images.Single());
            Assert.Equal(1, image.IndexInSet);

            // a search launched twice enqueues it again for the same keyword: it stays once in the set
            Image.EnqueueImage(Picture("a.jpg"), data);
            Assert.Same(image, data.ImagesSet.Images.Single());
        }

        [Fact]
        public void BingIsAskedOnePageAtATimeUntilTheEnd()
        {
            Load(new Data());
            using (var bing = BingServer.Serving(25, "others_01.jpg", "adult/paintings_99.jpg"))
            {
                // Requests to api.bing.net go through the proxy to the local server.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + bing.Port);
                var searcher = new BingImagesWrapper("paintings");
                var pages = new List<SearchResults>();
                searcher.ResultsReady += results => { lock (pages) pages.Add(results); };

                // The second call comes while the first is in flight and is dropped, so only one
                // page arrives.
                searcher.GetImages(true);
                searcher.GetImages(false); // one request at a time
                WaitFor(() => pages.Count == 1);
                // 25 paintings are found, so page one holds 20 and page two the last 5. The other
                // picture and the adult one are not counted under the strict filter.
                Assert.Equal(20, pages[0].Images.Count);
                Assert.Equal(25, pages[0].Total);
                Assert.Equal("http://api.bing.net/images/paintings_01.jpg", pages[0].Images[0].Url);
                Assert.Equal("http://api.bing.net/pages/paintings_01.jpg", pages[0].Images[0].PageUrl);
                Assert.Equal(300, pages[0].Images[0].Size);
                Assert.False(searcher.NoMoreResults);

                searcher.GetImages(false);
                WaitFor(() => pages.Count == 2);
                Assert.Equal(5, pages[1].Images.Count);
                Assert.True(searcher.NoMoreResults);

                // no more results: told at once, without asking
                searcher.GetImages(false);
                Assert.Empty(pages[2].Images);
                Assert.Equal(new[] { "Image.Offset=0&Adult=Strict", "Image.Offset=20&Adult=Strict" }, bing.Requests.Select(r => r.Substring(r.IndexOf("Image.Offset"))));

                // a stopped request tells nothing
                searcher.GetImages(true);
                searcher.StopRequestInProgress();
                Thread.Sleep(500);
                Assert.Equal(3, pages.Count);
            }

            // a failed request is asked again next time
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            var failing = new BingImagesWrapper("paintings");
            SearchResults last = null;
            failing.ResultsReady += results => last = results;
            failing.GetImages(true);
            WaitFor(() => last != null);
            Assert.Empty(last.Images);
            Assert.False(failing.NoMoreResults);
        }

        [Fact]
        public void OtherAppsComeForcedOnTopFirstWithoutTheSkeletonOrTheExcluded()
        {
            // The random list leaves out this app and the excluded one, so it holds two fewer than
            // All. At least one app is forced on top and at least one is not, and the forced ones
            // come first.
            var skeleton = AppConfig.currentAppId;
            var excluded = Apps.All[0];
            var apps = Apps.getRandom(excluded.Id);

            Assert.DoesNotContain(apps, a => a.Id == skeleton || a == excluded);
            Assert.Equal(Apps.All.Count - 2, apps.Count);
            int forceOnTop = apps.Count(a => a.ForceOnTop);
            Assert.InRange(forceOnTop, 1, apps.Count - 1);
            Assert.All(apps.Take(forceOnTop), a => Assert.True(a.ForceOnTop));
        }

        /// <summary>
        /// Polls every 20 ms for up to 20 s. The last check fails the test instead of letting it
        /// hang.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            var end = DateTime.Now.AddSeconds(20);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(20);
            Assert.True(condition());
        }
    }
}
