/*
 * Installer that install tools find through the RunInstaller attribute. Its constructor registers
 * a process installer that runs under LocalSystem and a service installer set to start
 * automatically. Install defers to the base class, which runs the registered installers.
 */
namespace ALTELIO.LScan.VDMService
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration.Install;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.ServiceProcess;

    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        ServiceProcessInstaller _process;
        ServiceInstaller _service;
        private System.ComponentModel.IContainer components;

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        /// <summary>
        /// Launches the service executable with a hidden window and start arguments, then waits for
        /// that process to exit when Start reports that a new process began.
        /// </summary>
        void StartService()
        {
            Process process = new Process();

            if (process != null)
            {
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = "ALTELIO.LScan.VDMService.exe";
                process.StartInfo.Arguments = "start \"L-1 AgileTP VDM\"";

                if (process.Start())
                    process.WaitForExit();
            }
        }


        public ProjectInstaller()
        {
            const string ServiceDescription = "Provides biometric capture functionality for fingerprints";

            InitializeComponent();

            _process = new System.ServiceProcess.ServiceProcessInstaller();
            // LocalSystem needs no user name or password during installation.
            _process.Account = System.ServiceProcess.ServiceAccount.LocalSystem;

            _service = new System.ServiceProcess.ServiceInstaller();
            _service.ServiceName = "ALTELIO.AgileTP.VDM";
            _service.DisplayName = "L-1 AgileTP VDM for Aadhaar";
            _service.Description = ServiceDescription;
            _service.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // Both installers must be in Installers so the base Install processes them.
            Installers.Add(_process);
            Installers.Add(_service);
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
        }
    }
}
