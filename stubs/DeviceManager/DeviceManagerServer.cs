// Stand-in for the enrolment client's Device Manager (DM): the server that VDMs hand-shake with,
// ping and tell of their devices. It answers every request with OK.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using India.Gov.OBBERIA.EC.Messages;

namespace DeviceManager
{
    public class DeviceManagerServer
    {
        /// <summary>Seconds between pings, given to a VDM in the handshake's answer</summary>
        public int HeartBeat = 30;
        /// <summary>The answer to pings</summary>
        public ReturnValueCode PingReturn = ReturnValueCode.OK;
        /// <summary>False: the handshake's answer has no ConnectResponse</summary>
        public bool AnswerConnect = true;

        public event Action<MessageType, DeviceManagerEventRequest> OnRequest;
        public event Action OnLinkClosed;

        private readonly TcpListener _Listener;
        private readonly List<TcpClient> _Links = new List<TcpClient>();

        public DeviceManagerServer(int port)
        {
            _Listener = new TcpListener(IPAddress.Loopback, port);
            _Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        public void Start()
        {
            _Listener.Start();
            Thread accept = new Thread(Accept);
            accept.IsBackground = true;
            accept.Start();
        }

        /// <summary>
        /// Stops listening and drops every VDM's link.
        /// </summary>
        public void Stop()
        {
            _Listener.Stop();
            lock (_Links)
            {
                foreach (TcpClient link in _Links)
                    link.Close();
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient link;
                try
                {
                    link = _Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_Links)
                    _Links.Add(link);
                Thread serve = new Thread(Serve);
                serve.IsBackground = true;
                serve.Start(link);
            }
        }

        private void Serve(object state)
        {
            TcpClient link = (TcpClient)state;
            try
            {
                Stream stream = link.GetStream();
                SocketMessage message;
                while ((message = SocketMessage.Read(stream)) != null)
                {
                    DeviceManagerEventRequest request = MessageSerializer.Deserialize<DeviceManagerEventRequest>(message.Message);
                    if (OnRequest != null)
                        OnRequest(message.MessageType, request);

                    DeviceManagerEventResponse response = new DeviceManagerEventResponse();
                    response.RequestId = request.RequestId;
                    response.Return = new DeviceManagerEventResponseReturn();
                    response.Return.Value = message.MessageType == MessageType.PingControl ? PingReturn : ReturnValueCode.OK;
                    response.Return.FailureReason = response.Return.Value == ReturnValueCode.OK ? FailureReasonCode.NoError : FailureReasonCode.UnspecifiedError;
                    if (message.MessageType == MessageType.DeviceManagerEvent && AnswerConnect)
                        response.ConnectResponse = new DeviceManagerEventResponseConnectResponse { HeartBeat = HeartBeat };

                    new SocketMessage
                    {
                        IsRequest = false,
                        MessageType = message.MessageType,
                        CorrelationID = message.CorrelationID,
                        Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(response))
                    }.Write(stream);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            link.Close();
            if (OnLinkClosed != null)
                OnLinkClosed();
        }
    }
}
