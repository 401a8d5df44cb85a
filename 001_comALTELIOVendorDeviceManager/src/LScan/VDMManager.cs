/*
 * Connects this vendor process to a Device Manager over a socket agent, keeps that link alive and
 * relays a single slap-scanner device's arrival and removal events over it.
 * HandshakeWithDeviceManager tries a sequence of addresses; each attempt builds a new agent, sends
 * a handshake on a pool thread and blocks on an event until the reply, a send failure or a
 * timeout. After a successful handshake the static device is either created or re-bound to this
 * manager. PingDeviceManager then starts a heartbeat loop whose interval comes from the handshake
 * reply. Response handlers and failed pings clear the shared connected flag, which callers poll to
 * decide whether to handshake again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Diagnostics;
using India.Gov.OBBERIA.EC.Messages;
using India.Gov.OBBERIA.EC.Utilities;
using India.Gov.OBBERIA.EC.SocketAgents;
using com.ALTELIO.VendorDeviceManager;       

namespace com.ALTELIO.VendorDeviceManager.LScan 
{
    /// <summary>
    /// This class connects to DM and receives commands
    /// pertaining to slap scanner and performs tasks
    /// related to scanner commands    
    /// </summary>
    public class VDMManager
    {
        private const string _TraceCategoryName = "VDM";
        /// <summary>
        /// Milliseconds to wait for the Device Manager's answer to a handshake.
        /// </summary>
        private const int _HandshakeTimeout = 3000;
                
        /// <summary>
        /// Filled from the running process in the constructor; the name, version and company are
        /// sent in the handshake, and the name is also stamped on pings and device arrivals.
        /// </summary>
        public string _VDMName;
        public string _VDMVersion;
        public string _VDMCompanyName;

        /// <summary>
        /// Static, so one device object is shared by every manager instance and survives
        /// reconnects.
        /// </summary>
        private static LScanDeviceObject l;
        /// <summary>
        /// Null until StartDeviceObjects creates the device, and only when the InitializeSlap
        /// setting is true; HandshakeWithDeviceManager branches on this to decide between creating
        /// the device and re-binding it.
        /// </summary>
        public static LScanDeviceObject SlapDevice
        {
            get { return l; }
            set { l = value; }
        }
        /// <summary>
        /// The manager whose handlers the static device raises its arrival and removal requests to.
        /// </summary>
        private static VDMManager _SlapDeviceManager;

        /// <summary>
        /// Created unsignalled; ConnectWithDeviceManager resets it before each handshake, and
        /// either the handshake response handler or the handshake send-failure path sets it to
        /// release the waiting thread.
        /// </summary>
        private ManualResetEvent _ThreadNotifyingEvent = new ManualResetEvent(false);
        /// <summary>
        /// Replaced on every connection attempt; the ping loop compares against it to notice that a
        /// newer link has taken over.
        /// </summary>
        private DeviceManagerSocketAgent _DMSocketAgent = null;
        public bool _IsConnectedToDeviceManager = false;
        /// <summary>
        /// Set by Shutdown and cleared by PingDeviceManager; the ping loop reads it only at the top
        /// of each pass.
        /// </summary>
        private bool _Shutdown = false;
       
        /// <summary>
        /// Seconds between pings; overwritten by the HeartBeat value of each successful handshake
        /// reply. The default 30 gives a 30000 ms sleep.
        /// </summary>
        private int _PingInterval = 30;
        /// <summary>
        /// Static, and reassigned by every constructor call; it is the fallback port list used by
        /// GetPortNumbers.
        /// </summary>
        private static int[] _PortNumbers = null;

        /// <summary>
        /// Default constructor
        /// </summary>
        public VDMManager()
        {
            // Ten candidate ports, 4401 through 4410, used when no single port is configured.
            _PortNumbers = new int[10] { 4401, 4402, 4403, 4404, 4405, 4406, 4407, 4408, 4409, 4410 };

            Process CurrentProcess = Process.GetCurrentProcess();            
            _VDMName = CurrentProcess.ProcessName;
            // MainModule is read from the current process, so these values come from the host
            // executable's file version resource.
            _VDMVersion = CurrentProcess.MainModule.FileVersionInfo.FileVersion;
            _VDMCompanyName = CurrentProcess.MainModule.FileVersionInfo.CompanyName;
        }

        private void ConnectWithDeviceManager(System.Net.IPAddress ipAddr)
        {
            TraceLogger.Log("DM Connect          on ipAddr=" + ipAddr.ToString(), _TraceCategoryName, "DM Connect");        
            // Skips the attempt entirely when the address is 0.0.0.0.
            if (!ipAddr.Equals(new IPAddress(0)))
            {
                // The previous link is closed before the new agent is built, so at most one agent
                // is held by this manager.
                if (_DMSocketAgent != null)
                    _DMSocketAgent.Disconnect();
                // The agent is given the whole port list from GetPortNumbers, for example ten
                // ports when DMSocketPort is unset, or only 4405 when it is "4405".
                _DMSocketAgent = new DeviceManagerSocketAgent(ipAddr.ToString(), GetPortNumbers());               
                // Only the handshake handler is wired at this point; the device arrival, removal
                // and ping handlers are added later by HandshakeWithDeviceManager,
                // StartDeviceObjects and PingDeviceManager.
                _DMSocketAgent.OnHandshakeEventResponse += new Delegates.DeviceManagerEventResponseHandler(DMSocketAgent_OnHandshakeEventResponse);                
                
                // Reset must come before queuing the send; otherwise a set left over from an
                // earlier attempt would let WaitOne return at once.
                _ThreadNotifyingEvent.Reset();
                ThreadPool.QueueUserWorkItem(new WaitCallback(SendHandshakeSignal));
                // Blocks until the handshake callback or the send failure path sets the event; if
                // the send succeeds but no reply comes in time, the unanswered link is closed.
                if (!_ThreadNotifyingEvent.WaitOne(_HandshakeTimeout))
                    _DMSocketAgent.Disconnect();
            }    
            
            // The flag is not cleared at the start of this method, so it reflects whatever the
            // last handshake reply, send failure or response handler left in it.
            if (_IsConnectedToDeviceManager == false)
                TraceLogger.Log("DM Connect          FAILED", _TraceCategoryName, "DM Connect");
        }

        /// <summary>
        /// Tries the loopback address first, then the first address DNS returns for LocalHost, then
        /// every local TCP listener on a candidate port. Each later step runs only while the flag
        /// is still false, so the first successful handshake ends the search.
        /// </summary>
        public bool HandshakeWithDeviceManager()
        {
            if (_IsConnectedToDeviceManager == false)
                ConnectWithDeviceManager(IPAddress.Loopback);
            if (_IsConnectedToDeviceManager == false)
                ConnectWithDeviceManager(Dns.GetHostEntry("LocalHost").AddressList[0]);            
            if (_IsConnectedToDeviceManager == false)
            {
                IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                // Each listener's own address is tried, so a Device Manager bound to a
                // non-loopback local interface can still be found.
                IPEndPoint[] tcpConnections = ipGlobalProperties.GetActiveTcpListeners();
                foreach (IPEndPoint connection in tcpConnections)
                {
                    if (GetPortNumbers().Contains(connection.Port))
                    {
                        ConnectWithDeviceManager(connection.Address);
                        if (_IsConnectedToDeviceManager == true)
                        {
                            break;
                        }
                    }
                }
            }
            
            if (_IsConnectedToDeviceManager == true)
            {                
                // On the first successful handshake the device is created. On later handshakes the
                // existing device is kept and only its event wiring moves to the new agent and to
                // this manager.
                if (SlapDevice == null)
                    StartDeviceObjects();
                else
                {                    
                    // The new agent has none of the earlier agent's handlers, so the response
                    // handlers must be added again here.
                    _DMSocketAgent.OnDeviceArrivalEventResponse += new Delegates.DeviceManagerEventResponseHandler(DMSocketAgent_OnDeviceArrivalEventResponse);
                    _DMSocketAgent.OnDeviceRemovalEventResponse += new Delegates.DeviceManagerEventResponseHandler(DMSocketAgent_OnDeviceRemovalEventResponse);
                    // The device's requests move from the manager that last took them to this one,
                    // so they go out on this manager's link.
                    if (_SlapDeviceManager != null)
                    {
                        // Removal with a freshly built delegate works because C# delegates compare
                        // equal when their target object and method match, so the earlier
                        // manager's handlers are actually detached.
                        SlapDevice.OnDeviceArrivalEventRequest -= new DeviceArrivalEventRequestHandler(_SlapDeviceManager.SlapDevice_OnDeviceArrivalEventRequest);
                        SlapDevice.OnDeviceRemovalEventRequest -= new DeviceRemovalEventRequestHandler(_SlapDeviceManager.SlapDevice_OnDeviceRemovalEventRequest);
                    }
                    SlapDevice.OnDeviceArrivalEventRequest += new DeviceArrivalEventRequestHandler(SlapDevice_OnDeviceArrivalEventRequest);
                    SlapDevice.OnDeviceRemovalEventRequest += new DeviceRemovalEventRequestHandler(SlapDevice_OnDeviceRemovalEventRequest);
                    _SlapDeviceManager = this;
                    // Re-announces the already initialized device so the Device Manager on the new
                    // link learns of it again.
                    SlapDevice.DeviceArrival();
                }
            }                        
            return _IsConnectedToDeviceManager;
        }

        /// <summary>
        /// Requires a completed handshake, since it uses the current agent directly. Each call adds
        /// another ping handler to that agent and starts another loop; a loop tied to an older
        /// agent exits on its next pass.
        /// </summary>
        public void PingDeviceManager()
        {
            _Shutdown = false;
            _DMSocketAgent.OnPingEventResponse += new Delegates.DeviceManagerEventResponseHandler(DMSocketAgent_OnPingEventResponse);
            ThreadPool.QueueUserWorkItem(new WaitCallback(SendPingSignal));            
        }

        /// <summary>
        /// Initializes the device object and subscribes to its events.
        /// </summary>
        public void StartDeviceObjects()
        {
            // Wires the responses of the current agent before the device is initialized, because
            // Initialize may raise an arrival that is sent at once.
            _DMSocketAgent.OnDeviceArrivalEventResponse += new Delegates.DeviceManagerEventResponseHandler(DMSocketAgent_OnDeviceArrivalEventResponse);
            _DMSocketAgent.OnDeviceRemovalEventResponse += new Delegates.DeviceManagerEventResponseHandler(DMSocketAgent_OnDeviceRemovalEventResponse);

            // Convert.ToBoolean returns false for a missing setting and throws for text other than
            // true or false, ignoring case.
            if (System.Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["InitializeSlap"]))
            {
                SlapDevice = new LScanDeviceObject();
                SlapDevice.OnDeviceArrivalEventRequest += new DeviceArrivalEventRequestHandler(SlapDevice_OnDeviceArrivalEventRequest);
                SlapDevice.OnDeviceRemovalEventRequest += new DeviceRemovalEventRequestHandler(SlapDevice_OnDeviceRemovalEventRequest);
                // Recorded so that a later handshake by another manager can detach these handlers.
                _SlapDeviceManager = this;
                SlapDevice.Initialize();
            }            
        }
        
        /// <summary>
        /// Call the shutdown method in each device
        /// Communication socket agent to stop the message loop
        /// </summary>
        public void Shutdown()
        {            
            TraceLogger.Log(string.Format("Shutdown Device     "), _TraceCategoryName, Common.Shutdown.ToString());
            if (SlapDevice != null)
                SlapDevice.ShutdownDevice();
            TraceLogger.Log(string.Format("Shutdown Complete   "), _TraceCategoryName, Common.Shutdown.ToString());
            // The ping loop sees this flag only after its current sleep, which can be longer than
            // the three-second wait below.
            _Shutdown = true;
            Thread.Sleep(3000);
            _DMSocketAgent.Disconnect();            
            _IsConnectedToDeviceManager = false;
        }

        #region "SocketAgent Events"

        void DMSocketAgent_OnHandshakeEventResponse(DeviceManagerEventResponse deviceManagerEventResponse)
        {
            // RequestId.Substring(0, 8) needs an id of at least eight characters; the GUID strings
            // generated here are 36 characters long.
            TraceLogger.Log(string.Format("DM HANDSHAKE        rsp rcvd  ReqId: {0} {1}"
                    , deviceManagerEventResponse.RequestId.Substring(0, 8)
                    , deviceManagerEventResponse.Return.FailureReason)
                    , _TraceCategoryName, Commands.Connect.ToString());

            // A reply without a ConnectResponse counts as a refused handshake even when it arrives
            // in time.
            if (deviceManagerEventResponse.ConnectResponse != null)
            {
                _IsConnectedToDeviceManager = true;
                // HeartBeat is taken as seconds, because SendPingSignal multiplies it by 1000; a
                // value of 10 makes the loop sleep 10000 ms.
                _PingInterval = deviceManagerEventResponse.ConnectResponse.HeartBeat;
            }
            else
                _IsConnectedToDeviceManager = false;
            // Releases ConnectWithDeviceManager from its WaitOne, so the flag must be written
            // before this line.
            _ThreadNotifyingEvent.Set();
        }

        void DMSocketAgent_OnPingEventResponse(DeviceManagerEventResponse deviceManagerEventResponse)
        {
            TraceLogger.Log(string.Format("PING                rsp rcvd  ReqId: {0} {1}"
                    , deviceManagerEventResponse.RequestId.Substring(0, 8)
                    , deviceManagerEventResponse.Return.FailureReason)
                    , _TraceCategoryName, Commands.Ping.ToString());

            // A failed ping only clears the flag; reconnecting is left to whoever next calls
            // HandshakeWithDeviceManager.
            if (deviceManagerEventResponse.Return.Value == ReturnValueCode.Failure)
                _IsConnectedToDeviceManager = false;
        }

        void DMSocketAgent_OnDeviceArrivalEventResponse(DeviceManagerEventResponse deviceManagerEventResponse)
        {
            TraceLogger.Log(string.Format("DEVICE ARRIVAL      rsp rcvd  ReqId: {0} {1}"
                    , deviceManagerEventResponse.RequestId.Substring(0, 8)
                    , deviceManagerEventResponse.Return.FailureReason)
                    , _TraceCategoryName, Commands.DeviceArrival.ToString());

            if (deviceManagerEventResponse.Return.Value == ReturnValueCode.Failure)
                _IsConnectedToDeviceManager = false;
        }

        void DMSocketAgent_OnDeviceRemovalEventResponse(DeviceManagerEventResponse deviceManagerEventResponse)
        {
            TraceLogger.Log(string.Format("DEVICE REMOVAL      rsp rcvd  ReqId: {0} {1}"
                    , deviceManagerEventResponse.RequestId.Substring(0, 8)
                    , deviceManagerEventResponse.Return.FailureReason)
                    , _TraceCategoryName, Commands.DeviceRemoval.ToString());

            if (deviceManagerEventResponse.Return.Value == ReturnValueCode.Failure)
                _IsConnectedToDeviceManager = false;
        }

        #endregion

        #region "Device Events"

        void SlapDevice_OnDeviceArrivalEventRequest(DeviceManagerEventRequest deviceArrival)
        {
            // The device builds the arrival request, and the manager fills in its own process name
            // before sending it.
            deviceArrival.Arrival.VDMName = _VDMName;
            SendDeviceArrivalRequest(deviceArrival);
            // The logged id is the one SendDeviceArrivalRequest has just written over the device's
            // id, so it matches the message on the wire.
            TraceLogger.Log(string.Format("DEVICE ARRIVAL      evt sent  ReqId: {0}"
                   , deviceArrival.RequestId.Substring(0, 8))
                   , _TraceCategoryName, Commands.DeviceArrival.ToString());
        }
        
        void SlapDevice_OnDeviceRemovalEventRequest(DeviceManagerEventRequest deviceRemoval)
        {
            SendDeviceRemovalRequest(deviceRemoval);
            TraceLogger.Log(string.Format("DEVICE REMOVAL      evt sent  ReqId: {0}"
                   , deviceRemoval.RequestId.Substring(0, 8))
                   , _TraceCategoryName, Commands.DeviceRemoval.ToString());
        }

        #endregion

        /// <summary>
        /// Uses the single DMSocketPort setting when it parses as an integer, and otherwise the ten
        /// defaults. For example "4405" gives [4405], while null, empty, "0", "abc" or an
        /// out-of-range value such as "99999999999" give all ten. Values such as "99999" or "-1"
        /// parse and are returned as they are.
        /// </summary>
        private List<int> GetPortNumbers()
        {
            int portNumber = 0;
            List<int> ports = new List<int>();

            string strPortNumber = System.Configuration.ConfigurationManager.AppSettings["DMSocketPort"];
            if (strPortNumber == null || strPortNumber == String.Empty || strPortNumber == "0")
            {
                ports.AddRange(_PortNumbers);
            }
            else
            {
                try
                {
                    portNumber = System.Convert.ToInt32(strPortNumber);
                    ports.Add(portNumber);
                }
                catch
                {
                    ports.AddRange(_PortNumbers);
                }
            }
            return ports;
        }

        #region "Socket Msg implementations"

        /// <summary>
        /// Hanshake request to DM upon startup of VDM and also once VDM detects data socket connectivity issues
        /// </summary>
        /// <param name="state"></param>
        private void SendHandshakeSignal(object state)
        {            
            DeviceManagerEventRequest handshakingReq = new DeviceManagerEventRequest();                        
            // A new GUID per handshake; it also becomes the socket correlation id, so a reply can
            // be tied back to this request.
            handshakingReq.RequestId = Guid.NewGuid().ToString();
            handshakingReq.Connect = new DeviceManagerEventRequestConnect();
            handshakingReq.Connect.APIVersion = "1.0.0.0";

            handshakingReq.Connect.VDM = new DeviceManagerEventRequestConnectVDM();

            Process currProcess = Process.GetCurrentProcess();
            handshakingReq.Connect.VDM.VDMName = _VDMName;
            handshakingReq.Connect.VDM.VDMVersion = _VDMVersion;
            handshakingReq.Connect.VDM.Vendor = _VDMCompanyName;

            SocketMessage sckMsg = new SocketMessage() 
            { 
                CorrelationID = handshakingReq.RequestId, 
                IsRequest=true, 
                MessageType = MessageType.DeviceManagerEvent 
            };
            // The serialized request is sent as ASCII bytes, so any character outside ASCII in the
            // VDM identity fields is replaced in transit.
            sckMsg.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(handshakingReq));

            try
            {
                _DMSocketAgent.SendRequest(sckMsg);
                TraceLogger.Log(string.Format("DM HANDSHAKE        req sent  ReqId: {0}"
                        , handshakingReq.RequestId.Substring(0, 8))
                        , _TraceCategoryName, Commands.Connect.ToString());
            }
            catch(SocketAgentException)
            {
                // Setting the event here lets ConnectWithDeviceManager return at once instead of
                // waiting out the full timeout. Exceptions of other types are not caught here.
                _IsConnectedToDeviceManager = false;
                _ThreadNotifyingEvent.Set();
            }
        }


        /// <summary>
        /// Upon VDM successful connection to DM, periodic pings are sent to let DM know VDM is alive.
        /// This is NOT the TCP socket level ping
        /// </summary>
        /// <param name="state"></param>
        private void SendPingSignal(object state)
        {            
            DeviceManagerEventRequest pingReq = new DeviceManagerEventRequest();                        
            // One request object is reused for every ping; only its RequestId changes on each
            // pass.
            pingReq.Ping = new DeviceManagerEventRequestPing() { VDMName = _VDMName };
            // The loop ends once a later handshake has replaced the agent it started on.
            DeviceManagerSocketAgent pingAgent = _DMSocketAgent;

            // The loop stops on shutdown or when the agent has been replaced, yet each send goes
            // through the field, so a replacement made after this check can still receive one more
            // ping.
            while (!_Shutdown && pingAgent == _DMSocketAgent)
            {
                pingReq.RequestId = Guid.NewGuid().ToString();                
                SocketMessage sckMsg = new SocketMessage() 
                { 
                    CorrelationID = pingReq.RequestId, 
                    IsRequest=true, 
                    MessageType = MessageType.PingControl 
                };                

                sckMsg.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(pingReq));
                try
                {
                    _DMSocketAgent.SendRequest(sckMsg);
                    TraceLogger.Log(string.Format("PING                req sent  ReqId: {0}"
                        , pingReq.RequestId.Substring(0, 8))
                        , _TraceCategoryName, Commands.Ping.ToString());
                }
                catch (Exception)
                {
                    // Any exception, not only SocketAgentException, ends the loop and marks the
                    // link down; the loop is not restarted here.
                    _IsConnectedToDeviceManager = false;
                    break;
                }
                // Reads the field on every pass, so a later handshake reply changes the interval
                // of a loop that is already running.
                Thread.Sleep(_PingInterval * 1000);
            }
            System.Diagnostics.Debug.WriteLine("TP_VDM: ExitPingThread");
        }

        /// <summary>
        /// Upon plug in of a FPD, inform DM about the fpd like model, serial number, host name etc so that
        /// DM can entertain CBEFF metadata requests wrt to device
        /// </summary>
        /// <param name="deviceArrival"></param>
        private void SendDeviceArrivalRequest(DeviceManagerEventRequest deviceArrival)
        {
            try
            {
                // Replaces any id the device set, so the correlation id and the logged id refer to
                // this send.
                deviceArrival.RequestId = Guid.NewGuid().ToString();                                
                SocketMessage sckMsg = new SocketMessage() 
                { 
                    CorrelationID = deviceArrival.RequestId, 
                    IsRequest=true, 
                    MessageType = MessageType.DeviceArrival 
                };                
                sckMsg.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(deviceArrival));

                _DMSocketAgent.SendRequest(sckMsg);
            }
            catch (SocketAgentException)
            {                                
            }
        }

        /// <summary>
        /// Upon removal of a FPD, inform DM about the the model, serial number, host name etc so that
        /// DM can remove it from any active device pool configuration
        /// </summary>
        /// <param name="deviceRemoval"></param>
        private void SendDeviceRemovalRequest(DeviceManagerEventRequest deviceRemoval)
        {
            try
            {
                // As with arrivals, the request gets a new GUID that serves as its correlation id,
                // and a socket agent failure is ignored.
                deviceRemoval.RequestId = Guid.NewGuid().ToString();                                
                SocketMessage sckMsg = new SocketMessage() 
                { 
                    CorrelationID = deviceRemoval.RequestId, 
                    IsRequest=true, 
                    MessageType = MessageType.DeviceRemoval 
                };                
                sckMsg.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(deviceRemoval));

                _DMSocketAgent.SendRequest(sckMsg);
    
            }
            catch (SocketAgentException)
            {
            }
        }

        #endregion
    }
}
