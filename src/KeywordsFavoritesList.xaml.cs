/*
 * A page listing DataManager's favorite keywords. Picking one stores it as the current search
 * input, marks the data dirty when the page was opened with LaunchSearchOnSelection=true, and goes
 * back to the previous page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace Images
{
    public partial class KeywordsFavoritesList : PhoneApplicationPage
    {
        public KeywordsFavoritesList()
        {
            InitializeComponent();

            pageTitle.Text = AppResources.FavoriteKeywords;
            foreach (string keyword in DataManager.KeywordsFavorites)
            {
                keywordsList.Items.Add(keyword);
            }
        }

        private void keywordsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives -1 and is ignored, so only a real pick leaves the page.
            if (keywordsList.SelectedIndex < 0)
                return;

            DataManager.CurrentSearchInput = (string)keywordsList.SelectedItem;

            // the main page searches it when shown again
            string launchSearch;
            if (NavigationContext.QueryString.TryGetValue("LaunchSearchOnSelection", out launchSearch) && launchSearch == "true")
                DataManager.IsDirty = true;

            NavigationService.GoBack();
        }
    }
}
