using System;
using Microsoft.VisualBasic.ApplicationServices;

namespace com.ALTELIO.VendorDeviceManagerApp
{
    /// <summary>
    /// Keeps the settings window to one instance: the first start runs the WPF application, a
    /// later start only activates the first one's window.
    /// </summary>
    public class SingleInstanceManager : WindowsFormsApplicationBase
    {
        private YourApplication _Application;

        public SingleInstanceManager()
        {
            IsSingleInstance = true;
        }

        protected override bool OnStartup(StartupEventArgs eventArgs)
        {
            // Runs the WPF application on this thread until its window closes.
            _Application = new YourApplication();
            _Application.Run();
            return false;
        }

        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
        {
            base.OnStartupNextInstance(eventArgs);
            _Application.Activate();
        }
    }
}
