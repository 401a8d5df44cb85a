/*
 * Entry point that passes a single L1IDLScanVDMService instance to ServiceBase.Run, which blocks
 * while the service control manager calls its OnStart and OnStop.
 */
namespace ALTELIO.LScan.VDMService
{
    using System.Configuration.Install;
    using System.ServiceProcess;

    using com.ALTELIO.VendorDeviceManager.LScan;
    using India.Gov.OBBERIA.EC.Utilities;

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new L1IDLScanVDMService()
			};

            ServiceBase.Run(ServicesToRun);
        }
    }
}
