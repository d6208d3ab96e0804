/*
 * Holds the app's state: the search settings and results, the favorite pictures and keywords, the
 * cache of downloaded pictures and the slide show settings. The parameterless constructor sets the
 * defaults, and the serializer then overwrites only the properties found in the saved data, so a
 * property missing from older saved data keeps its default.
 */
using System;
using System.Collections.Generic;

namespace Images
{
    /// <summary>
    /// The state kept by DataManager and saved with XmlSerializer
    /// </summary>
    public class Data
    {
        /// <summary>
        /// Being const, like the static keyword list below, this is not part of the saved state,
        /// because XmlSerializer writes only public instance fields and properties.
        /// </summary>
        public const ImageMode c_imageMode = ImageMode.HardCoded;

        // keywords searched in hard coded mode, the first one is the default search
        public static readonly string[] SearchHardCodedKeyword = new string[] 
        { 
            "Paintings", 
            "Impressionism paintings", 
            "Van Gogh paintings", 
            "Rembrandt paintings", 
            "Picasso paintings" 
        };

        public Data()
        {
            AdultFilter = true;
            CurrentKeyword = "";
            CurrentSearchInput = "";
            // Both indexes start at -1, one before the first picture of their set.
            CurrentImageIndex = -1;
            CurrentFavoriteImageIndex = -1;
            ImagesSet = new ImagesSet();
            FavoriteImagesSet = new ImagesSet();
            KeywordsFavorites = new List<String>();
            // A plain Queue has no Add method, which XmlSerializer needs in order to read a
            // collection back, so the queue type supplies one.
            ImagesQueue = new SerializableQueue<Image>();
            // XmlSerializer cannot handle a type implementing IDictionary, so the plain Dictionary
            // is replaced by a serializable one.
            CachedImagesList = new SerializableDictionary<String, String>();
            SlideShowPeriod = 5;
        }

        public BingImagesWrapper Searcher { get; set; }
        public bool AdultFilter { get; set; }
        public long CacheSize { get; set; }
        public String LastBrowsedUri { get; set; }

        #region search
        public String CurrentKeyword { get; set; }
        public String CurrentSearchInput { get; set; }
        public int CurrentImageIndex { get; set; }
        public int Total { get; set; }
        public ImagesSet ImagesSet { get; set; }
        public SerializableQueue<Image> ImagesQueue { get; set; }
        // picture url -> cached path
        public SerializableDictionary<String, String> CachedImagesList { get; set; }
        #endregion

        #region favorites
        public ImagesSet FavoriteImagesSet { get; set; }
        public int CurrentFavoriteImageIndex { get; set; }
        public List<String> KeywordsFavorites { get; set; }
        #endregion

        #region SlideShow
        // seconds between two images
        public int SlideShowPeriod { get; set; }
        public bool SlideShowActivated { get; set; }
        public bool FavoritesSlideShowActivated { get; set; }
        #endregion

        public int SavedFilesCounter { get; set; }
    }
}
