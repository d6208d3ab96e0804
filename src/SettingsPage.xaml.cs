/*
 * Settings page for the search text (shown only in HardCoded image mode), the adult filter, the
 * slideshow period and clearing the image cache. On arrival it saves the current keyword, filter
 * and dirty flag; on leaving it sets DataManager.IsDirty if any of them changed, so other code can
 * tell that results are out of date. Searching from this page refreshes the saved values before
 * launching the search and going back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;

namespace Images
{
    public partial class SettingsPage : PhoneApplicationPage
    {
        /// <summary>
        /// Values saved in OnNavigatedTo and compared against DataManager values in
        /// OnNavigatingFrom.
        /// </summary>
        String m_initialKeyword;
        Boolean m_initialAdultFilter;
        Boolean m_initialIsDirty;

        public SettingsPage()
        {
            InitializeComponent();

            searchInput.GoSearch += searchInput_GoSearch;
            searchInput.GoToFavoriteList += searchInput_GoToFavoriteList;
            searchInput.InputChanged += searchInput_InputChanged;
            if (Data.c_imageMode == ImageMode.HardCoded) {
                searchInputBlock.Visibility = Visibility.Visible;
            }
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (Data.c_imageMode == ImageMode.HardCoded) {
                searchInput.Text = DataManager.CurrentSearchInput;
            }
            adultFilterSwitch.IsChecked = DataManager.AdultFilter;
            UpdateCurrentCacheSizeDisplay();
            m_initialKeyword = DataManager.CurrentSearchInput;
            m_initialAdultFilter = DataManager.AdultFilter;
            m_initialIsDirty = DataManager.IsDirty;

            PopulateSlideShowPeriodPicker();
        }


        /// <summary>
        /// Keys are picker indices and values are periods in seconds; SelectionChanged maps the
        /// selected index back through this table.
        /// </summary>
        private static Dictionary<int, int> SlideShowPeriodPreselectedValues = new Dictionary<int,int>() { 
                { 0, 1 }, 
                { 1, 2 }, 
                { 2, 5 }, 
                { 3, 10 }, 
                { 4, 15 }, 
                { 5, 20 }, 
                { 6, 25 }, 
                { 7, 30 }, 
                { 8, 35 }, 
                { 9, 40 }, 
                { 10, 45 }, 
                { 11, 50 }, 
                { 12, 55 }, 
                { 13, 60 }
            };

        void PopulateSlideShowPeriodPicker()
        {
            // Filled only once per page instance, so returning to the page neither duplicates
            // items nor subscribes the handler again. The handler is attached after the initial
            // SelectedIndex is set, so that first selection is not written back.
            if (SlideShowPeriodPicker.Items.Count == 0)
            {                
                int i = 0;
                foreach (int seconds in SlideShowPeriodPreselectedValues.Values)
                {
                    // For example, 1 shows "1 " plus the singular Second text, and 5 shows "5 "
                    // plus the plural Seconds text.
                    SlideShowPeriodPicker.Items.Add(seconds.ToString() + " " + (seconds > 1 ? AppResources.Seconds : AppResources.Second));
                    // If the stored period matches no entry, no item is preselected.
                    if (seconds == DataManager.SlideShowPeriod)
                    {
                        SlideShowPeriodPicker.SelectedIndex = i;
                    }

                    i++;
                }

                SlideShowPeriodPicker.SelectionChanged += SlideShowPeriodPicker_SelectionChanged;
            }
        }

        void SlideShowPeriodPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataManager.SlideShowPeriod = SlideShowPeriodPreselectedValues[SlideShowPeriodPicker.SelectedIndex];
        }

        protected override void OnNavigatingFrom(System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);
            // Stays dirty if the page was entered dirty. The keyword counts as a change only in
            // HardCoded mode, where it can be edited here.
            DataManager.IsDirty = m_initialIsDirty 
                || (Data.c_imageMode == ImageMode.HardCoded && m_initialKeyword != DataManager.CurrentSearchInput) 
                || m_initialAdultFilter != DataManager.AdultFilter;
        }

        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void searchInput_GoSearch()
        {
            // Refreshing the saved values first means the OnNavigatingFrom caused by GoBack does
            // not flag the search just launched as a change.
            m_initialKeyword = DataManager.CurrentSearchInput;
            m_initialAdultFilter = DataManager.AdultFilter;
            DataManager.LaunchSearch();
            this.NavigationService.GoBack();
        }

        private void searchInput_GoToFavoriteList()
        {
            this.NavigationService.Navigate(new Uri("/KeywordsFavoritesList.xaml?LaunchSearchOnSelection=false", UriKind.Relative));
        }

        private void searchInput_InputChanged()
        {
            DataManager.CurrentSearchInput = searchInput.Text;
        }

        private void UpdateCurrentCacheSizeDisplay()
        {
            // Converts bytes to megabytes by dividing by 1024*1024. For example, 1572864 bytes
            // shows as "1.5 MB".
            Decimal size = (decimal)DataManager.CacheSize / 1048576;
            currentCacheSize.Text = AppResources.CurrentCacheSize + size.ToString("####0.##") + " MB";
        }

        private void adultFilterSwitch_Checked(object sender, RoutedEventArgs e)
        {
            DataManager.AdultFilter = true;
        }

        private void adultFilterSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            DataManager.AdultFilter = false;
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Clears the search and deletes the cached files; favorites' files are kept, so the
            // cache size becomes their size on disk.
            DataManager.ResetSearch("");
            DataManager.CurrentSearchInput = "";
            DeleteAllCachedFiles();
            DataManager.CacheSize = DataManager.FavoriteImagesSet.SetSizeOnDisk;
            UpdateCurrentCacheSizeDisplay();
        }

        public void DeleteAllCachedFiles()
        {
            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    string[] filenames = isoStore.GetFileNames("CachedPictures\\*");
                    foreach (string filename in filenames)
                    {
                        string filePath = "CachedPictures\\" + filename;

                        // A file is deleted only when no favorite's CachedPath equals it. Any
                        // exception ends the whole loop silently, which can leave some files
                        // undeleted.
                        if (DataManager.FavoriteImagesSet.Images.All(i => i.CachedPath != filePath))
                        {
                            isoStore.DeleteFile(filePath);
                        }                            
                    }
                }
            }
            catch
            {
            }
        }
    }
}
