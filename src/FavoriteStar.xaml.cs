/*
 * A star control that shows a full or empty star picture according to its IsFavorite dependency
 * property and reacts to taps. When FavoriteClick has a handler, a tap only raises that event.
 * Otherwise the tap flips IsFavorite and then raises IsFavoriteChangedByUserAction with the new
 * value. Setting IsFavorite from code updates the picture but raises neither event, so listeners
 * hear only about changes made by the user.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;

namespace Images
{
    public partial class FavoriteStar : UserControl
    {
        public delegate void IsFavoriteChangedByUserActionDelegate(bool isFavorite);
        public event IsFavoriteChangedByUserActionDelegate IsFavoriteChangedByUserAction;

        public delegate void FavoriteClickDelegate();
        public event FavoriteClickDelegate FavoriteClick;

        /// <summary>
        /// The changed callback runs only when the value really changes, so setting the same value
        /// again does not reload the picture.
        /// </summary>
        public static readonly DependencyProperty IsFavoriteProperty = DependencyProperty.Register("IsFavorite",
            typeof(bool), typeof(FavoriteStar), new PropertyMetadata(false, new PropertyChangedCallback(IsFavoriteChanged)));

        public FavoriteStar()
        {
            InitializeComponent();

            // a tap on the star or on its picture
            GestureListener gl_star = GestureService.GetGestureListener(this);
            gl_star.Tap += new EventHandler<GestureEventArgs>(gl_star_Tap);
        }

        public bool IsFavorite
        {
            get { return (bool)GetValue(IsFavoriteProperty); }
            set { SetValue(IsFavoriteProperty, value); }
        }

        static void IsFavoriteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            string picture = (bool)e.NewValue ? "Assets/Images/star_full.png" : "Assets/Images/star_empty.png";
            ((FavoriteStar)d).starImage.Source = new BitmapImage(new Uri(picture, UriKind.Relative));
        }

        void gl_star_Tap(object sender, GestureEventArgs e)
        {
            // a list star only opens its list
            if (FavoriteClick != null)
            {
                FavoriteClick();
                return;
            }

            // Setting the property runs IsFavoriteChanged first, so the picture already shows the
            // new state when the event is raised.
            IsFavorite = !IsFavorite;
            if (IsFavoriteChangedByUserAction != null)
                IsFavoriteChangedByUserAction(IsFavorite);
        }
    }
}
