/*
 * Shows the user's favorite images one at a time, with previous and next buttons, horizontal
 * flicks and an optional timed slideshow. All position state lives in DataManager: the current
 * favorite index, the favorites set and the slideshow flag. Each image is shown in a new
 * NavigableImageDisplay, and the old one is disposed first. The slideshow uses a Storyboard as a
 * one-shot timer whose Completed handler advances the image and starts the timer again. While the
 * slideshow runs, this page shows its own rotating ad and the image display is built without one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Images
{
    public partial class Favorites : PhoneApplicationPage
    {
        /// <summary>
        /// The view for the current image; ClearImage disposes it before each new one is created.
        /// </summary>
        private NavigableImageDisplay m_imageDisplay;
        
        /// <summary>
        /// The image last shown. NextImage and PreviousImage read its IsFavorite flag to adjust the
        /// index.
        /// </summary>
        Image m_image; 
        /// <summary>
        /// Kept here so each new display can take the current orientation at creation.
        /// </summary>
        PageOrientation m_orientation = PageOrientation.Portrait;

        AdContent ad; 


        /// <summary>
        /// Flicks are taken on the whole page root, so a swipe anywhere changes the image.
        /// </summary>
        public Favorites()
        {



            InitializeComponent();




            GestureListener gl_layoutRoot = GestureService.GetGestureListener(LayoutRoot);
            gl_layoutRoot.Flick += new EventHandler<FlickGestureEventArgs>(gl_layoutRoot_Flick);


        }

        /// <summary>
        /// CheckIfAtLeastOneFavoriteAvailable also shows the empty message and disables navigation.
        /// So an empty set leaves the page in that state and no slideshow starts.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (CheckIfAtLeastOneFavoriteAvailable()
                && DataManager.CurrentFavoriteImage != null)
            {
                DisplayImage(DataManager.CurrentFavoriteImage);
                OperateSlideShow(DataManager.FavoritesSlideShowActivated); 
            }
        }

        /// <summary>
        /// Stops the timer so it cannot advance images after the page is left.
        /// </summary>
        protected override void OnNavigatingFrom(System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);
            StopSlideShowTimer(); 
        }

        /// <summary>
        /// App bar items are addressed by position: button 0 is previous, button 1 is next, button
        /// 2 is the slideshow toggle and menu item 0 is save. Only their texts are set here, from
        /// localized resources.
        /// </summary>
        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {

            (ApplicationBar.Buttons[0] as ApplicationBarIconButton).Text = AppResources.PreviousButton;
            (ApplicationBar.Buttons[1] as ApplicationBarIconButton).Text = AppResources.NextButton;
            (ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).Text = AppResources.SaveToMyPhone;

        }

        void DisplayImage(Image image)
        {
            m_image = image;
            ClearImage();

            // The per-image ad is shown only when the slideshow is off, because the slideshow puts
            // its own ad in adContainer.
            m_imageDisplay = new NavigableImageDisplay(!DataManager.FavoritesSlideShowActivated, true);
            m_imageDisplay.AdActioned += new AdContent.AdActionDelegate(m_imageDisplay_AdActioned);

            m_imageDisplay.SetOrientation(m_orientation);
            m_imageDisplay.Image = image;
            m_imageDisplay.Total = DataManager.Total;

            // Previous is enabled for any index above 0, and next below count minus one. With 3
            // favorites and index 2, only previous is enabled. Flicks check these same states.
            mainContainer.Children.Add(m_imageDisplay);

            (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled
                = DataManager.CurrentFavoriteImageIndex > 0;
            
            (ApplicationBar.Buttons[1] as ApplicationBarIconButton).IsEnabled
                = DataManager.CurrentFavoriteImageIndex < DataManager.FavoriteImagesSet.ImagesCount - 1;


            (ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).IsEnabled = DataManager.IsJpeg(image);

        }

        /// <summary>
        /// Clicking an ad pauses the slideshow. Closing it runs OperateSlideShow with the stored
        /// flag, which starts the timer again if the slideshow is still active.
        /// </summary>
        void m_imageDisplay_AdActioned(AdContent.AdAction action)
        {
            if (action == AdContent.AdAction.Clicking)
            {
                StopSlideShowTimer();
            }
            if (action == AdContent.AdAction.Closing)
            {
                OperateSlideShow(DataManager.FavoritesSlideShowActivated); 
            }
        }

        /// <summary>
        /// The view is removed from the container before Dispose, and the field is nulled so later
        /// null checks skip it.
        /// </summary>
        void ClearImage()
        {
            mainContainer.Children.Clear();

            if (m_imageDisplay != null)
                m_imageDisplay.Dispose();

            
            m_imageDisplay = null;
        }




        /// <summary>
        /// The bitwise test matches any orientation that carries the Portrait flag, both up and
        /// down. Landscape hides the title to make room for the image.
        /// </summary>
        private void PhoneApplicationPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {

            if ((e.Orientation & PageOrientation.Portrait) == PageOrientation.Portrait)
            {

                m_orientation = PageOrientation.Portrait;

                pageTitle.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                m_orientation = PageOrientation.Landscape;
                pageTitle.Visibility = System.Windows.Visibility.Collapsed;

            }

            if (m_imageDisplay != null)
                m_imageDisplay.SetOrientation(m_orientation);
        }

        /// <summary>
        /// Besides answering, this sets the page state: an empty set shows the message, removes the
        /// current view and disables both navigation buttons.
        /// </summary>
        bool CheckIfAtLeastOneFavoriteAvailable()
        {

            if (DataManager.FavoriteImagesSet.ImagesCount <= 0)
            {
                noFavoritesMessage.Visibility = Visibility.Visible;


                ClearImage();

                (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;
                (ApplicationBar.Buttons[1] as ApplicationBarIconButton).IsEnabled = false;

                return false;
            }
            else
            {
                noFavoritesMessage.Visibility = Visibility.Collapsed;
                return true;
            }


        }




        /// <summary>
        /// Called by the next button, by a right-to-left flick and by each slideshow tick.
        /// </summary>
        void NextImage()
        {
            if (!CheckIfAtLeastOneFavoriteAvailable())
                return;

            // When the shown image has lost its favorite flag (the star binding writes it back),
            // the index is decremented before the request, so the request works from the adjusted
            // index.
            if (m_image != null && !m_image.IsFavorite)
                DataManager.CurrentFavoriteImageIndex--;

            Image image; 
            if(DataManager.RequestNextFavoriteImage(out image))
            {
                DisplayImage(image); 
            }
            else
            {
                (ApplicationBar.Buttons[1] as ApplicationBarIconButton).IsEnabled = false;
                // If there is no next image, the slideshow is turned off. The ResetSlideShowTimer
                // call after a tick then finds it inactive and does not start it again.
                OperateSlideShow(false);
            }
        }

        void PreviousImage()
        {

            if (!CheckIfAtLeastOneFavoriteAvailable())
                return;

            // Mirrors NextImage. An unfavorited current image moves the index up one before the
            // previous image is requested.
            if (m_image != null && !m_image.IsFavorite)
                DataManager.CurrentFavoriteImageIndex++;

            Image image; 

            if(DataManager.RequestPreviousFavoriteImage(out image))
            {
                DisplayImage(image); 
            }
            else
            {
                (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = false;
            }
        }


        /// <summary>
        /// The timer restarts on a manual step, so the next automatic advance comes a full period
        /// later.
        /// </summary>
        private void iconPrevious_Click(object sender, EventArgs e)
        {
            ResetSlideShowTimer(); 
            PreviousImage();
        }

        private void iconNext_Click(object sender, EventArgs e)
        {
            ResetSlideShowTimer(); 

            NextImage();
        }

        /// <summary>
        /// The flag is flipped first, so the test below sees the new state.
        /// </summary>
        private void iconSlideShow_Click(object sender, EventArgs e)
        {
            DataManager.FavoritesSlideShowActivated = !DataManager.FavoritesSlideShowActivated;

            // if the value is changed and there are some favorites and you have reached the end of the slideshow, 
            // restart the slideshow at the beginning - don't change the counter when the 
            //   button is pressed and the slideshow isn't running

            if ((DataManager.CurrentFavoriteImageIndex + 1) == DataManager.FavoriteImagesSet.ImagesCount
                && DataManager.FavoriteImagesSet.ImagesCount > 0 && DataManager.FavoritesSlideShowActivated)
            {
                // With 5 favorites and index 4, turning the slideshow on goes back to index 0
                // instead of stopping at once.
                DataManager.CurrentFavoriteImageIndex = 0;
                DisplayImage(DataManager.CurrentFavoriteImage);
            }
            else if (DataManager.FavoritesSlideShowActivated) NextImage();

            OperateSlideShow(DataManager.FavoritesSlideShowActivated); 

        }

        /// <summary>
        /// Forces the flag off when there are no favorites, so the stored state always matches what
        /// this method shows. Turning on shows the pause icon, starts the timer and puts a fresh
        /// auto-rotating ad in an 80-pixel strip. Turning off shows the play icon, stops the timer
        /// and collapses the strip.
        /// </summary>
        void OperateSlideShow(bool activate)
        {
            DataManager.FavoritesSlideShowActivated = activate; 

            if (DataManager.FavoriteImagesSet.ImagesCount <= 0)
            {
                DataManager.FavoritesSlideShowActivated = false;
            }

            if (DataManager.FavoritesSlideShowActivated)
            {
                (ApplicationBar.Buttons[2] as ApplicationBarIconButton).IconUri = new Uri("Assets/Images/icon_pause.png", UriKind.Relative);
                StartSlideShowTimer();
                adContainer.Children.Clear(); 
                ad = new AdContent(); 
                
                ad.automaticRotation = true;
                ad.autoCloseTime = 15;
                // The page ad uses the same handler as the per-image ad, so clicking pauses the
                // slideshow and closing resumes it.
                ad.AdActioned += new AdContent.AdActionDelegate(m_imageDisplay_AdActioned);
                adContainer.Children.Add(ad);

                adContainer.Height = 80; 
            }
            else
            {
                (ApplicationBar.Buttons[2] as ApplicationBarIconButton).IconUri = new Uri("Assets/Images/icon_play.png", UriKind.Relative);
                StopSlideShowTimer();

                adContainer.Children.Clear(); 
                adContainer.Height = 0; 
                ad = null; 
            }
        }


        /// <summary>
        /// Restarts the timer only while the slideshow is on. A tick that ended the slideshow
        /// therefore stays stopped.
        /// </summary>
        void ResetSlideShowTimer()
        {
            if (DataManager.FavoritesSlideShowActivated)
            {
                StartSlideShowTimer();
            }
        }

        Storyboard m_slideShowTimer = null; 
        /// <summary>
        /// The previous storyboard is stopped before it is replaced, so it cannot fire Completed
        /// again. The period is DataManager.SlideShowPeriod seconds.
        /// </summary>
        void StartSlideShowTimer()
        {
            StopSlideShowTimer(); 

            m_slideShowTimer = new Storyboard();
            m_slideShowTimer.Duration = new Duration(TimeSpan.FromSeconds(DataManager.SlideShowPeriod));
            m_slideShowTimer.Completed += new EventHandler(m_slideShowTimer_Completed);
            m_slideShowTimer.Begin();        
        }

        void m_slideShowTimer_Completed(object sender, EventArgs e)
        {
            NextImage(); 
            ResetSlideShowTimer(); 
        }

        void StopSlideShowTimer()
        {
            if (m_slideShowTimer != null)
                m_slideShowTimer.Stop(); 
        }

        /// <summary>
        /// Positive horizontal velocity goes to the previous image and anything else to the next.
        /// Each direction acts only when its app bar button is enabled.
        /// </summary>
        void gl_layoutRoot_Flick(object sender, FlickGestureEventArgs e)
        {
                if (e.Direction == System.Windows.Controls.Orientation.Horizontal)
                {



                    if (Math.Sign(e.HorizontalVelocity) > 0)
                    {

                        if ((ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled)
                            PreviousImage();

                    }
                    else
                    {
                            if ((ApplicationBar.Buttons[1] as ApplicationBarIconButton).IsEnabled)
                                NextImage();


                    }
                }
            

        }

        /// <summary>
        /// A confirmation appears only when the save reports success; on failure nothing is shown.
        /// </summary>
        private void saveToMyMenuItem_Click(object sender, EventArgs e)
        {
            if (DataManager.SaveCurrentFavoriteToMyPhone())
            {
                notification.ShowMessageFor(AppResources.ImageSaved, 10);
            }
        }



























    }
}
