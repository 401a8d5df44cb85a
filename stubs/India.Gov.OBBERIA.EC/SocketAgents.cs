// Stand-in for the enrolment client's messaging library, namespace India.Gov.OBBERIA.EC.SocketAgents:
// the VDM's link to the Device Manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using India.Gov.OBBERIA.EC.Messages;

namespace India.Gov.OBBERIA.EC.SocketAgents
{
    public static class Delegates
    {
        public delegate void DeviceManagerEventResponseHandler(DeviceManagerEventResponse response);
    }

    public class SocketAgentException : Exception
    {
        public SocketAgentException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Connects on the first request to the first of the ports that accepts, and raises an event
    /// for each answer of the Device Manager. Once the link is closed, by either side, every
    /// request fails.
    /// </summary>
    public class DeviceManagerSocketAgent
    {
        public event Delegates.DeviceManagerEventResponseHandler OnHandshakeEventResponse;
        public event Delegates.DeviceManagerEventResponseHandler OnPingEventResponse;
        public event Delegates.DeviceManagerEventResponseHandler OnDeviceArrivalEventResponse;
        public event Delegates.DeviceManagerEventResponseHandler OnDeviceRemovalEventResponse;

        private readonly IPAddress _Address;
        private readonly List<int> _Ports;
        private readonly object _Lock = new object();
        private TcpClient _Client;
        private bool _Closed;

        public DeviceManagerSocketAgent(string ipAddress, List<int> ports)
        {
            _Address = IPAddress.Parse(ipAddress);
            _Ports = ports;
        }

        public void SendRequest(SocketMessage message)
        {
            lock (_Lock)
            {
                if (_Client == null)
                    Connect();
                try
                {
                    message.Write(_Client.GetStream());
                }
                catch (Exception e)
                {
                    throw new SocketAgentException("Send to the Device Manager failed", e);
                }
            }
        }

        public void Disconnect()
        {
            lock (_Lock)
            {
                _Closed = true;
                if (_Client != null)
                    _Client.Close();
            }
        }

        private void Connect()
        {
            if (_Closed)
                throw new SocketAgentException("The link to the Device Manager is closed", null);
            foreach (int port in _Ports)
            {
                TcpClient client = new TcpClient(_Address.AddressFamily);
                try
                {
                    client.Connect(_Address, port);
                }
                catch (SocketException)
                {
                    client.Close();
                    continue;
                }
                _Client = client;
                Thread reader = new Thread(ReadResponses);
                reader.Name = "DeviceManagerSocketAgent";
                reader.IsBackground = true;
                reader.Start(client.GetStream());
                return;
            }
            throw new SocketAgentException("No Device Manager answers at " + _Address + " on ports " + String.Join(",", _Ports), null);
        }

        private void ReadResponses(object state)
        {
            Stream stream = (Stream)state;
            try
            {
                SocketMessage message;
                while ((message = SocketMessage.Read(stream)) != null)
                {
                    if (!message.IsRequest)
                        Dispatch(message);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            Disconnect();
        }

        private void Dispatch(SocketMessage message)
        {
            Delegates.DeviceManagerEventResponseHandler handler = null;
            switch (message.MessageType)
            {
                case MessageType.DeviceManagerEvent: handler = OnHandshakeEventResponse; break;
                case MessageType.PingControl: handler = OnPingEventResponse; break;
                case MessageType.DeviceArrival: handler = OnDeviceArrivalEventResponse; break;
                case MessageType.DeviceRemoval: handler = OnDeviceRemovalEventResponse; break;
            }
            if (handler != null)
                handler(MessageSerializer.Deserialize<DeviceManagerEventResponse>(message.Message));
        }
    }
}
