/*
 * Fills the about panel's texts from the app configuration and resources, and shows the privacy
 * policy detail when its title is tapped. HidePrivacyDetailsOnBackButton lets the page's back key
 * collapse that detail first, returning true when it did so the caller can treat the key as used.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace Images
{
    public partial class AboutContent : UserControl
    {
        public AboutContent()
        {
            InitializeComponent();

            appName.Text = AppConfig.appName;
            appVersion.Text = AppConfig.appVersion;
            company.Text = AppResources.By + AppConfig.companyName;
            supportEmail.Text = AppResources.EmailSupport + ": " + AppConfig.appSupportEmail;
            privacyPolicyTitle.Text = AppResources.PrivacyPolicyTitle;
            privacyPolicyDetail.Text = AppResources.PrivacyPolicyDetail;

            GestureListener gl_privacyPolicyTitle = GestureService.GetGestureListener(privacyPolicyTitle);
            // A tap only shows the detail; it goes hidden again only through
            // HidePrivacyDetailsOnBackButton, and false from there means the back key should do
            // its usual work.
            gl_privacyPolicyTitle.Tap += new EventHandler<GestureEventArgs>(gl_privacyPolicyTitle_Tap);
        }

        void gl_privacyPolicyTitle_Tap(object sender, GestureEventArgs e)
        {
            privacyPolicyDetail.Visibility = Visibility.Visible;
        }

        public bool HidePrivacyDetailsOnBackButton()
        {
            if (privacyPolicyDetail.Visibility == Visibility.Visible)
            {
                privacyPolicyDetail.Visibility = Visibility.Collapsed;
                return true;
            }
            return false;
        }
    }
}
