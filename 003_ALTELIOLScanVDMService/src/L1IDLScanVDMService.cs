/*
 * Runs a Windows service whose start creates a background control thread that keeps a VDMManager
 * connected to the device manager. The thread polls every 100 ms. While the manager reports no
 * connection, it alternates between trying a handshake and clearing the started flag, so a lost
 * connection leads to a fresh handshake on a later pass. OnStop and the thread use bExiting as a
 * two-way signal: OnStop sets it to true, and the thread leaves its loop, shuts the manager down
 * if it had started, then sets it back to false, which releases OnStop's wait.
 */
namespace ALTELIO.LScan.VDMService
{
    using System.ComponentModel;
    using System.ServiceProcess;
    using System.Threading;
    using System.Timers;
    
    using com.ALTELIO.VendorDeviceManager.LScan;
    using India.Gov.OBBERIA.EC.Utilities;

    public class L1IDLScanVDMService : System.ServiceProcess.ServiceBase
    {
        const string _TraceCategoryName = "VDM";

        VDMManager vdmMgr;

        /// <summary>
        /// True after a successful handshake; a pass that then finds the manager disconnected
        /// clears it, so the next pass handshakes again.
        /// </summary>
        bool bVDMStarted;
        bool bExiting;

        private System.ComponentModel.IContainer components;

        public L1IDLScanVDMService()
        {
            // This call is required by the Windows.Forms Component Designer.
            InitializeComponent();

            // Assigned after InitializeComponent so it replaces the name set there.
            this.ServiceName = "L-1 AgileTP VDM for Aadhaar";

            vdmMgr = new VDMManager();
        }

        protected override void OnStart(string[] args)
        {
            TraceLogger.Log("===================", _TraceCategoryName, Common.Benchmark.ToString());

            TraceLogger.Log(string.Format("Service Start       {0} v{1}  {2}",
                                           vdmMgr._VDMName, vdmMgr._VDMVersion, vdmMgr._VDMCompanyName),
                                          _TraceCategoryName, Common.Benchmark.ToString());

            // Reset on each start so the loop runs and the first pass attempts a handshake.
            bVDMStarted = false;
            bExiting = false;

            Thread threadLScanControl = new Thread(LScanVDMControlThread);
            threadLScanControl.Name = "LScanVDMControlThread";
            // A background thread does not keep the process alive on its own.
            threadLScanControl.IsBackground = true;
            threadLScanControl.Start();

            TraceLogger.Log(string.Format("Service Started   "),
                                          _TraceCategoryName, Common.Benchmark.ToString());
        }

        protected override void OnStop()
        {
            TraceLogger.Log(string.Format("Service Stop      "),
                                          _TraceCategoryName, Common.Error.ToString());

            bExiting = true;
            // Waits in 100 ms steps for the control thread to clear the flag; only that thread
            // resets it, after any shutdown has finished.
            while (bExiting == true)
                Thread.Sleep(100);

            TraceLogger.Log(string.Format("Service Stopped   "),
                                          _TraceCategoryName, Common.Error.ToString());
        }

        void LScanVDMControlThread()
        {
            while (bExiting == false)
            {
                if (vdmMgr._IsConnectedToDeviceManager == false)
                {
                    if (bVDMStarted == false)
                        bVDMStarted = startLScanVDM();
                    else
                        bVDMStarted = false;
                }

                Thread.Sleep(100);
            }

            // Shutdown is called only when the last handshake succeeded and no disconnected pass
            // has cleared it since.
            if (bVDMStarted)
                vdmMgr.Shutdown();

            bExiting = false;
        }

        /// <summary>
        /// The result depends only on the handshake; the ping follows a successful handshake and
        /// its outcome is not used.
        /// </summary>
        bool startLScanVDM()
        {
            if (vdmMgr.HandshakeWithDeviceManager())
            {
                vdmMgr.PingDeviceManager();

                return true;
            }
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
