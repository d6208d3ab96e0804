/*
 * Runs the image browsing page. It asks the static DataManager for images, shows each one in a new
 * NavigableImageDisplay, and maps application bar buttons, flicks and taps to next, previous,
 * refresh, search, slide show and navigation to other pages. DataManager raises NextImageReady,
 * SearchLaunched and SearchReseted, which update the progress bar, the refresh flag and the
 * enabled state of the bar buttons. On a new page instance, saved state is read back from isolated
 * storage before the image, keyword and slide show are restored. The slide show uses a Storyboard
 * as a timer that advances one image and then restarts itself, with an ad shown while it runs. Bar
 * buttons are addressed by index: 0 previous, 1 next, 2 slide show, 3 options; menu items are 0
 * about and 1 save.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Phone.Shell;

namespace Images
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Set by the constructor and cleared at the end of the first OnNavigatedTo, so the state
        /// file is read once per page instance, not on every return to the page.
        /// </summary>
        bool newPageInstance = false;
        /// <summary>
        /// Reduced to either Portrait or Landscape, and passed to each new image display as it is
        /// created.
        /// </summary>
        PageOrientation m_orientation = PageOrientation.Portrait;
        NavigableImageDisplay m_imageDisplay;
        /// <summary>
        /// Gates the refresh tap. It is false while a search or page load is pending, and true once
        /// an image or the end of results arrives.
        /// </summary>
        bool m_isRefreshButtonEnable;
        AdContent ad;
        /// <summary>
        /// A new Storyboard is created on each start, after Stop has been called on the previous
        /// one.
        /// </summary>
        Storyboard m_slideShowTimer;

        #region MainPage

        public MainPage()
        {
            InitializeComponent();

            // DataManager is set up before its events are subscribed and before OnNavigatedTo
            // reads its state.
            DataManager.setup();
            DataManager.NextImageReady += new DataManager.NextImageReadyDelegate(DataManager_NextImageReady);
            DataManager.SearchReseted += new DataManager.SearchResetedDelegate(DataManager_SearchReseted);
            DataManager.SearchLaunched += new DataManager.SearchLaunchedDelegate(DataManager_SearchLaunched);

            GestureListener gl_layoutRoot = GestureService.GetGestureListener(LayoutRoot);
            gl_layoutRoot.Flick += new EventHandler<FlickGestureEventArgs>(gl_layoutRoot_Flick);

            GestureListener gl_refreshImage = GestureService.GetGestureListener(refreshImage);
            gl_refreshImage.Tap += new EventHandler<Microsoft.Phone.Controls.GestureEventArgs>(gl_refreshImage_Tap);

            GestureListener gl_keywordTextBlock = GestureService.GetGestureListener(keywordTextBlock);
            gl_keywordTextBlock.Tap += new EventHandler<Microsoft.Phone.Controls.GestureEventArgs>(gl_keywordTextBlock_Tap);

            searchInput.GoSearch += new KeywordInput.GoSearchDelegate(searchInput_GoSearch);
            searchInput.GoToFavoriteList += new KeywordInput.GoToFavoriteListDelegate(searchInput_GoToFavoriteList);
            searchInput.InputChanged += new KeywordInput.InputChangedDelegate(searchInput_InputChanged);

            // HardCoded mode shows the refresh button, with a black icon under the light theme.
            // Every other mode shows the keyword input instead.
            if (Data.c_imageMode == ImageMode.HardCoded)
            {
                refreshBlock.Visibility = Visibility.Visible;
                if (Util.currentTheme == "light")
                    refreshImage.Source = new BitmapImage(new Uri("Assets/Images/icon_refresh_black.png", UriKind.Relative));
            }
            else
            {
                searchInput.Visibility = Visibility.Visible;
            }

            newPageInstance = true;
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            if (newPageInstance)
            {
                //reload the status
                var LocalStorage = IsolatedStorageFile.GetUserStoreForApplication();

                // The whole file content goes to DataManager.SetData. If the file is absent,
                // nothing is restored.
                if (LocalStorage.FileExists("myDataFile.txt"))
                {
                    IsolatedStorageFileStream isoFileStream = LocalStorage.OpenFile("myDataFile.txt", FileMode.Open);
                    StreamReader isoReader = new StreamReader(isoFileStream);
                    string strContents = isoReader.ReadToEnd();
                    DataManager.SetData(strContents);
                    isoReader.Close();
                    isoFileStream.Close();
                }
            }

            //Display current image
            if (DataManager.CurrentImage != null)
            {
                DisplayImage(DataManager.CurrentImage);
            }

            //Check if it is a search
            if (!DataManager.IsSearchInProgress)
            {
                // With no search running, the progress bar is hidden, refresh is enabled and the
                // display area is emptied.
                progressBar.Visibility = Visibility.Collapsed;
                m_isRefreshButtonEnable = true;
                ClearImage();
            }

            keywordTextBlock.Text = DataManager.CurrentSearchInput;
            searchInput.Text = DataManager.CurrentSearchInput;

            //Run Search if process not complete
            if (DataManager.IsDirty)
            {
                // An unfinished (dirty) search is launched again, and refresh stays disabled until
                // NextImageReady re-enables it.
                LaunchSearch();
                m_isRefreshButtonEnable = false;
            }

            // Applying the stored slide show flag again restarts the timer that OnNavigatedFrom
            // stopped, and creates a new ad when the flag is on.
            OperateSlideShow(DataManager.SlideShowActivated);

            newPageInstance = false;
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            StopSlideShowTimer();
        }

        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            ((ApplicationBarIconButton)ApplicationBar.Buttons[0]).Text = AppResources.PreviousButton;
            ((ApplicationBarIconButton)ApplicationBar.Buttons[1]).Text = AppResources.NextButton;
            ((ApplicationBarIconButton)ApplicationBar.Buttons[2]).Text = AppResources.SlideShow;
            ((ApplicationBarIconButton)ApplicationBar.Buttons[3]).Text = AppResources.Options;
            ((ApplicationBarMenuItem)ApplicationBar.MenuItems[0]).Text = AppResources.AboutButton;
            ((ApplicationBarMenuItem)ApplicationBar.MenuItems[1]).Text = AppResources.SaveToMyPhone;

            // Idle detection stays disabled for the application from here on; nothing on this page
            // turns it back on.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;

            if (Data.c_imageMode == ImageMode.HardCoded)
            {
                m_isRefreshButtonEnable = true;
                // With CurrentImageIndex at -1, HardCoded mode starts a search at once. In keyword
                // mode, the input is focused only when the keyword is also empty; otherwise the
                // stored keyword is put back into the box.
                if (DataManager.CurrentImageIndex == -1)
                {
                    LaunchSearch();
                    m_isRefreshButtonEnable = false;
                }
            }
            else
            {
                if (String.IsNullOrEmpty(DataManager.CurrentSearchInput))
                {
                    if (DataManager.CurrentImageIndex == -1)
                        searchInput.ForceInputFocus();
                }
                else
                {
                    searchInput.Text = DataManager.CurrentSearchInput;
                }
            }

        }
        #endregion

        #region Display managment

        void DisplayImage(Image image)
        {

            try
            {
                ClearImage();

                // The first argument is false while the slide show runs. Previous is enabled only
                // past index 0, and Save only for JPEG images.
                m_imageDisplay = new NavigableImageDisplay(!DataManager.SlideShowActivated, false);
                m_imageDisplay.GoToFavorites += new NavigableImageDisplay.GoToFavoritesDelegate(m_imageDisplay_GoToFavorites);
                m_imageDisplay.AdActioned += new AdContent.AdActionDelegate(m_imageDisplay_AdActioned);
                m_imageDisplay.SetOrientation(m_orientation);
                m_imageDisplay.Image = image;
                m_imageDisplay.Total = DataManager.Total;

                mainContainer.Children.Add(m_imageDisplay);

                ((ApplicationBarIconButton)ApplicationBar.Buttons[0]).IsEnabled = DataManager.CurrentImageIndex > 0;
                ((ApplicationBarIconButton)ApplicationBar.Buttons[1]).IsEnabled = true;
                ((ApplicationBarIconButton)ApplicationBar.Buttons[2]).IsEnabled = true;
                ((ApplicationBarMenuItem)ApplicationBar.MenuItems[1]).IsEnabled = DataManager.IsJpeg(image);
            }
            catch { }
        }

        /// <summary>
        /// Handles ads from both the image display and the slide show. A tap pauses the timer; when
        /// the ad closes, the stored slide show flag is applied again, which restarts the timer and
        /// creates a new ad if the flag is on.
        /// </summary>
        void m_imageDisplay_AdActioned(AdContent.AdAction action)
        {
            if (action == AdContent.AdAction.Tapped)
                StopSlideShowTimer();

            if (action == AdContent.AdAction.Closing)
                OperateSlideShow(DataManager.SlideShowActivated);
        }

        void m_imageDisplay_GoToFavorites()
        {
            NavigationService.Navigate(new Uri("/Favorites.xaml", UriKind.Relative));
        }

        void gl_keywordTextBlock_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/KeywordsFavoritesList.xaml?LaunchSearchOnSelection=true", UriKind.Relative));
        }

        void ClearImage()
        {
            // The display is removed from the container before it is disposed, and the reference
            // is dropped so a later call does not dispose it twice.
            mainContainer.Children.Clear();
            if (m_imageDisplay != null)
                m_imageDisplay.Dispose();
            m_imageDisplay = null;
        }

        #endregion
        #region GUI Action

        void DataManager_NextImageReady(bool newImageAvailable, Image image)
        {
            // All UI work is posted through the Dispatcher, so this handler can be called from a
            // non-UI thread. When no new image is available, the end-of-results notice is shown
            // instead.
            Dispatcher.BeginInvoke(() =>
            {
                progressBar.Visibility = Visibility.Collapsed;
                m_isRefreshButtonEnable = true;

                if (newImageAvailable)
                {
                    ((ApplicationBarIconButton)ApplicationBar.Buttons[0]).IsEnabled = DataManager.CurrentImageIndex > 0;
                    ((ApplicationBarIconButton)ApplicationBar.Buttons[1]).IsEnabled = true;
                    ((ApplicationBarIconButton)ApplicationBar.Buttons[2]).IsEnabled = true;
                    DisplayImage(image);
                }
                else
                {
                    NoMoreImages();
                }
            });

        }

        void DataManager_SearchLaunched()
        {
            // Blanks the page and disables previous, next and slide show until an image arrives
            // and re-enables them.
            ClearImage();
            progressBar.Visibility = Visibility.Visible;
            m_isRefreshButtonEnable = false;
            ((ApplicationBarIconButton)ApplicationBar.Buttons[0]).IsEnabled = false;
            ((ApplicationBarIconButton)ApplicationBar.Buttons[1]).IsEnabled = false;
            ((ApplicationBarIconButton)ApplicationBar.Buttons[2]).IsEnabled = false;
        }

        void DataManager_SearchReseted()
        {
            notification.HideMessage();
            OperateSlideShow(false);
        }

        void LaunchSearch()
        {
            // Without a network connection, a message is shown and DataManager is not asked to
            // search.
            if (!IsConnectionAvailable())
                return;

            DataManager.LaunchSearch();
        }

        void NextImage()
        {
            Image image = null;

            // To get next page is necessary
            if (DataManager.RequestNextImage(out image))
            {
                if (image != null)
                {
                    // Display Image
                    progressBar.Visibility = Visibility.Collapsed;
                    m_isRefreshButtonEnable = true;
                    DisplayImage(image);
                }
                else
                {
                    // Load new page and wait
                    progressBar.Visibility = Visibility.Visible;
                    ((ApplicationBarIconButton)ApplicationBar.Buttons[1]).IsEnabled = false;
                }
            }
            else
            {
                NoMoreImages();
                OperateSlideShow(false);
            }
        }

        void NoMoreImages()
        {
            progressBar.Visibility = Visibility.Collapsed;
            m_isRefreshButtonEnable = true;

            // The notice stays for 10 with the adult-filter hint when the filter is on, and for 5
            // without it. Total is then set to the number of images actually loaded, and the
            // current display is updated to match.
            if (DataManager.AdultFilter)
            {
                notification.ShowMessageFor(AppResources.NoMoreImage + Environment.NewLine + "(" + AppResources.AdultFilterOn + ")", 10);
            }
            else
            {
                notification.ShowMessageFor(AppResources.NoMoreImage, 5);
            }

            DataManager.Total = DataManager.ImagesCount;
            if (m_imageDisplay != null)
                m_imageDisplay.Total = DataManager.Total;
        }


        void PreviousImage()
        {
            Image image = null;

            notification.HideMessage();

            // To get first page is imposible
            if (DataManager.RequestPreviousImage(out image))
            {
                DisplayImage(image);
            }
            else
            {
                ((ApplicationBarIconButton)ApplicationBar.Buttons[0]).IsEnabled = false;
            }
        }

        bool IsConnectionAvailable()
        {
            // Any current notice is hidden before the check, so an old message does not stay on
            // screen after a successful check.
            notification.HideMessage();
            // Check data connection
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                notification.ShowMessageFor(AppResources.NoDataConnectionAvailable, 10);
                return false;
            }
            return true;
        }
        #endregion
        #region UI Events

        void searchInput_GoSearch()
        {
            LaunchSearch();
        }

        void searchInput_GoToFavoriteList()
        {
            NavigationService.Navigate(new Uri("/KeywordsFavoritesList.xaml?LaunchSearchOnSelection=true", UriKind.Relative));
        }

        void searchInput_InputChanged()
        {
            // Every text change is stored in DataManager.CurrentSearchInput, which OnNavigatedTo
            // reads back when the page is shown again.
            DataManager.CurrentSearchInput = searchInput.Text;
        }

        void gl_refreshImage_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            if (m_isRefreshButtonEnable)
                LaunchSearch();
        }

        private void iconPrevious_Click(object sender, EventArgs e)
        {
            // Restarting the timer on a manual step gives the new image a full period before the
            // slide show moves on.
            ResetSlideShowTimer();
            PreviousImage();
        }

        private void iconNext_Click(object sender, EventArgs e)
        {
            ResetSlideShowTimer();
            NextImage();
        }

        private void gl_layoutRoot_Flick(object sender, FlickGestureEventArgs e)
        {
            if (e.Direction == System.Windows.Controls.Orientation.Horizontal)
            {
                // A positive horizontal velocity goes back; zero or negative goes forward. Each
                // direction works only when the matching bar button is enabled, so flicks keep the
                // same limits as the buttons.
                if (Math.Sign(e.HorizontalVelocity) > 0)
                {
                    if (((ApplicationBarIconButton)ApplicationBar.Buttons[0]).IsEnabled)
                        PreviousImage();
                }
                else
                {
                    if (((ApplicationBarIconButton)ApplicationBar.Buttons[1]).IsEnabled)
                        NextImage();
                }
            }
        }

        private void iconSlideShow_Click(object sender, EventArgs e)
        {
            // Switching the slide show on moves to the next image immediately, then
            // OperateSlideShow starts the timer.
            DataManager.SlideShowActivated = !DataManager.SlideShowActivated;
            if (DataManager.SlideShowActivated)
                NextImage();
            OperateSlideShow(DataManager.SlideShowActivated);
        }


        void OperateSlideShow(bool activate)
        {
            // The setting launch the slideshow
            DataManager.SlideShowActivated = activate;
            
            if (DataManager.SlideShowActivated)
            {
                // Update the button image
                ((ApplicationBarIconButton)ApplicationBar.Buttons[2]).IconUri = new Uri("Assets/Images/icon_pause.png", UriKind.Relative);

                StartSlideShowTimer();

                // Show AD
                adContainer.Children.Clear();
                ad = new AdContent();
                ad.automaticRotation = true;
                ad.autoCloseTime = 15;
                ad.AdActioned += new AdContent.AdActionDelegate(m_imageDisplay_AdActioned);
                adContainer.Children.Add(ad);            
            }
            else
            {
                // Update the button image
                ((ApplicationBarIconButton)ApplicationBar.Buttons[2]).IconUri = new Uri("Assets/Images/icon_play.png", UriKind.Relative);

                StopSlideShowTimer();

                // Hide AD
                adContainer.Children.Clear();
                ad = null;
            }
        }

        void ResetSlideShowTimer()
        {
            // Restarts the timer only while the slide show is on; otherwise it does nothing.
            if (DataManager.SlideShowActivated)
            {
                StartSlideShowTimer();
            }

        }

        void StartSlideShowTimer()
        {
            // The Storyboard holds no animations and serves only as a timer of SlideShowPeriod
            // seconds. The earlier one is stopped first so it does not also complete.
            StopSlideShowTimer();
            m_slideShowTimer = new Storyboard();
            m_slideShowTimer.Duration = new Duration(TimeSpan.FromSeconds(DataManager.SlideShowPeriod));
            m_slideShowTimer.Completed += new EventHandler(m_slideShowTimer_Completed);
            m_slideShowTimer.Begin();
        }

        void m_slideShowTimer_Completed(object sender, EventArgs e)
        {
            // If NextImage reaches the end of results, it turns the slide show off, so
            // ResetSlideShowTimer finds the flag off and no new timer starts.
            NextImage();
            ResetSlideShowTimer();
        }

        void StopSlideShowTimer()
        {
            if (m_slideShowTimer != null)
                m_slideShowTimer.Stop();
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
        }

        private void PhoneApplicationPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {         
            // Any orientation containing the Portrait bit counts as portrait, and every other one
            // as landscape. In landscape the input bar is hidden and focus moves to the page.
            if ((e.Orientation & PageOrientation.Portrait) == PageOrientation.Portrait)
            {
                m_orientation = PageOrientation.Portrait;
                inputControls.Visibility = Visibility.Visible;
            }
            else
            {
                m_orientation = PageOrientation.Landscape;
                this.Focus();
                inputControls.Visibility = Visibility.Collapsed;
                this.Focus();
            }

            if (m_imageDisplay != null)
                m_imageDisplay.SetOrientation(m_orientation);
        }

        private void iconOptions_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/SettingsPage.xaml", UriKind.Relative));
        }

        private void aboutMenuItem_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/AboutPage.xaml", UriKind.Relative));
        }

        private void saveToMyMenuItem_Click(object sender, EventArgs e)
        {
            // A confirmation appears only when saving succeeds; a failure shows nothing.
            if (DataManager.SaveCurrentToMyPhone())
            {
                notification.ShowMessageFor(AppResources.ImageSaved, 10);
            }
        }



        #endregion


    }
}
