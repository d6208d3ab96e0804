/*
 * Static helpers that name the current theme and open links in the phone's browser.
 */
using System;
using System.Windows;
using Microsoft.Phone.Tasks;

namespace Images
{
    public class Util
    {
        public static string currentTheme
        {
            get
            {
                object lightThemeVisibility = Application.Current.Resources["PhoneLightThemeVisibility"];
                // The theme is "light" only when the resource is a Visibility set to Visible. A
                // missing resource or any other value gives "dark".
                if (lightThemeVisibility is Visibility && (Visibility)lightThemeVisibility == Visibility.Visible)
                    return "light";
                return "dark";
            }
        }

        // opens url in the phone's browser
        public static void goToURL(string url, FrameworkElement element, bool inApp)
        {
            // Any failure, such as a malformed URL thrown by the Uri constructor or a failing
            // Show, is swallowed, so a bad link simply does nothing.
            try
            {
                WebBrowserTask webBrowserTask = new WebBrowserTask();
                webBrowserTask.Uri = new Uri(url);
                webBrowserTask.Show();
            }
            catch
            {
            }
        }

        public static void goToAppURL(FrameworkElement element)
        {
            goToURL(AppConfig.appURL, element, false);
        }
    }
}
