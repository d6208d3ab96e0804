/*
 * Wraps the search text box with a favorite star and a favorites-list star, and passes user
 * actions on as three parameterless events: search on Enter, open the favorites list, and text
 * changed. The favorite star follows DataManager.KeywordsFavorites whenever the text is set or
 * changes. When the user toggles the star, the change is written back to DataManager, and the star
 * is reverted if it cannot be applied.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.ComponentModel;

namespace Images
{
    public partial class KeywordInput : UserControl
    {

        public delegate void GoSearchDelegate();
        /// <summary>
        /// Each backing delegate is null until a handler is attached, so every raise below checks
        /// for null before invoking.
        /// </summary>
        GoSearchDelegate goSearchEvent;
        public event GoSearchDelegate GoSearch
        {
            add { goSearchEvent += value; }
            remove { goSearchEvent -= value; }
        }

        public delegate void GoToFavoriteListDelegate();
        GoToFavoriteListDelegate goToFavoriteListEvent;
        public event GoToFavoriteListDelegate GoToFavoriteList
        {
            add { goToFavoriteListEvent += value; }
            remove { goToFavoriteListEvent -= value; }
        }

        public delegate void InputChangedDelegate();
        InputChangedDelegate inputChangedEvent;
        public event InputChangedDelegate InputChanged
        {
            add { inputChangedEvent += value; }
            remove { inputChangedEvent -= value; }
        }

        public KeywordInput()
        {
            // In the design tool the XAML is not loaded and no star handlers are attached.
            if (!DesignerProperties.IsInDesignTool)
            {
                InitializeComponent();
                favoriteButton.IsFavoriteChangedByUserAction += new FavoriteStar.IsFavoriteChangedByUserActionDelegate(favoriteButton_IsFavoriteChangedByUserAction);
                favoriteListButton.FavoriteClick += new FavoriteStar.FavoriteClickDelegate(favoriteListButton_FavoriteClick);
            }
        }

        void favoriteButton_IsFavoriteChangedByUserAction(bool isfavorite)
        {
            // A keyword shorter than two characters cannot be made a favorite. For example, with
            // text "a", switching the star on sets it straight back to false, while "ab" is added
            // through DataManager. If removal reports failure, the star is turned back on so it
            // still matches the stored list.
            if (isfavorite && input.Text.Length < 2)
                favoriteButton.IsFavorite = false;
            else if (isfavorite)
                DataManager.AddCurrentToFavoriteKeywords();
            else if (!DataManager.RemoveCurrentFromFavoriteKeywords())
                favoriteButton.IsFavorite = true;
        }

        void favoriteListButton_FavoriteClick()
        {
            if (goToFavoriteListEvent != null)
                goToFavoriteListEvent();
        }

        public void ForceInputFocus()
        {
            input.Focus();
        }

        public string Text
        {
            get
            {
                return input.Text;
            }
            set
            {
                input.Text = value;

                if (DataManager.KeywordsFavorites.Contains(input.Text))
                    favoriteButton.IsFavorite = true;
                else
                    favoriteButton.IsFavorite = false;
            }
        }

        private void input_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.PlatformKeyCode == 13) // enter
            {
                // Making the control focusable and focusing it takes focus away from the text box
                // before the search event is raised.
                IsTabStop = true;
                Focus();
                if (goSearchEvent != null)
                    goSearchEvent();
            }
        }

        private void input_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (inputChangedEvent != null)
                inputChangedEvent();

            if (DataManager.KeywordsFavorites.Contains(input.Text))
                favoriteButton.IsFavorite = true;
            else
                favoriteButton.IsFavorite = false;

        }
    }
}
