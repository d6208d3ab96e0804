using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
namespace Images
{
    public partial class App : Application
    {
        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }
        public App()
        {
            InitializeComponent();
            InitializePhoneApplication();
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // On reactivation the data comes back from the page state, if the state still holds
            // it.
            if (PhoneApplicationService.Current.State.ContainsKey("dataObject"))
            {
                string data = PhoneApplicationService.Current.State["dataObject"] as string;
                DataManager.SetData(data);
            }
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // The data goes both to the transient state and to isolated storage, since a
            // deactivated app can be ended without Closing being raised.
            PhoneApplicationService.Current.State["dataObject"] = DataManager.GetSerializedData();
            SaveDataToIsolatedStorage("myDataFile.txt",DataManager.GetSerializedData());
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            SaveDataToIsolatedStorage("myDataFile.txt", DataManager.GetSerializedData());
        }

        /// <summary>
        /// FileMode.Create replaces any earlier file, so the file holds only the latest data.
        /// </summary>
        private void SaveDataToIsolatedStorage(string isoFileName, string value)
        {
            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            using (IsolatedStorageFileStream isoStream = isoStore.OpenFile(isoFileName, System.IO.FileMode.Create))
            {
                System.IO.StreamWriter writer = new System.IO.StreamWriter(isoStream);
                writer.Write(value);
                writer.Close();
                isoStream.Close();
            }
        }
        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            // The first navigation sets RootVisual, which keeps the splash screen up until the
            // first page is ready.
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame =new PhoneApplicationFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
