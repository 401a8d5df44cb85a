// Stand-in for the enrolment client's side of a device: sends capture commands to the device's
// XML socket, fetches preview frames and samples from its video and sample sockets, and answers
// the device's CaptureComplete events.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using India.Gov.OBBERIA.EC.Messages;

namespace DeviceManager
{
    public class DeviceClient : IDisposable
    {
        public event Action<DeviceEventRequest> OnCaptureComplete;

        private readonly TcpClient _Xml;
        private readonly BlockingCollection<SocketMessage> _Answers = new BlockingCollection<SocketMessage>();
        private TcpClient _Video;
        private TcpClient _Sample;

        /// <param name="deviceUri">The device's XML socket, host:port</param>
        public DeviceClient(string deviceUri)
        {
            _Xml = Connect(deviceUri);
            Thread reader = new Thread(ReadXml);
            reader.IsBackground = true;
            reader.Start();
        }

        public DeviceCommandResponse Subscribe(bool subscribe)
        {
            DeviceCommandRequest request = new DeviceCommandRequest();
            request.Subscription = new DeviceCommandRequestSubscription { Subscribe = subscribe };
            return Command(MessageType.MT_SUBSCRIPTIONREQUEST, request);
        }

        public DeviceCommandResponse StartCapture(BiometricPositionCode position, params BiometricPositionCode[] missing)
        {
            DeviceCommandRequest request = new DeviceCommandRequest();
            request.StartCapture = new DeviceCommandRequestStartCapture { BiometricPosition = position };
            if (missing.Length > 0)
            {
                request.StartCapture.MissingBiometrics = new DeviceCommandRequestStartCaptureMissingBiometric[missing.Length];
                for (int i = 0; i < missing.Length; i++)
                    request.StartCapture.MissingBiometrics[i] = new DeviceCommandRequestStartCaptureMissingBiometric { BiometricPosition = missing[i] };
            }
            return Command(MessageType.MT_STARTCAPTUREREQUEST, request);
        }

        public DeviceCommandResponse ForceCapture()
        {
            return Command(MessageType.MT_FORCECAPTUREREQUEST, new DeviceCommandRequest());
        }

        public DeviceCommandResponse StopCapture()
        {
            return Command(MessageType.MT_STOPCAPTUREREQUEST, new DeviceCommandRequest());
        }

        /// <param name="videoUri">The video socket, host:port, as the start capture answer gives it</param>
        public BERResponse GetFrame(string videoUri)
        {
            if (_Video == null)
                _Video = Connect(videoUri);
            return Fetch(_Video, MessageType.MT_GETFRAMEREQUEST, BERRequestCode.IntermediateGetImage);
        }

        /// <param name="sampleUri">The sample socket, host:port</param>
        public BERResponse GetSample(string sampleUri)
        {
            if (_Sample == null)
                _Sample = Connect(sampleUri);
            return Fetch(_Sample, MessageType.MT_GETSAMPLEREQUEST, BERRequestCode.FinalGetImage);
        }

        public void Dispose()
        {
            _Xml.Close();
            if (_Video != null)
                _Video.Close();
            if (_Sample != null)
                _Sample.Close();
        }

        private static TcpClient Connect(string uri)
        {
            int colon = uri.LastIndexOf(':');
            return new TcpClient(uri.Substring(0, colon), Convert.ToInt32(uri.Substring(colon + 1)));
        }

        private static SocketMessage Message(MessageType type, bool isRequest, string requestId, object message)
        {
            return new SocketMessage
            {
                IsRequest = isRequest,
                MessageType = type,
                CorrelationID = requestId,
                Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(message))
            };
        }

        private DeviceCommandResponse Command(MessageType type, DeviceCommandRequest request)
        {
            request.RequestId = Guid.NewGuid().ToString();
            lock (_Xml)
                Message(type, true, request.RequestId, request).Write(_Xml.GetStream());

            SocketMessage answer;
            while (_Answers.TryTake(out answer, 10000))
            {
                if (answer.CorrelationID == request.RequestId)
                    return MessageSerializer.Deserialize<DeviceCommandResponse>(answer.Message);
            }
            throw new TimeoutException("The device did not answer " + type);
        }

        private static BERResponse Fetch(TcpClient link, MessageType type, BERRequestCode code)
        {
            BERRequest request = new BERRequest { RequestId = Guid.NewGuid().ToString(), RequestCode = code };
            Message(type, true, request.RequestId, request).Write(link.GetStream());
            SocketMessage answer = SocketMessage.Read(link.GetStream());
            if (answer == null)
                throw new IOException("The device closed the socket");
            return MessageSerializer.Deserialize<BERResponse>(answer.Message);
        }

        private void ReadXml()
        {
            try
            {
                SocketMessage message;
                while ((message = SocketMessage.Read(_Xml.GetStream())) != null)
                {
                    if (message.MessageType != MessageType.MT_CAPTURECOMPLETEEVENT)
                    {
                        _Answers.Add(message);
                        continue;
                    }
                    DeviceEventRequest captureComplete = MessageSerializer.Deserialize<DeviceEventRequest>(message.Message);
                    lock (_Xml)
                        Message(MessageType.MT_CAPTURECOMPLETERESPONSE, false, captureComplete.RequestId,
                            new DeviceEventResponse { RequestId = captureComplete.RequestId }).Write(_Xml.GetStream());
                    if (OnCaptureComplete != null)
                        OnCaptureComplete(captureComplete);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
