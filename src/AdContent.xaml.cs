/*
 * Hosts an ad control and reports what happens to it through AdActioned: Tapped for a tap anywhere
 * on the control but its close button, Clicking when the ad control raises its engagement change,
 * Closing when the control hides itself. UserControl_Loaded reads the public fields, so they must
 * be set before the control loads. With autoClose on and the control visible then, a storyboard
 * used only as a timer calls Close after autoCloseTime seconds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace Images
{
    public partial class AdContent : UserControl
    {
        public enum AdAction { Tapped, Clicking, Closing }
        public delegate void AdActionDelegate(AdAction action);
        public event AdActionDelegate AdActioned;

        // read when loaded
        public bool automaticRotation = false;
        public bool autoClose = false;
        public int autoCloseTime = 15;
        public bool showControls = false;

        Storyboard m_closeTimer;

        public AdContent()
        {
            InitializeComponent();

            adControl.ApplicationId = AppConfig.AdApplicationId;
            adControl.AdUnitId = AppConfig.AdUnitId;

            GestureListener gl_ad = GestureService.GetGestureListener(this);
            gl_ad.Tap += new EventHandler<GestureEventArgs>(gl_ad_Tap);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            adControl.IsAutoRefreshEnabled = automaticRotation;
            closeButton.Visibility = showControls ? Visibility.Visible : Visibility.Collapsed;

            // The timer starts only if the control is visible when it loads; a timer left from an
            // earlier Loaded is stopped first, so two timers cannot both end in Close.
            if (autoClose && Visibility == Visibility.Visible)
            {
                StopCloseTimer();
                m_closeTimer = new Storyboard();
                m_closeTimer.Duration = new Duration(TimeSpan.FromSeconds(autoCloseTime));
                m_closeTimer.Completed += new EventHandler(m_closeTimer_Completed);
                m_closeTimer.Begin();
            }
        }

        void m_closeTimer_Completed(object sender, EventArgs e)
        {
            Close();
        }

        void StopCloseTimer()
        {
            if (m_closeTimer != null)
                m_closeTimer.Stop();
        }

        /// <summary>
        /// Stopping the timer here keeps a close from the button from being followed by another
        /// Closing when the timer would have run out.
        /// </summary>
        void Close()
        {
            StopCloseTimer();
            Visibility = Visibility.Collapsed;
            RaiseAdActioned(AdAction.Closing);
        }

        void RaiseAdActioned(AdAction action)
        {
            if (AdActioned != null)
                AdActioned(action);
        }

        void gl_ad_Tap(object sender, GestureEventArgs e)
        {
            // the close button, or what its template holds, is not the ad
            for (DependencyObject d = e.OriginalSource as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
                if (d == closeButton) return;

            RaiseAdActioned(AdAction.Tapped);
        }

        private void adControl_IsEngagedChanged(object sender, EventArgs e)
        {
            RaiseAdActioned(AdAction.Clicking);
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
