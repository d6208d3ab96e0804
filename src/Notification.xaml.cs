/*
 * A message banner that shows text for a given number of seconds and then collapses. The hide
 * timer is an empty Storyboard whose Completed event fires when its Duration ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Images
{
    public partial class Notification : UserControl
    {
        Storyboard m_hideTimer;

        public Notification()
        {
            InitializeComponent();
        }

        public void ShowMessageFor(string text, int seconds)
        {
            // Stopping the previous storyboard first keeps an older timer from hiding the new
            // message early.
            HideMessage();
            message.Text = text;
            Visibility = Visibility.Visible;

            m_hideTimer = new Storyboard();
            m_hideTimer.Duration = new Duration(TimeSpan.FromSeconds(seconds));
            m_hideTimer.Completed += new EventHandler(m_hideTimer_Completed);
            m_hideTimer.Begin();
        }

        public void HideMessage()
        {
            if (m_hideTimer != null)
                m_hideTimer.Stop();
            Visibility = Visibility.Collapsed;
        }

        void m_hideTimer_Completed(object sender, EventArgs e)
        {
            HideMessage();
        }
    }
}
