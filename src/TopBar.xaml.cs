/*
 * Header control that shows the app name and a company line taken from AppConfig. Tapping the
 * company line calls Util.goToAppURL with this control. AppTitle lets a page replace the title
 * after construction and has no getter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace Images
{
    public partial class TopBar : UserControl
    {

        public TopBar()
        {
            InitializeComponent();
            ApplicationTitle.Text = AppConfig.appName;
            companyUrl.Text = AppConfig.companyName;

            GestureListener gl_companyUrl = GestureService.GetGestureListener(companyUrl);
            gl_companyUrl.Tap += new EventHandler<Microsoft.Phone.Controls.GestureEventArgs>(companyUrlTap);
        }

        public string AppTitle
        {
            set
            {
                ApplicationTitle.Text = value;

            }
        }

        void companyUrlTap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            Util.goToAppURL(this);
        }

    }
}
