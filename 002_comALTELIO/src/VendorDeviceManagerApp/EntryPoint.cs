using System;

namespace com.ALTELIO.VendorDeviceManagerApp
{
    /// <summary>
    /// This class provides the application entry point.
    /// </summary>
    public class EntryPoint
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Startup goes through SingleInstanceManager rather than YourApplication directly;
            // STAThread on Main is required because WPF windows must be created on a
            // single-threaded apartment thread.
            SingleInstanceManager manager = new SingleInstanceManager();
            manager.Run(args);
        }
    }
}
