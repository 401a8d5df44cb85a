/*
 * Hosts a WPF window that controls a Windows service by name, edits the socket-port and video-size
 * settings in that service's executable configuration, and resets or calibrates the first scanner
 * device found through the TpApi wrapper. Window_Loaded reads the settings, finds the service and
 * starts a background thread. While no operation is running, that thread marshals lookForLScanVDM
 * onto the UI thread once a second. That poll refreshes the ServiceController, tracks
 * Running/Stopped edges in bVdmActive and calls setButtons, which derives every control's enabled
 * state from bVdmActive, the service's presence and the enable flag. Button handlers set
 * bOperationInProgress to hold off both the poll and a window close, and minimizing hides the
 * window to a tray icon that restores it when clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Threading;
using System.Configuration;
using com.ALTELIO.VendorDeviceManager.LScan;
using Microsoft.Win32;
using TPAPI.NetWrapper;
using System.Windows.Markup;

namespace com.ALTELIO.VendorDeviceManager.LScan
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These delegate types let the poll thread and setButtons post work to the UI thread
        /// through Dispatcher.Invoke.
        /// </summary>
        delegate void lookForLScanVDMDelegate();
        delegate void setButtonsDelegate(bool enable);
        VDMManager vdmMgr = new VDMManager();
        private const string VDMname = "L-1 AgileTP VDM";
        /// <summary>
        /// lookForService compares this name with == against each installed service's ServiceName,
        /// so the match is exact and case-sensitive.
        /// </summary>
        private const string VDMSvcName = "ALTELIO.AgileTP.VDM";
        /// <summary>
        /// Only LoadAppSettings sets this field. If opening the file throws, it stays null and
        /// SaveAppSettings writes nothing.
        /// </summary>
        System.Configuration.Configuration cfg;
        /// <summary>
        /// lookForService replaces this on every poll. It is null while no service of that name is
        /// installed, and setButtons then disables every control.
        /// </summary>
        ServiceController vdmService = null;
        
        protected int XmlSocketServerPort;
        protected int VideoSocketServerPort;
        protected int SampleSocketServerPort;
        
        private System.Windows.Forms.NotifyIcon m_notifyIcon;
        private System.Windows.WindowState m_storedWindowState;
        
        // Global variables
        private bool bOperationInProgress = false;
        /// <summary>
        /// Holds the last service state the poll acted on: true after it saw Running, false after
        /// it saw Stopped or found no service.
        /// </summary>
        private bool bVdmActive = false;
        private bool resetting = false;
        /// <summary>
        /// OnClose sets this flag, which ends the poll loop and makes an already queued poll return
        /// early.
        /// </summary>
        private bool bExiting = false;

        /// <summary>
        /// Builds the tray icon but does not make it visible; OnIsVisibleChanged shows it only
        /// while the window is hidden.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            
            // Setup the tray icon
            m_notifyIcon = new System.Windows.Forms.NotifyIcon();
            // While this text is empty, OnStateChanged skips the balloon when the window is
            // minimized.
            m_notifyIcon.BalloonTipText = "";
            m_notifyIcon.BalloonTipTitle = VDMname;
            // The tray icon is built from a pack resource, so a missing Resources/ALTELIO.ico
            // throws here, inside the constructor.
            Stream iconStream = Application.GetResourceStream(new System.Uri("pack://application:,,,/Resources/ALTELIO.ico")).Stream;
            m_notifyIcon.Icon = new System.Drawing.Icon(iconStream);
            m_notifyIcon.Click += new EventHandler(m_notifyIcon_Click);
        }
        /// <summary>
        /// Copies the port and video-size keys from the config file into the controls. A missing
        /// key returns a null Settings entry, and reading its Value throws. The empty catch then
        /// ends the load silently and leaves the remaining controls unchanged.
        /// </summary>
        private void LoadAppSettings()
        {
            try
            {
                String el;

                // Opens the config belonging to the service executable, not this application's
                // own, so edits made here land in that file.
                cfg = ConfigurationManager.OpenExeConfiguration("ALTELIO.LScan.VDMService.exe");
                AppSettingsSection settingsSection = cfg.AppSettings;

                el = settingsSection.Settings["SlapXmlSocketServerPort"].Value;
                this.txtBoxXmlPort.Text = el;
                el = settingsSection.Settings["SlapVideoSocketServerPort"].Value;
                this.txtBoxVideoPort.Text = el;
                el = settingsSection.Settings["SlapSampleSocketServerPort"].Value;
                this.txtBoxSamplePort.Text = el;

                el = settingsSection.Settings["DMSocketPort"].Value;
                this.txtBoxDmPort.Text = el;
                // A non-empty DM port means the option is on, so the checkbox is ticked and the
                // port box enabled.
                if (this.txtBoxDmPort.Text != "")
                {
                    this.chkDm.IsChecked = true;
                    this.txtBoxDmPort.IsEnabled = true;
                }
                el = settingsSection.Settings["SlapVideoSize"].Value;
                // Any value other than exactly small selects the large radio button.
                if (el == "small")
                {
                    this.radioBtnSm.IsChecked = true;
                }
                else
                {
                    this.radioBtnLrg.IsChecked = true;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the controls back into cfg and saves only the modified entries. OnClose and
        /// btnStart_Click both call it; it does nothing when LoadAppSettings never opened the file.
        /// </summary>
        private void SaveAppSettings()
        {
            if (cfg != null)
            {
                AppSettingsSection settingsSection = cfg.AppSettings;
                // A key missing from the file is added, so that its value is saved too.
                foreach (string key in new string[] { "SlapXmlSocketServerPort", "SlapVideoSocketServerPort", "SlapSampleSocketServerPort", "DMSocketPort", "SlapVideoSize" })
                    if (settingsSection.Settings[key] == null)
                        settingsSection.Settings.Add(key, "");
                
                settingsSection.Settings["SlapXmlSocketServerPort"].Value = this.txtBoxXmlPort.Text;
                settingsSection.Settings["SlapVideoSocketServerPort"].Value = this.txtBoxVideoPort.Text;
                settingsSection.Settings["SlapSampleSocketServerPort"].Value = this.txtBoxSamplePort.Text; 

                // An unticked checkbox stores an empty DM port, which LoadAppSettings reads back
                // as unticked, so the option survives a restart.
                if ((bool)this.chkDm.IsChecked)
                {
                    settingsSection.Settings["DMSocketPort"].Value = this.txtBoxDmPort.Text;
                }
                else
                {
                    settingsSection.Settings["DMSocketPort"].Value = "";
                }

                settingsSection.Settings["SlapVideoSize"].Value = ((bool)this.radioBtnSm.IsChecked) ? ("small") : ("large");

                cfg.Save(ConfigurationSaveMode.Modified);
                // Makes the next appSettings read through ConfigurationManager in this process
                // reload the section instead of using a cached copy.
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        /// <summary>
        /// Requests a list sized for one device and reads devCnt back as the number found. Only a
        /// count of exactly one counts as found; any other count becomes
        /// TPAPI_ERROR_NO_FREE_DEVICES. tpDev is assigned only when OpenDevice succeeds, so callers
        /// must check the returned error before using it.
        /// </summary>
        private TpApiError OpenDevice(TpApi tpApi, ref TpApiDevice tpDev)
        {
            uint devCnt = 1;
            TpApiDevice[] devList = new TpApiDevice[devCnt];
            TpApiError tpApiErr;

            tpApiErr = tpApi.TpApi_GetDeviceList(ref devCnt, ref devList);
            if (tpApiErr == TpApiError.TPAPI_NOERROR)
            {
                if (devCnt == 1)
                {
                    tpApiErr = devList[0].OpenDevice();
                    if (tpApiErr == TpApiError.TPAPI_NOERROR)
                    {
                        // Note - only supporting one device at this time
                        tpDev = devList[0];
                    }

                }
                else
                {
                    // No devices were found
                    tpApiErr = TpApiError.TPAPI_ERROR_NO_FREE_DEVICES;
                }
            }
            return tpApiErr;
        }

        /// <summary>
        /// Starts the service only when it is Stopped and leaves other states, such as
        /// StartPending, alone. ServiceController.Start does not wait for Running, so the poll
        /// later picks up the new status.
        /// </summary>
        private void startVDM()
        {
            if (vdmService != null)
            {
                try
                {
                    if (vdmService.Status == ServiceControllerStatus.Stopped)
                    {
                        vdmService.Start();
                    }
                }
                catch (InvalidOperationException)
                {
                    // No rights to control services, or the service is disabled.
                    lblStatus.Content = "VDM Start Failed";
                    // Re-enables the controls here so the user can retry without waiting for the
                    // poll.
                    setButtons(true);
                }
            }
        }

        /// <summary>
        /// Mirrors startVDM: it stops the service only when it is Running, and the poll later picks
        /// up the Stopped status.
        /// </summary>
        private void stopVDM()
        {
            if (vdmService != null)
            {
                try
                {
                    if (vdmService.Status == ServiceControllerStatus.Running)
                    {
                        vdmService.Stop();
                    }
                }
                catch (InvalidOperationException)
                {
                    // No rights to control services.
                    lblStatus.Content = "VDM Stop Failed";
                    setButtons(true);
                }
            }
        }

        /// <summary>
        /// Returns true when every character is a digit or a control character. For example, "8080"
        /// passes, and "80a" fails on the 'a'.
        /// </summary>
        private bool IsTextAllowed(String text)
        {
            return Array.TrueForAll<char>(text.ToCharArray(),
                delegate(char c) { return Char.IsDigit(c) || Char.IsControl(c); });
        }

        /// <summary>
        /// Typed text that fails the check is marked handled, so the text box this handler is
        /// attached to never receives it.
        /// </summary>
        private void PreviewTextInputHandler(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextAllowed(e.Text);
        }

        /// <summary>
        /// Non-string data, or a string with any disallowed character, cancels the whole paste
        /// rather than filtering it.
        /// </summary>
        private void PastingHandler(object sender, DataObjectPastingEventArgs e)
        {

            if (e.DataObject.GetDataPresent(typeof(System.String)))
            {
                String text = (String)e.DataObject.GetData(typeof(System.String));

                if (!IsTextAllowed(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// The controls are disabled before the first service lookup and re-enabled after it. By
        /// then vdmService is set, so setButtons(true) already knows whether the service exists.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadAppSettings(); 
            setButtons(false);

            // See if the VDM Service is running
            lookForService();
            // Will start a worker thread polling for the VDM service and updating the state
            startLookForLScanThread();

            Thread.Sleep(100);
            setButtons(true);
        }

        /// <summary>
        /// A close is refused while a handler is running. Otherwise the method stops the poll loop,
        /// saves the settings and disposes the tray icon; setting the field to null makes
        /// OnStateChanged and OnIsVisibleChanged skip the icon afterwards.
        /// </summary>
        private void OnClose(object sender, System.ComponentModel.CancelEventArgs args)
        {
            if (bOperationInProgress)
            {
                args.Cancel = true;
                return;
            }
            bExiting = true;

            SaveAppSettings();
            
            m_notifyIcon.Dispose();
            m_notifyIcon = null;
        }

        /// <summary>
        /// Minimizing hides the window to the tray. Any other state is stored, so a tray click
        /// restores the window as Normal or Maximized, as it was.
        /// </summary>
        private void OnStateChanged(object sender, EventArgs args)
        {
            if (WindowState == System.Windows.WindowState.Minimized)
            {
                this.Hide();
                if (m_notifyIcon != null && m_notifyIcon.BalloonTipText != "")
                    m_notifyIcon.ShowBalloonTip(2000);
            }
            else
                m_storedWindowState = WindowState;
        }

        /// <summary>
        /// Keeps the tray icon visible exactly while the window is hidden.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            if (m_notifyIcon != null)
                m_notifyIcon.Visible = !this.IsVisible;
        }

        void m_notifyIcon_Click(object sender, EventArgs e)
        {
            Show();
            WindowState = m_storedWindowState;
        }

        /// <summary>
        /// The settings are saved before the start, so the edited ports are on disk by the time the
        /// service launches.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            bOperationInProgress = true;
            setButtons(false);
            SaveAppSettings();
            Cursor saveCursor = this.Cursor;
            this.Cursor = Cursors.Wait;
            lblStatus.Content = "Starting VDM...";
            // Invoke with an empty delegate at Render priority first lets queued work up to that
            // priority run. The new status text is therefore drawn before the blocking call on the
            // UI thread.
            lblStatus.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);

            startVDM();

            this.Cursor = saveCursor;
            
            // Unless the start failed at once, buttons stay disabled afterwards; the poller
            // re-enables them once the status reaches Running, or finds the service still stopped.
            bOperationInProgress = false;
        }

        private void btnShutdown_Click(object sender, RoutedEventArgs e)
        {
            bOperationInProgress = true;
            
            setButtons(false);
            lblStatus.Content = "Stopping VDM Service...";
            lblStatus.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
            stopVDM();

            // Unless the stop failed at once, the buttons come back only when the poller sees the
            // service Stopped.
            bOperationInProgress = false;
        }

        /// <summary>
        /// Runs entirely on the UI thread, so the window does not respond during CalibrateScanner.
        /// bOperationInProgress stops the poll thread from queuing its check meanwhile.
        /// </summary>
        private void btnCalibrate_Click(object sender, RoutedEventArgs e)
        {
            TpApiError tpApiErr = TpApiError.TPAPI_NOERROR;
            // msgBoxResult starts as OK, so an error from InitializeApi or OpenDevice still
            // reaches the error label. Only Cancel at the prompt leaves "Operation Aborted" in
            // place.
            MessageBoxResult msgBoxResult = MessageBoxResult.OK;

            bOperationInProgress = true;
            lblStatus.Content = "";
            setButtons(false);

            TpApi tpApi = new TpApi();
            tpApiErr = tpApi.TpApi_InitializeApi();
            if (tpApiErr == TpApiError.TPAPI_NOERROR)
            {
                TpApiDevice tpDevice = null;
                tpApiErr = OpenDevice(tpApi, ref tpDevice);
                if (tpApiErr == TpApiError.TPAPI_NOERROR)
                {
                    msgBoxResult = System.Windows.MessageBox.Show("Thoroughly clean and cover the scanner platen.   ", "Capture Reference Images", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk);
                    if (msgBoxResult == MessageBoxResult.OK)
                    {
                        lblStatus.Content = "Capturing Reference Images...";
                        lblStatus.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
                        Cursor saveCursor = this.Cursor;
                        this.Cursor = Cursors.Wait;
                        tpApiErr = tpDevice.CalibrateScanner(TpApiDevice.eCaptureType.CT_Direct);
                        this.Cursor = saveCursor;
                    }
                    else
                    {
                        lblStatus.Content = "Operation Aborted";
                    }
                    // The device is closed whether calibration ran or the prompt was cancelled.
                    tpDevice.CloseDevice();

                }

            }

            // For example, an open failure leaves msgBoxResult at OK, and the label shows
            // "TPAPI_ERROR_NO_FREE_DEVICES Error".
            if (msgBoxResult == MessageBoxResult.OK)
            {
                if (tpApiErr == TpApiError.TPAPI_NOERROR)
                {
                    lblStatus.Content = "Operation Successful";
                }
                else
                {
                    lblStatus.Content = tpApiErr.ToString() + " Error";
                }
            }
            // TerminateAPI is called on every path, including when InitializeApi returned an
            // error.
            tpApi.TpApi_TerminateAPI();

            bOperationInProgress = false;
            setButtons(true);
        }

        /// <summary>
        /// Same sequence as calibration without the prompt. An initialize, open or reset failure is
        /// shown as the error's enum name followed by " Error".
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            TpApiError tpApiErr = TpApiError.TPAPI_NOERROR;
            Cursor saveCursor = this.Cursor;

            bOperationInProgress = true;
            setButtons(false);
            lblStatus.Content = "";

            TpApi tpApi = new TpApi();
            tpApiErr = tpApi.TpApi_InitializeApi();
            if (tpApiErr == TpApiError.TPAPI_NOERROR)
            {
                TpApiDevice tpDevice = null;
                tpApiErr = OpenDevice(tpApi, ref tpDevice);
                if (tpApiErr == TpApiError.TPAPI_NOERROR)
                {
                    lblStatus.Content = "Resetting Device...";
                    lblStatus.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
                    this.Cursor = Cursors.Wait;
                    tpApiErr = tpDevice.ResetDevice();
                    tpDevice.CloseDevice();
                }
            }
            tpApi.TpApi_TerminateAPI();

            if (tpApiErr == TpApiError.TPAPI_NOERROR)
            {
                lblStatus.Content = "Device Reset Successful";
            }
            else
            {
                lblStatus.Content = tpApiErr.ToString() + " Error";
            }
            setButtons(true);

            bOperationInProgress = false;
            this.Cursor = saveCursor;
        }

        /// <summary>
        /// Ticking the checkbox enables the DM port box and moves focus into it; unticking only
        /// disables the box.
        /// </summary>
        private void chkDm_Clicked(object sender, RoutedEventArgs e)
        {
            this.txtBoxDmPort.IsEnabled = (bool)this.chkDm.IsChecked;
            if (this.txtBoxDmPort.IsEnabled)
                txtBoxDmPort.Focus();
        }

        // Attempt to find the VDM service, see if it is running and update the UI based it its status
        private void startLookForLScanThread()
        {
            // Kick-start a worker thread
            Thread LookForLScanInstance = new Thread(lookForLScanThread);
            LookForLScanInstance.Name = "LookForLScanThread";
            // A background thread does not keep the process alive once the window has closed, even
            // mid-sleep.
            LookForLScanInstance.IsBackground = true;
            LookForLScanInstance.Start();
        }

        /// <summary>
        /// Each second, unless a handler is running, this method runs lookForLScanVDM on the UI
        /// thread. Dispatcher.Invoke blocks this thread until the poll returns, and the loop ends
        /// on the first check after OnClose sets bExiting.
        /// </summary>
        private void lookForLScanThread()
        {
            while (!bExiting)
            {
                if (!bOperationInProgress)
                {
                    this.Dispatcher.Invoke(new lookForLScanVDMDelegate(lookForLScanVDM));
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Scans all installed services for an exact name match; the first match wins, and null is
        /// stored when there is none. GetServices builds new controller objects on each call, so
        /// whenever a service is found the references differ and vdmService gets a fresh controller
        /// with current status.
        /// </summary>
        private void lookForService()
        {
            // Found in .NET Library - no Process.GetProcessByName equivalent method so have to do look the process up this way
            ServiceController[] sc = ServiceController.GetServices();
            ServiceController foundservice = null;
            for (int i = 0; i < sc.GetLength(0); ++i)
            {
                if (sc[i] != null)
                {
                    if (sc[i].ServiceName == VDMSvcName)
                    {
                        foundservice = sc[i];
                        break;
                    }
                }
            }
            if (foundservice != vdmService)
            {
                // there has been a change - set it either way
                vdmService = foundservice;
            }
        }

        private void lookForLScanVDM()
        {
            // A poll queued before the window closed finds the tray icon gone, and does nothing.
            if (bExiting)
                return;

            // Look to see if the service is avaialble and/or running
            lookForService();

            if (vdmService != null)
            {
                // bVdmActive records the last reported state, so the label and buttons update only
                // on a Running/Stopped edge, or when a start left the service stopped with the
                // buttons disabled, not on every poll.
                if ((vdmService.Status == ServiceControllerStatus.Running) && (bVdmActive == false))
                {
                    // For example, after Start the buttons are disabled and bVdmActive is false.
                    // Polls during StartPending change nothing, and the first poll that sees
                    // Running enables only Shutdown through setButtons.
                    bVdmActive = true;
                    lblStatus.Content = "VDM Started";
                    lblStatus.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
                    setButtons(true);
                }
                else if ((vdmService.Status == ServiceControllerStatus.Stopped) && ((bVdmActive == true) || (btnStart.IsEnabled == false)))
                {
                    // This branch also catches a start that ended Stopped: Start is still
                    // disabled, so the buttons come back even without a Running edge.
                    bVdmActive = false;
                    lblStatus.Content = "VDM Stopped";
                    lblStatus.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
                    setButtons(true);
                }
            }
            else
            {
                // When the service has vanished, both flags are cleared, and the next setButtons
                // call disables every control because vdmService is null.
                resetting = false;
                bVdmActive = false;
            }

            if (resetting)
            {
                if ((vdmService != null) && (bVdmActive == false))
                {
                    resetting = false;
                    
                    // RaiseEvent runs btnStart_Click synchronously here on the UI thread, inside
                    // the poll.
                    btnStart.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            }
        }

        /// <summary>
        /// Can be called from any thread: off the UI thread, it re-invokes itself there
        /// synchronously. Every control except Shutdown needs the service present, not active, and
        /// enable true; Shutdown needs the service active. For example, with the service present
        /// and stopped and enable true, Start, Reset, Calibrate and both group boxes are on and
        /// Shutdown is off.
        /// </summary>
        private void setButtons(bool enable)
        {
            if (!this.Dispatcher.CheckAccess()) 
            {
                this.Dispatcher.Invoke(new setButtonsDelegate(setButtons), enable);
                return;
            }

            btnStart.IsEnabled = !bVdmActive && enable && (vdmService != null);
            btnShutdown.IsEnabled = bVdmActive && enable && (vdmService != null);
            btnReset.IsEnabled = !bVdmActive && enable && (vdmService != null);
            btnCalibrate.IsEnabled = !bVdmActive && enable && (vdmService != null);
            grpBoxPorts.IsEnabled = !bVdmActive && enable && (vdmService != null);
            grpBoxVidSz.IsEnabled = !bVdmActive && enable && (vdmService != null);
            // The tray tooltip follows bVdmActive, so it changes only when setButtons runs after a
            // state edge.
            if (bVdmActive)
                m_notifyIcon.Text = "L-1 AgileTP VDM\n    -- Started --";
            else
                m_notifyIcon.Text = "L-1 AgileTP VDM\n    -- Stopped --";
            lblStatus.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }

        /// <summary>
        /// A shared no-op. The Render-priority Invoke calls run it only so that the dispatcher
        /// first processes the work queued ahead of it.
        /// </summary>
        static Action EmptyDelegate = delegate() { };
    }
}
