/*
 * Shows the about content. The hardware back key first closes its privacy details, and leaves the
 * page only when there were none to close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace Images
{
    public partial class AboutPage : PhoneApplicationPage
    {
        public AboutPage()
        {
            InitializeComponent();



        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
        }


        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            base.OnBackKeyPress(e);

            // Cancelling keeps the user on the page, so back closes the details first.
            if (aboutContent.HidePrivacyDetailsOnBackButton())
                e.Cancel = true; 
        }







    }
}
