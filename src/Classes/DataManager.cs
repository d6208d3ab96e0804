/*
 * Holds the app's state in one static Data instance and exposes it through static properties:
 * search input, image cursor, favorites, slideshow settings and the active BingImagesWrapper.
 * LaunchSearch resets that state, creates a searcher and asks it for images.
 * m_searcher_ResultsReady hands each result to Image.EnqueueImage, and the Image events that setup
 * subscribes to either advance the cursor for a waiting caller or report through NextImageReady
 * that nothing more is coming. RequestNextImage and RequestPreviousImage step through the cached
 * images and ask for more when few remain ahead. GetSerializedData and SetData turn the whole Data
 * instance into XML and back. Search state is guarded by one shared lock.
 */
using System;
using Microsoft.Phone.Info;
using System.Xml.Serialization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using Microsoft.Xna.Framework.Media;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;

namespace Images
{
    public class DataManager
    {
        /// <summary>
        /// Subscribes to Image's static events once; the isSetup guard keeps repeated calls from
        /// adding the handlers again, which would advance CurrentImageIndex twice for each new
        /// image.
        /// </summary>
        public static void setup()
        {
            if (isSetup)
            {
                return;
            }

            Image.NewImageAvailable += new Image.NewImageAvailableDelegate(Image_NewImageAvailable);
            Image.NoMoreImageInQueue += new Image.NoMoreImageInQueueDelegate(Image_NoMoreImageInQueue);

            isSetup = true;
        }

        #region fields
        /// <summary>
        /// Every property reads and writes through this instance, and SetData replaces it outright,
        /// so references obtained from it earlier (for example FavoriteImagesSet) keep pointing at
        /// the old object after a restore.
        /// </summary>
        private static Data m_data = new Data();
        private static bool isSetup = false;

        /// <summary>
        /// Cleared by LaunchSearch; nothing in this class sets it back to true.
        /// </summary>
        public static bool IsDirty = false;

        /// <summary>
        /// Set when a caller asked for the next image but none was cached yet; the next
        /// NewImageAvailable consumes it, advances the cursor and raises NextImageReady.
        /// </summary>
        private static bool m_isWaitingForNextImage=false;
        /// <summary>
        /// Guards the cursor, ImagesSet and Searcher between UI calls and searcher or Image
        /// callbacks; NextImageReady is raised while this lock is held, so its handlers run inside
        /// it.
        /// </summary>
        private static object m_dummyLockObject = new object();
        #endregion

        #region Delegate
        /// <summary>
        /// Raised with (true, image) when a waited-for image arrives, or with (false, null) when no
        /// further image will come for the current wait.
        /// </summary>
        public delegate void NextImageReadyDelegate(bool newImageAvailable, Image image);
        public static event NextImageReadyDelegate NextImageReady;
        public delegate void SearchResetedDelegate();
        public static event SearchResetedDelegate SearchReseted;
        public delegate void SearchLaunchedDelegate();
        public static event SearchLaunchedDelegate SearchLaunched;
        #endregion

        #region properties
        /// <summary>
        /// True whenever a searcher object exists, even after it reports NoMoreResults; only
        /// ResetSearch sets it back to null.
        /// </summary>
        public static bool IsSearchInProgress
        {
            get
            {
                return Searcher != null;
            }
        }
        /// <summary>
        /// Kept inside m_data, so the searcher is part of the serialized state and comes back with
        /// SetData.
        /// </summary>
        private static BingImagesWrapper Searcher
        {
            get 
            {
                return m_data.Searcher;
            }
            set
            {
                m_data.Searcher = value;
            }
        }

        /// <summary>
        /// Return the value for adult filter
        /// </summary>
        public static bool AdultFilter
        {
            get 
            {
                return m_data.AdultFilter;
            }
            set
            {
                m_data.AdultFilter = value;
            }
        }

        public static long CacheSize
        {
            get
            {
                return m_data.CacheSize;
            }
            set
            {
                m_data.CacheSize = value;
            }
        }

        /// <summary>
        /// The getter returns null instead of throwing when LastBrowsedUri cannot be parsed as a
        /// relative URI; the setter calls ToString on the value, so assigning null throws.
        /// </summary>
        public static Uri NavigationUri
        {
            get 
            {
                Uri toReturn = null;
                try
                {
                    toReturn = new Uri(m_data.LastBrowsedUri, UriKind.Relative);

                }
                catch
                {
                }
                return toReturn;
            }

            set
            {
                m_data.LastBrowsedUri = value.ToString();
            }
        }

        /// <summary>
        /// Holds the trimmed keyword actually searched; it is set only through ResetSearch, while
        /// CurrentSearchInput keeps the raw user text.
        /// </summary>
        public static string CurrentKeyword 
        {
            get 
            {
                return m_data.CurrentKeyword;
            }
            set
            {
                m_data.CurrentKeyword = value;
            }
        }


        /// <summary>
        /// In hard-coded mode the getter has a side effect: an empty or null input is replaced by
        /// the first hard-coded keyword and stored.
        /// </summary>
        public static string CurrentSearchInput 
        {
            get
            {
                if (Data.c_imageMode == ImageMode.HardCoded
                    && string.IsNullOrEmpty(m_data.CurrentSearchInput))
                {
                    m_data.CurrentSearchInput = Data.SearchHardCodedKeyword[0];
                }

                return m_data.CurrentSearchInput;
            }
            set
            {
                m_data.CurrentSearchInput = value;
            }
        }

        /// <summary>
        /// -1 means no image of the current search has been shown yet; ResetSearch sets it, and the
        /// first NewImageAvailable moves it to 0.
        /// </summary>
        public static int CurrentImageIndex       
        {
            get
            {
                return m_data.CurrentImageIndex;
            }
            set
            {
                m_data.CurrentImageIndex = value;
            }
        }

        /// <summary>
        /// The number of photo available
        /// </summary>
        public static int Total
        {
            get
            {
                return m_data.Total;
            }
            set
            {
                m_data.Total = value;
            }
        }

        /// <summary>
        /// Retrieve the number of already retrieved images
        /// </summary>
        public static int ImagesCount 
        {
            get 
            {
                return m_data.ImagesSet.ImagesCount;
            }
        }

        /// <summary>
        /// Returns null while the cursor is -1 or points past the images cached so far.
        /// </summary>
        public static Image CurrentImage
        {
            get 
            {
                if (CurrentImageIndex > -1
                    && CurrentImageIndex < m_data.ImagesSet.ImagesCount)
                {
                    return m_data.ImagesSet.Images[CurrentImageIndex];
                }
                return null;
            }
        }

        /// <summary>
        /// Clamps the stored favorite index into range before reading it. Example: with 3
        /// favorites, an index of 5 becomes 2 and Images[2] is returned, while an index of -1
        /// becomes 0. With no favorites the index becomes -1 and null is returned.
        /// </summary>
        public static Image CurrentFavoriteImage
        {
            get
            {
                if (CurrentFavoriteImageIndex<0&&m_data.FavoriteImagesSet.ImagesCount>0)
                {
                    CurrentFavoriteImageIndex = 0;
                }
                if (CurrentFavoriteImageIndex >= m_data.FavoriteImagesSet.ImagesCount)
                {
                    CurrentFavoriteImageIndex = m_data.FavoriteImagesSet.ImagesCount - 1;
                }
                if (m_data.FavoriteImagesSet.ImagesCount<=0)
                {
                    CurrentFavoriteImageIndex = -1;
                }

                if (m_data.CurrentFavoriteImageIndex > -1
                    && CurrentFavoriteImageIndex < m_data.FavoriteImagesSet.ImagesCount)
                {
                    return m_data.FavoriteImagesSet.Images[CurrentFavoriteImageIndex];
                }
                return null;
            }
        }

        public static int CurrentFavoriteImageIndex 
        {
            get
            { 
                return m_data.CurrentFavoriteImageIndex;
            }
            set
            {
                m_data.CurrentFavoriteImageIndex=value;
            }
        }

        public static ImagesSet FavoriteImagesSet 
        {
            get
            {
                return m_data.FavoriteImagesSet;
            }
        }

        /// <summary>
        /// Moves forward only when the next index is inside the favorites; from -1 with any
        /// favorites it lands on 0. At the last item it returns false, leaves the index alone and
        /// sets image to null.
        /// </summary>
        public static bool RequestNextFavoriteImage(out Image image)
        {
            image = null;
            int nextImageIndex = m_data.CurrentFavoriteImageIndex + 1;
            if (nextImageIndex > -1 && nextImageIndex < m_data.FavoriteImagesSet.ImagesCount)
            {
                //movement allowed
                m_data.CurrentFavoriteImageIndex = nextImageIndex;
                image = CurrentFavoriteImage;
                return true;
            }
            else
            {
                //no movement, not allowed
                return false;
            }
        }

        /// <summary>
        /// Stops at index 0; from 0 or -1 it returns false without moving.
        /// </summary>
        public static bool RequestPreviousFavoriteImage(out Image image)
        {
            image = null;
            int previousImageIndex = m_data.CurrentFavoriteImageIndex - 1;
            if (previousImageIndex >= 0 && previousImageIndex < m_data.FavoriteImagesSet.ImagesCount)
            {
                //movement allowed
                m_data.CurrentFavoriteImageIndex = previousImageIndex;
                image = CurrentFavoriteImage;
                return true;
            }
            else
            {
                //no movement, not allowed
                return false;
            }
        }

        /// <summary>
        /// In hard-coded mode the getter adds any missing hard-coded keywords, but only while the
        /// list has fewer entries than the hard-coded array.
        /// </summary>
        public static List<String> KeywordsFavorites
        {
            get 
            {
                if (Data.c_imageMode == ImageMode.HardCoded
                    && m_data.KeywordsFavorites.Count < Data.SearchHardCodedKeyword.Count())
                {
                    foreach (var keywordHardCoded in Data.SearchHardCodedKeyword)
                    {
                        if (!m_data.KeywordsFavorites.Contains(keywordHardCoded))
                        {
                            m_data.KeywordsFavorites.Add(keywordHardCoded);
                        }
                    }
                }

                return m_data.KeywordsFavorites;
            }
        }


        public static SerializableQueue<Image> ImagesQueue
        {
            get
            {
                return m_data.ImagesQueue;
            }
        }
        #endregion

        #region search
        /// <summary>
        /// Reset the previous request and launch a new request
        /// </summary>
        internal static void ResetSearch(string newKeyword="")
        {
            // Under the lock it clears the keyword, cursor and image set and calls
            // Image.NewSearch. It then detaches and stops the old searcher, so late results from
            // it no longer reach m_searcher_ResultsReady. SearchReseted is raised after the lock
            // is released.
            lock (m_dummyLockObject)
            {
                CurrentKeyword = newKeyword;

                CurrentImageIndex = -1;
                m_data.ImagesSet = new ImagesSet();
               
                Image.NewSearch();

                if (Searcher!=null)
                {
                    Searcher.ResultsReady -= new BingImagesWrapper.ResultsReadyDelegate(m_searcher_ResultsReady);
                    Searcher.StopRequestInProgress();
                    Searcher = null;
                }                
            }
            if (SearchReseted!=null)
            {
                SearchReseted();
            }
        }

        public static void LaunchSearch()
        {
            IsDirty = false;
            // Strips spaces and punctuation at both ends. For example, "  ?a! " becomes "a", which
            // is shorter than 2 characters, so the method returns without resetting anything,
            // although IsDirty has already been cleared.
            string keyword = CurrentSearchInput.Trim(new char[] { ' ', '-', '.', ';', '?', '!' });
            if (keyword.Length < 2)
            {
                return;
            }

            // ResetSearch stores the trimmed keyword in CurrentKeyword, which the new searcher is
            // built from.
            ResetSearch(keyword);
            lock (m_dummyLockObject)
            {
                Searcher = new BingImagesWrapper(CurrentKeyword);
                Searcher.ResultsReady += new BingImagesWrapper.ResultsReadyDelegate(m_searcher_ResultsReady);
                // The waiting flag is set right after the first request, so the first image to
                // arrive is moved to index 0 and delivered through NextImageReady.
                Searcher.GetImages(true);
                m_isWaitingForNextImage = true;
            }
            if (SearchLaunched!=null)
            {
                SearchLaunched();
            }
        }

        /// <summary>
        /// Get the next image if available. 
        /// </summary>
        /// <returns>False if nor more images are available </returns>
        public static bool RequestNextImage(out Image image)
        {
            // Returns false only when there is no searcher, or when the searcher has no more
            // results, no image is in progress and the cursor is at the end. Otherwise it returns
            // true, but image may still be null. Example: with 5 cached images and the cursor at
            // 4, the waiting flag is set, more images are requested if none are in progress, and
            // the image comes later through NextImageReady.
            image = null;
            lock (m_dummyLockObject)
            {
                int cachedImagesCount = m_data.ImagesSet.ImagesCount;

                if (Searcher == null)
                {
                    return false;
                }
                else if (Searcher.NoMoreResults &&
                    !Image.AreImagesInProgress &&
                    CurrentImageIndex + 1 >= cachedImagesCount)
                {
                    return false;
                }

                if (CurrentImageIndex + 1 >= cachedImagesCount)
                {
                    //image movement not allowed
                    m_isWaitingForNextImage = true;
                    if (!Image.AreImagesInProgress)
                    {
                        Searcher.GetImages(false);
                    }

                }
                else
                {
                    CurrentImageIndex++;
                    image = m_data.ImagesSet.Images[CurrentImageIndex];
                }

                // Runs after every step, so fetching stays ahead of the cursor.
                CheckProactiveSearch();

                return true;
            }
        }

        /// <summary>
        /// Check if cached image are enough for current position. 
        /// If not start a proactive search
        /// </summary>
        /// <returns>True if a new request has been launched </returns>
        private static bool CheckProactiveSearch()
        {
            // Requests more results when fewer than 16 cached images lie at or beyond the cursor,
            // and only if no image is in progress. Example: with 20 cached, cursor 5 gives 15 and
            // triggers a request, while cursor 3 gives 17 and does not. It returns whether a
            // request was made.
            if (Searcher == null)
            {
                return false;
            }

            if (m_data.ImagesSet.ImagesCount - CurrentImageIndex < 16 &&
                    !Image.AreImagesInProgress)
            {
                Searcher.GetImages(false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// When the Image queue drains, it first tries a proactive request. Only if none was made,
        /// a caller is waiting and nothing is in progress does it report the end through
        /// NextImageReady(false, null).
        /// </summary>
        private static void Image_NoMoreImageInQueue()
        {
            if (!CheckProactiveSearch()
                && m_isWaitingForNextImage
                && !Image.AreImagesInProgress
                && NextImageReady != null)
            {
                NextImageReady(false, null);
            }
        }

        public static bool RequestPreviousImage(out Image image)
        {
            // Steps back through cached images only, stops at index 0 and never asks the searcher
            // for more.
            image = null;
            lock (m_dummyLockObject)
            {
                if (Searcher == null)
                {
                    return false ;
                }
                if (CurrentImageIndex<=0)
                {
                    return false ;
                }
                CurrentImageIndex--;
                image = m_data.ImagesSet.Images[CurrentImageIndex];
                return true;
            }
        }
        #endregion


        #region behavior
        /// <summary>
        /// Total is overwritten from every batch, and a null batch is ignored. An empty batch while
        /// a caller is waiting and nothing is in progress ends the wait with NextImageReady(false,
        /// null); the waiting flag itself stays set.
        /// </summary>
        private static void m_searcher_ResultsReady(SearchResults results)
        {
            lock (m_dummyLockObject)
            {
                if (results != null)
                {
                    Total = results.Total;
                    foreach (var image in results.Images)
                    {
                        Image.EnqueueImage(image, m_data);
                    }
                    if (results.Images.Count == 0 
                        && m_isWaitingForNextImage 
                        && !Image.AreImagesInProgress
                        && NextImageReady!=null)
                    {
                        NextImageReady(false,null);
                    }
                }
            }            
        }

        /// <summary>
        /// Acts only for a waiting caller. It indexes the image set at the advanced cursor, so the
        /// set is expected to already hold an entry there when the event fires. Images arriving
        /// with no caller waiting leave the cursor where it is.
        /// </summary>
        private static void Image_NewImageAvailable(Image image)
        {
            lock (m_dummyLockObject)
            {
                //if an image is waiting but no one is download
                if (m_isWaitingForNextImage)
                {
                    m_isWaitingForNextImage = false;
                    CurrentImageIndex++;
                    if (NextImageReady != null)
                    {
                        NextImageReady(true, m_data.ImagesSet.Images[CurrentImageIndex]);
                    }
                }
            }
        }
        #endregion

        #region SlideShow
        /// <summary>
        /// The slideshow settings live in m_data, so they are saved and restored with the rest of
        /// the state.
        /// </summary>
        public static int SlideShowPeriod       
        {
            get
            {
                return m_data.SlideShowPeriod;
            }
            set
            {
                m_data.SlideShowPeriod = value;
            }
        }

        public static bool SlideShowActivated 
        {
            get
            {
                return m_data.SlideShowActivated;
            }
            set
            {
                m_data.SlideShowActivated = value;
            }
        }

        public static bool FavoritesSlideShowActivated 
        {
            get
            {
                return m_data.FavoritesSlideShowActivated;
            }
            set
            {
                m_data.FavoritesSlideShowActivated = value;
            }
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Serializes the whole Data instance, searcher included, into an XML string; it returns an
        /// empty string if m_data is null.
        /// </summary>
        internal static string GetSerializedData()
        {
            string data = "";
            if (m_data != null)
            {
                // Serialize the object
                XmlSerializer serializer = new XmlSerializer(typeof(Data));
                StringBuilder sb = new StringBuilder();
                StringWriter sw = new StringWriter(sb);
                serializer.Serialize(sw, m_data);
                data = sb.ToString();

                sw.Close();
            }
            return data;
        }

        /// <summary>
        /// Null or empty input is ignored, and any deserialization failure is swallowed, leaving
        /// the current m_data in place. Event subscriptions are not carried in XML, so a restored
        /// searcher has ResultsReady attached again here.
        /// </summary>
        internal static void SetData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }
            try
            {
                // Deserialize the object
                XmlSerializer serializer = new XmlSerializer(typeof(Data));
                StringReader sr = new StringReader(data);
                m_data = serializer.Deserialize(sr) as Data;
                sr.Close();
                if (Searcher != null)
                {
                    Searcher.ResultsReady += new BingImagesWrapper.ResultsReadyDelegate(m_searcher_ResultsReady);
                }
            }
            catch
            {
            }
        }
        #endregion

        #region other methods
         /// <summary>
         /// Reads m_data.CurrentSearchInput directly, bypassing the property's hard-coded default
         /// and any trimming, so " cat" and "cat" are distinct entries. Inputs shorter than 2
         /// characters and duplicates are skipped, and sorting after each add keeps the list in
         /// order.
         /// </summary>
         public static void AddCurrentToFavoriteKeywords()
        {
            if (m_data.CurrentSearchInput.Length < 2)
            {
                return;
            }
            if (m_data.KeywordsFavorites.Contains(m_data.CurrentSearchInput))
            {
                return;
            }
            m_data.KeywordsFavorites.Add(m_data.CurrentSearchInput);
            m_data.KeywordsFavorites.Sort();
        }

        /// <summary>
        /// In hard-coded mode the built-in keywords cannot be removed and false is returned;
        /// otherwise it returns true even if the input was not in the list.
        /// </summary>
        public static bool RemoveCurrentFromFavoriteKeywords()
        {
            if (Data.c_imageMode == ImageMode.HardCoded
                && Data.SearchHardCodedKeyword.Contains(m_data.CurrentSearchInput))
            {
                return false;
            }
            m_data.KeywordsFavorites.Remove(m_data.CurrentSearchInput);
            return true;
        }

        public static bool SaveCurrentToMyPhone()
        {
            return SaveImageToMyPhone(CurrentImage);
        }

        public static bool SaveCurrentFavoriteToMyPhone()
        {
            return SaveImageToMyPhone(CurrentFavoriteImage);
        }

        /// <summary>
        /// Returns false for a null image, a non-JPEG extension, a missing cached file or any
        /// exception. The picture name combines AppConfig.appName, the current time and the counter
        /// padded to four digits, so counter 7 gives "_0007". The counter advances only after
        /// SavePicture returns.
        /// </summary>
        private static bool SaveImageToMyPhone(Image image)
        {
            try
            {
                if (image == null)
                {
                    return false;
                }

               if (!IsJpeg(image))
                {
                    return false;
                }
                
                using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (isolatedStorage == null)
                    {
                        return false;
                    }
                    if (!isolatedStorage.FileExists(image.CachedPath))
                    {
                        return false;
                    }

                    using (IsolatedStorageFileStream file2Save = isolatedStorage.OpenFile(image.CachedPath, FileMode.Open, FileAccess.Read))
                    {
                        using (MediaLibrary mediaLibrary = new MediaLibrary())
                        {
                            // Get name
                            string picturename = AppConfig.appName + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_" + m_data.SavedFilesCounter.ToString("0000");

                            mediaLibrary.SavePicture(picturename, file2Save);
                        }
                        m_data.SavedFilesCounter++;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

         /// <summary>
         /// The extension is compared by exact string equality with ".jpg" and ".jpeg", so the
         /// result depends on the exact text Image.GetExtension returns.
         /// </summary>
         public static bool IsJpeg(Image image)
        {
            if (image == null)
            {
                return false;
            }

            var imageExtension = Image.GetExtension(image.CachedPath);
            if ( imageExtension!=".jpg"
                && imageExtension != ".jpeg")
            {
                return false;
            }
            return true;
        }
        #endregion
    }
}
