// Stand-in for the phone's Microsoft.Phone runtime: pages, the frame and its navigation, the application
// service and app bar, the web browser task and XNA's media library (pictures go to $PHONE_DATA/Pictures).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    [Flags]
    public enum PageOrientation { None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34 }
    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }

    public class OrientationChangedEventArgs : EventArgs
    {
        public PageOrientation Orientation { get; private set; }
        public OrientationChangedEventArgs(PageOrientation orientation) { Orientation = orientation; }
    }

    public class PhoneApplicationPage : UserControl
    {
        internal Uri Uri;
        public ApplicationBar ApplicationBar { get; set; }
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public SupportedPageOrientation SupportedOrientations { get; set; } = SupportedPageOrientation.Portrait;
        public PageOrientation Orientation { get; set; } = PageOrientation.PortraitUp;
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }
        protected internal virtual void OnBackKeyPress(CancelEventArgs e) { }

        internal void Rotate(PageOrientation to)
        {
            Orientation = to;
            if (OrientationChanged != null) OrientationChanged(this, new OrientationChangedEventArgs(to));
        }
    }

    public class PhoneApplicationFrame : ContentControl
    {
        internal static PhoneApplicationFrame Current;
        readonly Stack<PhoneApplicationPage> back = new Stack<PhoneApplicationPage>();
        readonly NavigationService service;
        public event NavigatedEventHandler Navigated;

        public PhoneApplicationFrame() { Current = this; service = new NavigationService(this); }

        internal bool CanGoBack { get { return back.Count > 0; } }
        internal PhoneApplicationPage Page { get { return Content as PhoneApplicationPage; } }

        public bool Navigate(Uri source)
        {
            string s = source.OriginalString;
            int q = s.IndexOf('?');
            var asm = Application.Current.GetType().Assembly;
            string cls = global::Phone.Xaml.ClassOf(asm, Path.GetFileName(q < 0 ? s : s.Substring(0, q)));
            var old = Page;
            // Navigation runs at once and to the end here, while Silverlight's Navigate returns
            // first and navigates later. The Cancel flag a page may set in OnNavigatingFrom is
            // never read, so a page cannot stop the navigation as it can on the phone.
            if (old != null) old.OnNavigatingFrom(new NavigatingCancelEventArgs(source));
            var page = (PhoneApplicationPage)global::Phone.Xaml.Create(asm.GetType(cls, true));
            if (old != null) { old.OnNavigatedFrom(new NavigationEventArgs(source, page)); back.Push(old); }
            Show(page, source);
            return true;
        }

        public void GoBack()
        {
            if (back.Count == 0) throw new InvalidOperationException("there is no page to go back to");
            var old = Page;
            var page = back.Peek();
            // Here too the Cancel flag from OnNavigatingFrom is never read, so going back cannot
            // be cancelled.
            old.OnNavigatingFrom(new NavigatingCancelEventArgs(page.Uri));
            back.Pop();
            old.OnNavigatedFrom(new NavigationEventArgs(page.Uri, page));
            Show(page, page.Uri);
        }

        void Show(PhoneApplicationPage page, Uri uri)
        {
            page.Uri = uri;
            page.NavigationService = service;
            page.NavigationContext = new NavigationContext(uri);
            Content = page;
            page.OnNavigatedTo(new NavigationEventArgs(uri, page));
            if (Content != page) return;
            if (Navigated != null) Navigated(this, new NavigationEventArgs(uri, page));
            global::Phone.Program.Print("navigated: " + uri.OriginalString);
            Load(page);
        }

        internal void Deactivate()
        {
            var external = new Uri("app://external/");
            Page.OnNavigatingFrom(new NavigatingCancelEventArgs(external));
            Page.OnNavigatedFrom(new NavigationEventArgs(external, null));
            Unload(Page);
        }

        internal void Activate()
        {
            Page.OnNavigatedTo(new NavigationEventArgs(Page.Uri, Page));
            Load(Page);
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationService
    {
        readonly PhoneApplicationFrame frame;
        internal NavigationService(PhoneApplicationFrame frame) { this.frame = frame; }
        public bool Navigate(Uri source) { return frame.Navigate(source); }
        public void GoBack() { frame.GoBack(); }
    }

    public class NavigationContext
    {
        public IDictionary<string, string> QueryString { get; private set; }

        internal NavigationContext(Uri uri)
        {
            QueryString = new Dictionary<string, string>();
            string s = uri.OriginalString;
            int q = s.IndexOf('?');
            if (q < 0) return;
            foreach (string pair in s.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                QueryString[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
        }
    }

    public class NavigationEventArgs : EventArgs
    {
        public Uri Uri { get; private set; }
        public object Content { get; private set; }
        internal NavigationEventArgs(Uri uri, object content) { Uri = uri; Content = content; }
    }

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
        public Uri Uri { get; private set; }
        internal NavigatingCancelEventArgs(Uri uri) { Uri = uri; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }
    public class LaunchingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public static PhoneApplicationService Current { get; private set; }
        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        public PhoneApplicationService() { Current = this; }

        internal void RaiseLaunching() { if (Launching != null) Launching(this, new LaunchingEventArgs()); }
        internal void RaiseActivated() { if (Activated != null) Activated(this, new ActivatedEventArgs()); }
        internal void RaiseDeactivated() { if (Deactivated != null) Deactivated(this, new DeactivatedEventArgs()); }
        internal void RaiseClosing() { if (Closing != null) Closing(this, new ClosingEventArgs()); }
    }

    public class ApplicationBar
    {
        /// <summary>
        /// Takes any number of buttons, whereas the phone's ApplicationBar accepts at most four
        /// icon buttons and throws on a fifth.
        /// </summary>
        public List<object> Buttons { get; } = new List<object>();
        public List<object> MenuItems { get; } = new List<object>();
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;
        public event EventHandler Click;
        internal void RaiseClick() { if (Click != null) Click(this, EventArgs.Empty); }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class WebBrowserTask
    {
        public Uri Uri { get; set; }
        /// <summary>
        /// Only prints the address, where the phone opens its web browser at it.
        /// </summary>
        public void Show() { global::Phone.Program.Print("browser: " + (Uri == null ? "" : Uri.OriginalString)); }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public class MediaLibrary : IDisposable
    {
        /// <summary>
        /// Returns nothing and writes the name plus .jpg under the data folder, whereas XNA's
        /// SavePicture returns the Picture it added to the phone's media library.
        /// </summary>
        public void SavePicture(string name, Stream source)
        {
            string dir = Path.Combine(global::Phone.Program.DataDir, "Pictures");
            Directory.CreateDirectory(dir);
            long n;
            using (var file = File.Create(Path.Combine(dir, name + ".jpg"))) { source.CopyTo(file); n = file.Length; }
            global::Phone.Program.Print("pictures: saved " + name + ".jpg (" + n + " bytes)");
        }

        public void Dispose() { }
    }
}
