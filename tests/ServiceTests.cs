/*
 * Tests the service end to end and VDMManager on its own, against a local Device Manager server
 * that records every request it receives with its type and arrival time. The end-to-end tests copy
 * the built service into a new temp folder, rewrite the port settings in its config, start it
 * under mono-service with a lock file, and stop it with SIGTERM sent to the pid in that file. The
 * other tests run VDMManager inside a separate app domain whose config has the given appSettings
 * changed. Each test uses its own fixed loopback ports, and the tests wait on results by polling
 * with WaitFor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ALTELIO.LScan.VDMService;
using com.ALTELIO.VendorDeviceManager.LScan;
using DeviceManager;
using India.Gov.OBBERIA.EC.Messages;
using Xunit;

namespace VendorDeviceManager.Tests
{
    /// <summary>
    /// The service as its users run it: mono-service on the built exe and its config, against
    /// the Device Manager stand-in (jobs 1, 7 and 8), and VDMManager's rules.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Holds every request seen by any server started through StartDeviceManager, with its type
        /// and local arrival time. Server events arrive on other threads, so every read and write
        /// takes a lock on this list.
        /// </summary>
        readonly List<Tuple<MessageType, DateTime, DeviceManagerEventRequest>> _Requests = new List<Tuple<MessageType, DateTime, DeviceManagerEventRequest>>();
        /// <summary>
        /// Counts the links that the servers saw closed. It is written from server threads with
        /// Interlocked and polled from the test thread.
        /// </summary>
        int _LinksClosed;

        DeviceManagerServer StartDeviceManager(int port, int heartBeat)
        {
            // HeartBeat is handed to the server, and Job1 checks that pings follow it: with 1, the
            // gap between pings must fall between 700 and 1900 ms.
            DeviceManagerServer server = new DeviceManagerServer(port) { HeartBeat = heartBeat };
            server.OnRequest += (type, request) => { lock (_Requests) _Requests.Add(Tuple.Create(type, DateTime.Now, request)); };
            server.OnLinkClosed += () => Interlocked.Increment(ref _LinksClosed);
            server.Start();
            return server;
        }

        List<DateTime> Seen(MessageType type)
        {
            // Copies the times out while holding the lock, so callers can count and index them
            // while the servers keep adding.
            lock (_Requests)
                return _Requests.Where(r => r.Item1 == type).Select(r => r.Item2).ToList();
        }

        /// <summary>
        /// Copies the built service with its config, pointed at the DM's port and its own socket
        /// ports, and starts it under mono-service; returns its lock file.
        /// </summary>
        static string StartService(int dmPort)
        {
            // A new GUID-named folder for each run keeps files from earlier runs out of the way.
            string dir = Path.Combine(Path.GetTempPath(), "vdm-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The exe is copied with these libraries beside it, so the service loads them from the
            // temp folder.
            foreach (string file in new[] { "ALTELIO.LScan.VDMService.exe", "com.ALTELIO.VendorDeviceManager.dll", "India.Gov.OBBERIA.EC.dll", "TPAPI.NetWrapper.dll", "libTPAPI.so" })
                File.Copy(Path.Combine(bin, file), Path.Combine(dir, file));

            XDocument config = XDocument.Load(Path.Combine(bin, "ALTELIO.LScan.VDMService.exe.config"));
            Dictionary<string, int> ports = new Dictionary<string, int>
            {
                { "DMSocketPort", dmPort }, { "SlapXmlSocketServerPort", dmPort + 1 },
                { "SlapVideoSocketServerPort", dmPort + 2 }, { "SlapSampleSocketServerPort", dmPort + 3 }
            };
            // Only add elements whose key is in the map are rewritten; every other setting keeps
            // its built value.
            foreach (XElement setting in config.Descendants("add").Where(a => a.Attribute("key") != null && ports.ContainsKey((string)a.Attribute("key"))))
                setting.SetAttributeValue("value", ports[(string)setting.Attribute("key")]);
            config.Save(Path.Combine(dir, "ALTELIO.LScan.VDMService.exe.config"));

            string lockFile = Path.Combine(dir, "vdm.lock");
            // -l names the file that mono-service writes the pid to, and -d sets the working
            // folder. mono-service puts the service in the background, so WaitForExit returns once
            // the launcher exits.
            Process.Start(new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + dir + " ALTELIO.LScan.VDMService.exe")
            {
                WorkingDirectory = dir,
                UseShellExecute = false
            }).WaitForExit();
            return lockFile;
        }

        /// <summary>
        /// SIGTERM to the pid in the lock file, as the service is stopped; waits for the process to end.
        /// </summary>
        static void StopService(string lockFile)
        {
            // The lock file holds the pid as text, and Trim removes any trailing newline before
            // parsing.
            int pid = Convert.ToInt32(File.ReadAllText(lockFile).Trim());
            Process.Start("kill", "-TERM " + pid).WaitForExit();
            // The process has ended once its /proc entry is gone, a check that only works where
            // procfs is mounted.
            Assert.True(TestSupport.WaitFor(() => !Directory.Exists("/proc/" + pid), 15000));
        }

        [Fact]
        public void Job1_StartHandshakesPingsAtTheDmIntervalAndHandshakesAgainAfterTheLinkDrops()
        {
            DeviceManagerServer deviceManager = StartDeviceManager(4450, 1);
            string lockFile = StartService(4450);
            try
            {
                // Three pings within 15 seconds require the heartbeat of 1 set above.
                Assert.True(TestSupport.WaitFor(() => Seen(MessageType.PingControl).Count >= 3, 15000));
                // By the third ping there must have been exactly one handshake.
                Assert.Single(Seen(MessageType.DeviceManagerEvent));
                List<DateTime> pings = Seen(MessageType.PingControl);
                // Measures the gap between the second and third pings rather than the first gap.
                Assert.InRange((pings[2] - pings[1]).TotalMilliseconds, 700, 1900);

                // The DM goes away and comes back: the service hand-shakes again and tells of its
                // scanner again.
                deviceManager.Stop();
                // The new server listens on the same port while _Requests still holds the first
                // run's entries, so counts of 2 mean one new handshake and one new arrival.
                deviceManager = StartDeviceManager(4450, 1);
                Assert.True(TestSupport.WaitFor(() => Seen(MessageType.DeviceManagerEvent).Count == 2, 15000));
                Assert.True(TestSupport.WaitFor(() => Seen(MessageType.DeviceArrival).Count == 2, 5000));
            }
            finally
            {
                // These calls run in finally so that a failed assertion does not leave the service
                // process running; deviceManager may by then be the second server.
                StopService(lockFile);
                deviceManager.Stop();
            }
        }

        [Fact]
        public void Job7_StopShutsTheScannerTellsTheRemovalAndClosesTheLink()
        {
            DeviceManagerServer deviceManager = StartDeviceManager(4454, 30);
            try
            {
                string lockFile = StartService(4454);
                Assert.True(TestSupport.WaitFor(() => Seen(MessageType.DeviceArrival).Count == 1, 15000));
                // StopService returns only after the process has exited, so the removal request
                // must already have been recorded.
                StopService(lockFile);

                // Single fails if the service sent no removal or sent more than one.
                DeviceManagerEventRequest removal = _Requests.Single(r => r.Item1 == MessageType.DeviceRemoval).Item3;
                Assert.Equal("SS-0001234", removal.Removal.SerialNumber);
                Assert.Equal("127.0.0.1:4455", removal.Removal.DeviceUri);
                Assert.True(TestSupport.WaitFor(() => _LinksClosed == 1, 5000));
                // After the stop, the XML socket port (DM port plus one) must refuse connections.
                Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient("127.0.0.1", 4455));
            }
            finally
            {
                deviceManager.Stop();
            }
        }

        [Fact]
        public void Job8_InstallerSetsUpTheServiceToStartAutomaticallyAsLocalSystem()
        {
            // As installutil does: the assembly's RunInstaller class, installed.
            Type type = typeof(L1IDLScanVDMService).Assembly.GetTypes().Single(
                t => t.GetCustomAttributes(typeof(System.ComponentModel.RunInstallerAttribute), false).Length > 0);
            // The installer is built and installed with an empty context and an empty state
            // dictionary, and its child installers are then checked.
            Installer project = (Installer)Activator.CreateInstance(type);
            project.Context = new InstallContext();
            project.Install(new Hashtable());

            ServiceProcessInstaller process = project.Installers.OfType<ServiceProcessInstaller>().Single();
            ServiceInstaller service = project.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(ServiceAccount.LocalSystem, process.Account);
            Assert.Equal("ALTELIO.AgileTP.VDM", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }

        /// <summary>
        /// In an app domain whose config sets DMSocketPort: hand-shakes with a Device Manager on
        /// the port in the domain's data "DMPort" and keeps whether it succeeded in "Handshake".
        /// </summary>
        static bool Handshakes(string dmSocketPort, int dmPort)
        {
            // The action is empty because the domain is only needed for its config, with SLAP
            // initialisation turned off; the work runs in DoCallBack below.
            AppDomain domain = TestSupport.RunWithSettings(() => { }, "DMSocketPort", dmSocketPort, "InitializeSlap", "false");
            // A lambda that captured locals would need its closure to cross into the other domain,
            // so the port goes in through domain data and the result comes back the same way.
            domain.SetData("DMPort", dmPort);
            domain.DoCallBack(() =>
            {
                DeviceManagerServer server = new DeviceManagerServer((int)AppDomain.CurrentDomain.GetData("DMPort"));
                server.Start();
                try
                {
                    AppDomain.CurrentDomain.SetData("Handshake", new VDMManager().HandshakeWithDeviceManager());
                }
                finally
                {
                    // The server is stopped in finally, which frees its port for the next call.
                    server.Stop();
                }
            });
            return (bool)domain.GetData("Handshake");
        }

        [Fact]
        public void DmSocketPortGivesOnePortOrTheDefaultTen()
        {
            // A numeric DMSocketPort is the only port tried, so a server on 4459 is not found. An
            // empty, zero or unparsable value falls back to a default list that reaches servers on
            // 4405, 4410 and 4401.
            Assert.True(Handshakes("4458", 4458));
            Assert.False(Handshakes("4458", 4459));
            Assert.True(Handshakes("", 4405));
            Assert.True(Handshakes("0", 4410));
            Assert.True(Handshakes("not a number", 4401));
        }

        [Fact]
        public void HandshakeUnansweredOrAnsweredWithoutConnectResponseIsRefused()
        {
            TestSupport.RunWithSettings(() =>
            {
                // With AnswerConnect false, the server takes the request but sends no connect
                // response. The handshake must fail and leave no slap device set.
                DeviceManagerServer server = new DeviceManagerServer(4456) { AnswerConnect = false };
                server.Start();
                try
                {
                    VDMManager manager = new VDMManager();
                    Assert.False(manager.HandshakeWithDeviceManager());
                    Assert.Null(VDMManager.SlapDevice);
                }
                finally
                {
                    server.Stop();
                }

                // A listener on the port that takes the request and never answers.
                TcpListener silent = new TcpListener(IPAddress.Loopback, 4456);
                silent.Start();
                try
                {
                    Task<bool> handshake = Task.Run(() => new VDMManager().HandshakeWithDeviceManager());
                    // The handshake must give up on its own within 60 seconds and report failure.
                    Assert.True(handshake.Wait(60000));
                    Assert.False(handshake.Result);
                }
                finally
                {
                    silent.Stop();
                }
            }, "DMSocketPort", "4456", "InitializeSlap", "false");
        }

        [Fact]
        public void ASecondManagerTellsTheDeviceOfTheFirstOverItsOwnLink()
        {
            TestSupport.RunWithSettings(() =>
            {
                DeviceManagerServer first = new DeviceManagerServer(4460);
                first.Start();
                VDMManager manager = new VDMManager();
                Assert.True(manager.HandshakeWithDeviceManager());
                // The first manager has hand-shaken and now loses its server, but it keeps its
                // device.
                first.Stop();

                int arrivals = 0;
                DeviceManagerServer second = new DeviceManagerServer(4460);
                second.OnRequest += (type, request) => { if (type == MessageType.DeviceArrival) Interlocked.Increment(ref arrivals); };
                second.Start();
                try
                {
                    // A second manager hand-shaking with a new server must cause exactly one
                    // device arrival, the first manager's device, sent over the new link.
                    Assert.True(new VDMManager().HandshakeWithDeviceManager());
                    Assert.True(TestSupport.WaitFor(() => arrivals == 1, 5000));
                }
                finally
                {
                    second.Stop();
                    // The first manager is shut down only after the second server has stopped.
                    manager.Shutdown();
                }
            }, "DMSocketPort", "4460", "SlapXmlSocketServerPort", "4445", "SlapVideoSocketServerPort", "4446", "SlapSampleSocketServerPort", "4447");
        }

        [Fact]
        public void PingAnsweredWithFailureDropsTheConnection()
        {
            TestSupport.RunWithSettings(() =>
            {
                // A heartbeat of 1 with Failure as the ping answer means that one ping should be
                // enough to drop the link.
                DeviceManagerServer server = new DeviceManagerServer(4457) { HeartBeat = 1, PingReturn = ReturnValueCode.Failure };
                server.Start();
                try
                {
                    VDMManager manager = new VDMManager();
                    Assert.True(manager.HandshakeWithDeviceManager());
                    manager.PingDeviceManager();
                    // The connected flag is read straight from the manager and must turn false
                    // within three seconds of the failed ping.
                    Assert.True(TestSupport.WaitFor(() => !manager._IsConnectedToDeviceManager, 3000));
                }
                finally
                {
                    server.Stop();
                }
            }, "DMSocketPort", "4457", "InitializeSlap", "false");
        }
    }
}
