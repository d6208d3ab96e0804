/*
 * A user control that shows one image, loaded from its cached file in isolated storage, with an
 * index caption, a tappable source page link, a favorite star and an optional ad. Assigning Image
 * loads the picture, subscribes to the image's property changes so a later cached file is shown
 * when it arrives, and binds the star two-way to IsFavorite. Ad actions and favorites-list clicks
 * are raised again as this control's own events for the hosting page. Favorite mode hides the
 * index and logo and changes the portrait layout. Dispose detaches from the image and releases the
 * bitmap.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Phone.Controls;
using System.ComponentModel; 
using System.Windows.Media.Imaging; 
using System.IO.IsolatedStorage; 
using System.IO; 


namespace Images
{
    public partial class NavigableImageDisplay : UserControl, IDisposable
    {
        public delegate void GoToFavoritesDelegate();
        public event GoToFavoritesDelegate GoToFavorites;

        /// <summary>
        /// Favorite mode: index and logo hidden, no favorites-list star, and the first portrait row
        /// collapsed.
        /// </summary>
        bool m_favorite = false;

        AdContent ad = null;
        bool m_showAd = true;
        public event AdContent.AdActionDelegate AdActioned;

        /// <summary>
        /// With showAd, an ad that closes itself after 15 seconds is placed in adContainer, and its
        /// actions are forwarded through AdActioned.
        /// </summary>
        public NavigableImageDisplay(bool showAd, bool favorite = false)
        {

            InitializeComponent();

            m_showAd = showAd;

            if (showAd)
            {
                ad = new AdContent();
                ad.autoClose = true;
                ad.autoCloseTime = 15;
                ad.showControls = true;
                ad.AdActioned += new AdContent.AdActionDelegate(ad_AdActioned);

                adContainer.Children.Add(ad);
            }


            m_favorite = favorite;
            if (favorite)
            {
                index.Visibility = Visibility.Collapsed;
                bingLogo.Visibility = Visibility.Collapsed;
            }
            else
            {
                // In the light theme the logo switches to the dark image file.
                if (Util.currentTheme == "light")
                {
                    bingLogo.Source = new BitmapImage(new Uri("Assets/Images/bing_logo_dark.png", UriKind.Relative)); 
                }
            }

            GestureListener gl_image = GestureService.GetGestureListener(image);
            gl_image.Tap += new EventHandler<GestureEventArgs>(gl_image_Tap);

            GestureListener gl_sourcePageUrl = GestureService.GetGestureListener(sourcePageUrl);
            gl_sourcePageUrl.Tap += new EventHandler<GestureEventArgs>(gl_sourcePageUrl_Tap);

            // The favorites-list star shows only outside favorite mode, where clicking it raises
            // GoToFavorites.
            if (!favorite)
            {
                favoriteListStar.Visibility = Visibility.Visible; 
                favoriteListStar.FavoriteClick += new FavoriteStar.FavoriteClickDelegate(favoriteListStar_FavoriteClick);
            }

        }


        void ad_AdActioned(AdContent.AdAction action)
        {
            if (AdActioned != null)
            {
                AdActioned(action); 
            }
        }



        void favoriteListStar_FavoriteClick()
        {
            if (GoToFavorites != null)
                GoToFavorites(); 
        }


        Image m_image; 
        /// <summary>
        /// The value must not be null, because CachedPath is read at once. An empty CachedPath
        /// leaves the picture blank until value_PropertyChanged reports a path.
        /// </summary>
        public Image Image
        {
            set
            {
                m_image = value;  

                if(!string.IsNullOrEmpty(value.CachedPath))
                {
                    image.Source = GetImage(value.CachedPath); 
                }

                value.PropertyChanged += new PropertyChangedEventHandler(value_PropertyChanged);

                // Only the bare position is shown here; the Total setter adds the "/count" part
                // afterwards.
                if (!m_favorite)
                {
                    index.Text = value.IndexInSet.ToString();
                }

                sourcePageUrl.Text = m_image.PageUrl;
                

                SetFavoriteStarBinding(); 

                
            }

        }

        /// <summary>
        /// The binding is two-way, so tapping the star writes IsFavorite back to the image, and the
        /// Favorites page checks that flag when it steps.
        /// </summary>
        void SetFavoriteStarBinding()
        {
            Binding binding = new Binding();
            binding.Path = new PropertyPath("IsFavorite");
            binding.Mode = BindingMode.TwoWay;
            binding.Source = m_image;
            favoriteStar.SetBinding(FavoriteStar.IsFavoriteProperty, binding);

        }

        /// <summary>
        /// Has effect only after Image is set. Index 3 with a total of 20 gives "3/20"; favorite
        /// mode leaves the caption unchanged.
        /// </summary>
        public int Total
        {
            set
            {
                if (m_image == null)
                    return;

                if (!this.m_favorite)
                {
                    index.Text = m_image.IndexInSet.ToString() + "/" + value.ToString();
                }
             
            }
        }

        /// <summary>
        /// Only a change of CachedPath to a non-empty value reloads the picture; other properties
        /// are ignored.
        /// </summary>
        void value_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "CachedPath")
            {
                if(!String.IsNullOrEmpty(m_image.CachedPath))
                {
                    image.Source=GetImage(m_image.CachedPath); 
                }
            }
        }

        /// <summary>
        /// The handler is removed from the current image so that image no longer updates this
        /// control. Clearing Source and collecting then lets the bitmap memory be reclaimed before
        /// the next display loads.
        /// </summary>
        public void Dispose()
        {
            if (m_image != null)
                m_image.PropertyChanged -= new PropertyChangedEventHandler(value_PropertyChanged);
            LayoutRoot.Children.Clear();
            if (image != null)
            {
                image.Source = null;
                image = null;
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }


        }

        /// <summary>
        /// Portrait sizes are 480 by 570 with two 19-pixel rows, or 480 by 650 in favorite mode
        /// with the first row collapsed. Landscape is 600 by 460 with both rows collapsed and the
        /// list star hidden.
        /// </summary>
        public void SetOrientation(PageOrientation orientation)
        {
            if (((orientation & PageOrientation.Portrait) == PageOrientation.Portrait))
            {

                if (!m_favorite)
                {
                    row1.Height = new GridLength(19);
                    row2.Height = new GridLength(19);

                    if (image != null)
                    {
                        image.Height = 570;
                        image.Width = 480;
                    }
                }
                else
                {
                    row1.Height = new GridLength(0);
                    row2.Height = new GridLength(19);

                    if (image != null)
                    {
                        image.Height = 650;
                        image.Width = 480;
                    }
                }

                image.VerticalAlignment = VerticalAlignment.Center;

                if (!m_favorite) favoriteListStar.Visibility = System.Windows.Visibility.Visible;


            }
            else
            {
                row1.Height = new GridLength(0);
                row2.Height = new GridLength(0);

                if (image != null)
                {
                    image.Height = 460;
                    image.Width = 600;
                }

                image.VerticalAlignment = VerticalAlignment.Bottom;

                favoriteListStar.Visibility = System.Windows.Visibility.Collapsed; 
                
            }

        }

        /// <summary>
        /// Returns null when the file is missing or empty or when any exception occurs, so callers
        /// only see a loaded bitmap or nothing. SetSource reads the stream before it is closed.
        /// </summary>
        static ImageSource GetImage(string filename)
        {
            try
            {
                using (IsolatedStorageFile file = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (file == null)
                        return null;

                    if (!file.FileExists(filename))
                        return null;

                    using (IsolatedStorageFileStream fileStream = file.OpenFile(filename, FileMode.Open))
                    {                        
                        if (fileStream.Length <= 0)
                            return null;

                        BitmapImage image = new BitmapImage();
                        image.SetSource(fileStream);
                     
                       fileStream.Close();
                        return image;

                    }
                }

            }
            catch
            {
                return null;
            }

        }

        void gl_sourcePageUrl_Tap(object sender, GestureEventArgs e)
        {
            // open a web browser in the source web page
            NavigateToSourcePage(); 
        }

        void gl_image_Tap(object sender, GestureEventArgs e)
        {
            // open a web browser in the source web page
            if (e.OriginalSource != this.image) return; // only process clicks in the image

            NavigateToSourcePage();
        }

        /// <summary>
        /// Does nothing without an image or a page URL; otherwise hands the URL to Util.goToURL.
        /// </summary>
        private void NavigateToSourcePage()
        {
            if (m_image == null)
                return;

            if (String.IsNullOrEmpty(m_image.PageUrl))
            {
                return;
            }

            Util.goToURL(m_image.PageUrl, this, false); 
        }
    }







}
