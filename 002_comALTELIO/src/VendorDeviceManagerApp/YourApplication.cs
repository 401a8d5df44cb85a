using System;
using System.Windows;

namespace com.ALTELIO.VendorDeviceManagerApp
{
    /// <summary>
    /// Application subclass that overrides the OnStartup method to 
    /// open the main window.
    /// </summary>
    public class YourApplication : Application
    {
        /// <summary>
        /// Create the main window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Call the OnStartup event on our base class.
            base.OnStartup(e);

            // The code in the new section to show the window and activate the application.
            StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        }

        /// <summary>
        /// Brings the existing main window to the foreground; MainWindow is null until the
        /// StartupUri window has been created.
        /// </summary>
        public void Activate()
        {
            MainWindow.Activate();
        }
    }
}
