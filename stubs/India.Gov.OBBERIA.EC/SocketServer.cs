// Stand-in for the enrolment client's messaging library, namespace India.Gov.OBBERIA.EC.SocketServer:
// the VDM's loopback socket servers, each serving one client at a time and handing its requests on.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using India.Gov.OBBERIA.EC.Messages;

namespace India.Gov.OBBERIA.EC.SocketServer
{
    public static class Delegates
    {
        public delegate void DeviceCommandRequestHandler(DeviceCommandRequest request);
        public delegate void DeviceEventResponseHandler(DeviceEventResponse response);
    }

    public abstract class BaseSocketServer
    {
        public delegate void SocketServerStartedHandler();
        public event SocketServerStartedHandler OnSocketServerStarted;

        private readonly int _Port;
        private readonly object _SendLock = new object();
        private TcpListener _Listener;
        private Stream _Client;
        private volatile bool _Shutdown;

        protected BaseSocketServer(int port)
        {
            _Port = port;
        }

        /// <summary>
        /// Listens on loopback at the port, raises OnSocketServerStarted, then serves one client
        /// after another until Shutdown.
        /// </summary>
        public void Start()
        {
            _Listener = new TcpListener(IPAddress.Loopback, _Port);
            _Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _Listener.Start();
            if (OnSocketServerStarted != null)
                OnSocketServerStarted();

            while (!_Shutdown)
            {
                TcpClient client;
                try
                {
                    client = _Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    break;
                }
                Serve(client);
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                lock (_SendLock)
                    _Client = stream;
                try
                {
                    SocketMessage message;
                    while ((message = SocketMessage.Read(stream)) != null)
                    {
                        try
                        {
                            Dispatch(message);
                        }
                        catch (InvalidOperationException e)
                        {
                            System.Diagnostics.Trace.WriteLine("Socket server " + _Port + ": unreadable " + message.MessageType + ": " + e.Message);
                        }
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                lock (_SendLock)
                    _Client = null;
            }
        }

        public void Shutdown()
        {
            _Shutdown = true;
            if (_Listener != null)
                _Listener.Stop();
            lock (_SendLock)
            {
                if (_Client != null)
                    _Client.Close();
            }
        }

        /// <summary>
        /// Sends to the connected client; without one the message is dropped.
        /// </summary>
        public void Send(SocketMessage message)
        {
            lock (_SendLock)
            {
                if (_Client != null)
                    message.Write(_Client);
            }
        }

        protected abstract void Dispatch(SocketMessage message);
    }

    public class XmlSocketServer : BaseSocketServer
    {
        public event Delegates.DeviceCommandRequestHandler OnSubscriptionRequest;
        public event Delegates.DeviceCommandRequestHandler OnStartCaptureRequest;
        public event Delegates.DeviceCommandRequestHandler OnForceCaptureRequest;
        public event Delegates.DeviceCommandRequestHandler OnStopCaptureRequest;
        public event Delegates.DeviceEventResponseHandler OnCaptureCompleteResponse;

        public XmlSocketServer(int port) : base(port) { }

        protected override void Dispatch(SocketMessage message)
        {
            Delegates.DeviceCommandRequestHandler handler = null;
            switch (message.MessageType)
            {
                case MessageType.MT_SUBSCRIPTIONREQUEST: handler = OnSubscriptionRequest; break;
                case MessageType.MT_STARTCAPTUREREQUEST: handler = OnStartCaptureRequest; break;
                case MessageType.MT_FORCECAPTUREREQUEST: handler = OnForceCaptureRequest; break;
                case MessageType.MT_STOPCAPTUREREQUEST: handler = OnStopCaptureRequest; break;
                case MessageType.MT_CAPTURECOMPLETERESPONSE:
                    if (OnCaptureCompleteResponse != null)
                        OnCaptureCompleteResponse(MessageSerializer.Deserialize<DeviceEventResponse>(message.Message));
                    return;
            }
            if (handler != null)
                handler(MessageSerializer.Deserialize<DeviceCommandRequest>(message.Message));
        }
    }

    public class VideoSocketServer : BaseSocketServer
    {
        public delegate void FrameRequestHandler(BERRequest request);
        public event FrameRequestHandler OnFrameRequest;

        public VideoSocketServer(int port) : base(port) { }

        protected override void Dispatch(SocketMessage message)
        {
            if (message.MessageType == MessageType.MT_GETFRAMEREQUEST && OnFrameRequest != null)
                OnFrameRequest(MessageSerializer.Deserialize<BERRequest>(message.Message));
        }
    }

    public class SampleSocketServer : BaseSocketServer
    {
        public delegate void SampleRequestHandler(BERRequest request);
        public event SampleRequestHandler OnSampleRequest;

        public SampleSocketServer(int port) : base(port) { }

        protected override void Dispatch(SocketMessage message)
        {
            if (message.MessageType == MessageType.MT_GETSAMPLEREQUEST && OnSampleRequest != null)
                OnSampleRequest(MessageSerializer.Deserialize<BERRequest>(message.Message));
        }
    }
}
