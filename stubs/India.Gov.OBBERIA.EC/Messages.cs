// Stand-in for the enrolment client's messaging library, namespace India.Gov.OBBERIA.EC.Messages:
// the messages that the VDM, its clients and the Device Manager exchange, their XML serialisation
// and the one wire framing of a SocketMessage.
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace India.Gov.OBBERIA.EC.Messages
{
    public enum MessageType
    {
        DeviceManagerEvent, PingControl, DeviceArrival, DeviceRemoval,
        MT_SUBSCRIPTIONREQUEST, MT_SUBSCRIPTIONRESPONSE,
        MT_STARTCAPTUREREQUEST, MT_STARTCAPTURERESPONSE,
        MT_FORCECAPTUREREQUEST, MT_FORCECAPTURERESPONSE,
        MT_STOPCAPTUREREQUEST, MT_STOPCAPTURERESPONSE,
        MT_CAPTURECOMPLETEEVENT, MT_CAPTURECOMPLETERESPONSE,
        MT_GETFRAMEREQUEST, MT_GETFRAMERESPONSE,
        MT_GETSAMPLEREQUEST, MT_GETSAMPLERESPONSE
    }

    public enum ReturnValueCode { OK, Fail, Failure }

    public enum FailureReasonCode
    {
        NoError, UnspecifiedError, NoFrameAvailable, DeviceNotReady, CaptureInProgress, InvalidBiometricPosition
    }

    public enum BiometricPositionCode
    {
        RightThumb, RightIndex, RightMiddle, RightRing, RightLittle,
        LeftThumb, LeftIndex, LeftMiddle, LeftRing, LeftLittle,
        RightFour, LeftFour, BothThumbs
    }

    public enum BERMessageType { MT_BER_DATA }

    public enum BERRequestCode { IntermediateGetImage, FinalGetImage }

    #region Device Manager events

    public class DeviceManagerEventRequest
    {
        public string RequestId;
        public DeviceManagerEventRequestConnect Connect;
        public DeviceManagerEventRequestPing Ping;
        public DeviceManagerEventRequestDevice Arrival;
        public DeviceManagerEventRequestDevice Removal;
    }

    public class DeviceManagerEventRequestConnect
    {
        public string APIVersion;
        public DeviceManagerEventRequestConnectVDM VDM;
    }

    public class DeviceManagerEventRequestConnectVDM
    {
        public string VDMName;
        public string VDMVersion;
        public string Vendor;
    }

    public class DeviceManagerEventRequestPing
    {
        public string VDMName;
    }

    /// <summary>
    /// The device that arrives or is removed.
    /// </summary>
    public class DeviceManagerEventRequestDevice
    {
        public string VDMName;
        public string Model;
        public string SerialNumber;
        public string HostName;
        public string DeviceUri;
    }

    public class DeviceManagerEventResponse
    {
        public string RequestId;
        public DeviceManagerEventResponseReturn Return;
        public DeviceManagerEventResponseConnectResponse ConnectResponse;
    }

    public class DeviceManagerEventResponseReturn
    {
        public ReturnValueCode Value;
        public FailureReasonCode FailureReason;
    }

    public class DeviceManagerEventResponseConnectResponse
    {
        /// <summary>Seconds between pings</summary>
        public int HeartBeat;
    }

    #endregion

    #region Device commands and events

    public class DeviceCommandRequest
    {
        public string RequestId;
        public DeviceCommandRequestSubscription Subscription;
        public DeviceCommandRequestStartCapture StartCapture;
    }

    public class DeviceCommandRequestSubscription
    {
        public bool Subscribe;
    }

    public class DeviceCommandRequestStartCapture
    {
        public BiometricPositionCode BiometricPosition;
        public DeviceCommandRequestStartCaptureMissingBiometric[] MissingBiometrics;
    }

    public class DeviceCommandRequestStartCaptureMissingBiometric
    {
        public BiometricPositionCode BiometricPosition;
    }

    public class DeviceCommandResponse
    {
        public string RequestId;
        public DeviceCommandResponseReturn Return;
        public DeviceCommandResponseState State;
        public DeviceCommandResponseVideo Video;
    }

    public class DeviceCommandResponseReturn
    {
        public ReturnValueCode Value;
        public FailureReasonCode FailureReason;
    }

    public class DeviceCommandResponseState
    {
        public bool Detected;
    }

    public class DeviceCommandResponseVideo
    {
        public string VideoURI;
    }

    /// <summary>
    /// An event of the device to its client, such as CaptureComplete.
    /// </summary>
    public class DeviceEventRequest
    {
        public string RequestId;
    }

    public class DeviceEventResponse
    {
        public string RequestId;
    }

    #endregion

    #region Frames and samples

    public class BERRequest
    {
        public string RequestId;
        public BERRequestCode RequestCode;
    }

    public class BERResponse
    {
        public string RequestId;
        public BERMessageType MessageType;
        public BERBiometricSample BiometricSample;
        public BERReturn Return;

        public byte[] Serialize()
        {
            return Encoding.ASCII.GetBytes(MessageSerializer.Serialize(this));
        }
    }

    public class BERBiometricSample
    {
        public byte[] Data;
        public string Format;
    }

    public class BERReturn
    {
        public ReturnValueCode ReturnValue;
        public FailureReasonCode FailureReason;
    }

    #endregion

    public static class MessageSerializer
    {
        public static string Serialize(object message)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(message.GetType()).Serialize(writer, message);
            return writer.ToString();
        }

        public static T Deserialize<T>(byte[] message)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(Encoding.ASCII.GetString(message)));
        }
    }

    /// <summary>
    /// One message on a socket. On the wire: IsRequest (1 byte), MessageType (int32),
    /// CorrelationID (length-prefixed UTF-8), the message's length (int32) and bytes; little-endian.
    /// </summary>
    public class SocketMessage
    {
        public bool IsRequest;
        public MessageType MessageType;
        public string CorrelationID;
        public byte[] Message;

        public void Write(Stream stream)
        {
            MemoryStream frame = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(frame, Encoding.UTF8);
            writer.Write(IsRequest);
            writer.Write((int)MessageType);
            writer.Write(CorrelationID ?? "");
            writer.Write(Message == null ? 0 : Message.Length);
            if (Message != null)
                writer.Write(Message);
            writer.Flush();
            stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads the next message; null when the peer, or this side, has closed the connection.
        /// </summary>
        public static SocketMessage Read(Stream stream)
        {
            try
            {
                BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
                SocketMessage message = new SocketMessage();
                message.IsRequest = reader.ReadBoolean();
                message.MessageType = (MessageType)reader.ReadInt32();
                message.CorrelationID = reader.ReadString();
                int length = reader.ReadInt32();
                message.Message = reader.ReadBytes(length);
                if (message.Message.Length < length)
                    return null;
                return message;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            catch (System.ArgumentException)
            {
                // The stream was closed on this side: it is no longer readable.
                return null;
            }
        }
    }
}
