using System;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;

using com.ALTELIO.VendorDeviceManager;

using India.Gov.OBBERIA.EC.Utilities;
using India.Gov.OBBERIA.EC.Messages;
using India.Gov.OBBERIA.EC.SocketServer;

namespace com.ALTELIO.VendorDeviceManager
{
    public abstract class BaseDeviceObject : IDeviceObject
    {
        protected const string _TraceCategoryName = "VDM";

        #region Member Variables

        private DeviceArrivalEventRequestHandler DeviceArrivaEventRequestHandlerDelegate;
        private DeviceRemovalEventRequestHandler DeviceRemovalEventRequestHandlerDelegate;

        private string _DeviceUri;
        private byte[] _CurrentFrame;
        private XmlSocketServer _XmlSocketServer;
        private VideoSocketServer _VideoSocketServer;
        private SampleSocketServer _SampleSocketServer;

        protected bool _CaptureComplete = true;
        protected ManualResetEvent _ThreadNotifyingEvent = new ManualResetEvent(false);

        protected int XmlSocketServerPort = 0;
        protected int VideoSocketServerPort = 0;
        protected int SampleSocketServerPort = 0;

        #endregion

        #region Properties

        public string DeviceUri { get { return _DeviceUri; } set { _DeviceUri = value; } }

        protected byte[] CurrentFrame { get { return _CurrentFrame; } set { _CurrentFrame = value; } }
        protected XmlSocketServer XmlSocketServer { get { return _XmlSocketServer; } set { _XmlSocketServer = value; } }
        protected VideoSocketServer VideoSocketServer { get { return _VideoSocketServer; } set { _VideoSocketServer = value; } }
        protected SampleSocketServer SampleSocketServer { get { return _SampleSocketServer; } set { _SampleSocketServer = value; } }

        #endregion

        #region Events

        public event DeviceArrivalEventRequestHandler OnDeviceArrivalEventRequest
        {
            add
            {
                DeviceArrivalEventRequestHandler oldHandler;
                DeviceArrivalEventRequestHandler currentHandler = DeviceArrivaEventRequestHandlerDelegate;
                do
                {
                    oldHandler = currentHandler;
                    DeviceArrivalEventRequestHandler newHandler = (DeviceArrivalEventRequestHandler)System.Delegate.Combine(oldHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<DeviceArrivalEventRequestHandler>(ref DeviceArrivaEventRequestHandlerDelegate, newHandler, oldHandler);
                } while (currentHandler != oldHandler);
            }
            remove
            {
                DeviceArrivalEventRequestHandler oldHandler;
                DeviceArrivalEventRequestHandler currentHandler = DeviceArrivaEventRequestHandlerDelegate;
                do
                {
                    oldHandler = currentHandler;
                    DeviceArrivalEventRequestHandler newHandler = (DeviceArrivalEventRequestHandler)System.Delegate.Remove(oldHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<DeviceArrivalEventRequestHandler>(ref DeviceArrivaEventRequestHandlerDelegate, newHandler, oldHandler);
                } while (currentHandler != oldHandler);
            }
        }

        public event DeviceRemovalEventRequestHandler OnDeviceRemovalEventRequest
        {
            add
            {
                DeviceRemovalEventRequestHandler oldHandler;
                DeviceRemovalEventRequestHandler currentHandler = DeviceRemovalEventRequestHandlerDelegate;
                do
                {
                    oldHandler = currentHandler;
                    DeviceRemovalEventRequestHandler newHandler = (DeviceRemovalEventRequestHandler)System.Delegate.Combine(oldHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<DeviceRemovalEventRequestHandler>(ref DeviceRemovalEventRequestHandlerDelegate, newHandler, oldHandler);
                } while (currentHandler != oldHandler);
            }
            remove
            {
                DeviceRemovalEventRequestHandler oldHandler;
                DeviceRemovalEventRequestHandler currentHandler = DeviceRemovalEventRequestHandlerDelegate;
                do
                {
                    oldHandler = currentHandler;
                    DeviceRemovalEventRequestHandler newHandler = (DeviceRemovalEventRequestHandler)System.Delegate.Remove(oldHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<DeviceRemovalEventRequestHandler>(ref DeviceRemovalEventRequestHandlerDelegate, newHandler, oldHandler);
                } while (currentHandler != oldHandler);
            }
        }

        #endregion

        #region Abstract Methods

        public abstract void Initialize();
        public abstract void Shutdown();

        public abstract void Subscribe(DeviceCommandRequest subscriptionRequest);

        public abstract FailureReasonCode StartCapture(DeviceCommandRequest startCaptureRequest);

        public abstract FailureReasonCode ForceCapture(DeviceCommandRequest forceCaptureRequest);

        public abstract FailureReasonCode StopCapture(DeviceCommandRequest stopCaptureRequest);

        public abstract void GetFrame(BERRequest getFrameRequest);

        public abstract void GetSample(BERRequest getSampleRequest);

        #endregion

        #region Public Interface

        public void ShutdownDevice()
        {
            // Do device-specific shutdown.
            Shutdown();

            // Give devices time to shutdown.
            Thread.Sleep(200);

            // Shutdown the socket servers.  We can't shut these down via the Device Manager
            // - socket messaging needs to be done before devices are shutdown (and stop the 
            // socket servers).
            if (SampleSocketServer != null)
                SampleSocketServer.Shutdown();

            VideoSocketServer.Shutdown();
            XmlSocketServer.Shutdown();
        }

        #endregion

        #region XML Socket Server Handlers

        protected void XmlSocketServer_OnSubscriptionRequest(DeviceCommandRequest subscriptionRequest)
        {
#if TRACE
            TraceLogger.Log(
                String.Format("SUBSCRIPTION        req rcvd  ReqId: {0}",
                    subscriptionRequest.RequestId.Substring(0, 8)),
                _TraceCategoryName,
                Commands.Subscription.ToString());
#endif

            DeviceCommandResponse response = new DeviceCommandResponse();
            response.RequestId = subscriptionRequest.RequestId;
            response.Return = new DeviceCommandResponseReturn();

            try
            {
                Subscribe(subscriptionRequest);

                response.Return.Value = ReturnValueCode.OK;
                response.Return.FailureReason = FailureReasonCode.NoError;
                response.State = new DeviceCommandResponseState();
                response.State.Detected = false;
            }
            catch
            {
                response.Return.Value = ReturnValueCode.Fail;
                response.Return.FailureReason = FailureReasonCode.UnspecifiedError;
            }

            SocketMessage socketMessage = new SocketMessage
            {
                IsRequest = false,
                MessageType = MessageType.MT_SUBSCRIPTIONRESPONSE,
                CorrelationID = response.RequestId,
                Message = System.Text.Encoding.ASCII.GetBytes(
                    MessageSerializer.Serialize(response))
            };

#if TRACE
            TraceLogger.Log(
                String.Format("SUBSCRIPTION        rsp sent  ReqId: {0}  {1}",
                    response.RequestId.Substring(0, 8),
                    response.Return.FailureReason),
                _TraceCategoryName,
                Commands.Subscription.ToString());
#endif

            XmlSocketServer.Send(socketMessage);
        }

        protected void XmlSocketServer_OnStartCaptureRequest(DeviceCommandRequest startCaptureRequest)
        {
#if TRACE
            string missing = "";

            if (startCaptureRequest.StartCapture.MissingBiometrics != null)
            {
                missing = "Missing:";

                for (int i = 0; i < startCaptureRequest.StartCapture.MissingBiometrics.Length; i++)
                    missing = missing + " " + startCaptureRequest.StartCapture.MissingBiometrics[i].BiometricPosition.ToString();
            }

            TraceLogger.Log(
                String.Format("START CAPTURE       req rcvd  ReqId: {0}  {1}  {2}",
                    startCaptureRequest.RequestId.Substring(0, 8),
                    startCaptureRequest.StartCapture.BiometricPosition,
                    missing),
                _TraceCategoryName,
                Commands.StartCapture.ToString());
#endif

            // Perform the requested start capture action.
            DeviceCommandResponse response = new DeviceCommandResponse();
            response.RequestId = startCaptureRequest.RequestId;
            response.Return = new DeviceCommandResponseReturn();

            try
            {
                response.Return.FailureReason = StartCapture(startCaptureRequest);

                if (response.Return.FailureReason == FailureReasonCode.NoError)
                {
                    response.Video = new DeviceCommandResponseVideo();

                    string localIPAddress = IPAddress.Loopback.ToString();
                    response.Video.VideoURI = localIPAddress + ":" + VideoSocketServerPort;
                    response.Return.Value = ReturnValueCode.OK;
                }
                else
                    response.Return.Value = ReturnValueCode.Fail;
            }
            catch
            {
                response.Return.Value = ReturnValueCode.Fail;
                response.Return.FailureReason = FailureReasonCode.UnspecifiedError;
            }

            // Create socket message to send status back to Intermidiate System.
            SocketMessage socketMessage = new SocketMessage
            {
                IsRequest = false,
                MessageType = MessageType.MT_STARTCAPTURERESPONSE,
                CorrelationID = response.RequestId,
                Message = System.Text.Encoding.ASCII.GetBytes(
                    MessageSerializer.Serialize(response))
            };

#if TRACE
            TraceLogger.Log(
                String.Format("START CAPTURE       rsp sent  ReqId: {0}  {1}",
                    response.RequestId.Substring(0, 8),
                    response.Return.FailureReason),
                _TraceCategoryName,
                Commands.StartCapture.ToString());
#endif

            // Direct base class to publish response to Intermediate System.
            XmlSocketServer.Send(socketMessage);
        }

        protected void XmlSocketServer_OnForceCaptureRequest(DeviceCommandRequest forceCaptureRequest)
        {
#if TRACE
            TraceLogger.Log(
                String.Format("FORCE CAPTURE       req rcvd  ReqId: {0}",
                    forceCaptureRequest.RequestId.Substring(0, 8)),
                _TraceCategoryName,
                Commands.ForceCapture.ToString());
#endif

            // Perform the requested force capture action.
            DeviceCommandResponse response = new DeviceCommandResponse();
            response.RequestId = forceCaptureRequest.RequestId;
            response.Return = new DeviceCommandResponseReturn();

            try
            {
                response.Return.FailureReason = ForceCapture(forceCaptureRequest);

                if (response.Return.FailureReason != FailureReasonCode.NoError)
                    response.Return.Value = ReturnValueCode.Fail;
                else
                    response.Return.Value = ReturnValueCode.OK;
            }
            catch
            {
                response.Return.Value = ReturnValueCode.Fail;
                response.Return.FailureReason = FailureReasonCode.UnspecifiedError;
            }

            // Create socket message to send status back to Intermidiate System.
            SocketMessage socketMessage = new SocketMessage
            {
                IsRequest = false,
                MessageType = MessageType.MT_FORCECAPTURERESPONSE,
                CorrelationID = response.RequestId,
                Message = System.Text.Encoding.ASCII.GetBytes(
                    MessageSerializer.Serialize(response))
            };

#if TRACE
            TraceLogger.Log(
                String.Format("FORCE CAPTURE       rsp sent  ReqId: {0}  {1}",
                    response.RequestId.Substring(0, 8),
                    response.Return.FailureReason),
                _TraceCategoryName,
                Commands.ForceCapture.ToString());
#endif

            // Direct base class to publish response to Intermediate System.
            XmlSocketServer.Send(socketMessage);
        }

        protected void XmlSocketServer_OnStopCaptureRequest(DeviceCommandRequest stopCaptureRequest)
        {
#if TRACE
            TraceLogger.Log(
                String.Format("STOP CAPTURE        req rcvd  ReqId: {0}",
                    stopCaptureRequest.RequestId.Substring(0, 8)),
                _TraceCategoryName,
                Commands.StopCapture.ToString());
#endif

            // Perform the requested stop capture action.
            DeviceCommandResponse response = new DeviceCommandResponse();
            response.RequestId = stopCaptureRequest.RequestId;
            response.Return = new DeviceCommandResponseReturn();

            try
            {
                response.Return.FailureReason = StopCapture(stopCaptureRequest);

                if (response.Return.FailureReason != FailureReasonCode.NoError)
                    response.Return.Value = ReturnValueCode.Fail;
                else
                {
                    response.Return.Value = ReturnValueCode.OK;
                    _CaptureComplete = true;
                }
            }
            catch
            {
                response.Return.Value = ReturnValueCode.Fail;
                response.Return.FailureReason = FailureReasonCode.UnspecifiedError;
            }

            // Create socket message to send status back to Intermidiate System.
            SocketMessage socketMessage = new SocketMessage
            {
                IsRequest = false,
                MessageType = MessageType.MT_STOPCAPTURERESPONSE,
                CorrelationID = response.RequestId,
                Message = System.Text.Encoding.ASCII.GetBytes(
                    MessageSerializer.Serialize(response))
            };

#if TRACE
            TraceLogger.Log(
                String.Format("STOP CAPTURE        rsp sent  ReqId: {0}  {1}",
                    response.RequestId.Substring(0, 8),
                    response.Return.FailureReason),
                _TraceCategoryName,
                Commands.StopCapture.ToString());
#endif

            // Direct base class to publish response to Intermediate System.
            XmlSocketServer.Send(socketMessage);
        }

        private void XmlSocketServer_OnCaptureCompleteResponse(DeviceEventResponse eventResponse)
        {
#if TRACE
            TraceLogger.Log(
                String.Format("CAPTURE CMPLT       rsp rcvd  ReqId: {0}",
                    eventResponse.RequestId.Substring(0, 8)),
                _TraceCategoryName,
                Events.CaptureComplete.ToString());
#endif

            CurrentFrame = new byte[0];
        }

        #endregion

        #region Video Socket Server Handlers

        protected void VideoSocketServer_OnFrameRequest(BERRequest getFrameRequest)
        {
            GetFrame(getFrameRequest);

#if TRACE
            TraceLogger.Log(
                String.Format("GET FRAME           req rcvd  ReqId: {0}",
                    getFrameRequest.RequestId.Substring(0, 8)),
                _TraceCategoryName,
                Commands.GetFrame.ToString());
#endif
        }

        #endregion

        #region Sample Socket Server Handlers

        protected void SampleSocketServer_OnSampleRequest(BERRequest getSampleRequest)
        {
#if TRACE
            TraceLogger.Log(
                String.Format("GET SAMPLE          req rcvd  ReqId: {0}",
                    getSampleRequest.RequestId.Substring(0, 8)),
                _TraceCategoryName,
                Commands.GetSample.ToString());
#endif

            GetSample(getSampleRequest);

            CurrentFrame = new byte[0];
        }

        #endregion

        #region Event Response Delegates

        protected void RaiseOnDeviceArrivalEventRequest(DeviceManagerEventRequest deviceArrival)
        {
            if (DeviceArrivaEventRequestHandlerDelegate != null)
                DeviceArrivaEventRequestHandlerDelegate(deviceArrival);
        }

        protected void RaiseOnDeviceRemovalEventRequest(DeviceManagerEventRequest deviceRemoval)
        {
            if (DeviceRemovalEventRequestHandlerDelegate != null)
                DeviceRemovalEventRequestHandlerDelegate(deviceRemoval);
        }

        #endregion

        #region Socket Server Helper Methods

        protected void SendVideoFrame(BERRequest request, string formatType, BaseSocketServer socketServer)
        {
            if (socketServer != null)
            {
                // Compose response.
                BERResponse response = new BERResponse()
                {
                    RequestId = request.RequestId,
                    MessageType = BERMessageType.MT_BER_DATA,
                    BiometricSample = new BERBiometricSample()
                };

                response.BiometricSample.Data = CurrentFrame;
                response.BiometricSample.Format = formatType;
                response.Return = new BERReturn();

                // Error if no frame available.
                if (response.BiometricSample.Data == null || response.BiometricSample.Data.Length == 0)
                {
                    response.Return.ReturnValue = ReturnValueCode.Fail;
                    response.Return.FailureReason = FailureReasonCode.NoFrameAvailable;
                }
                else
                {
                    response.Return.ReturnValue = ReturnValueCode.OK;
                    response.Return.FailureReason = FailureReasonCode.NoError;
                }

                SocketMessage socketResponse = new SocketMessage
                {
                    IsRequest = false,
                    CorrelationID = response.RequestId,
                    Message = response.Serialize()
                };

                if (request.RequestCode == BERRequestCode.IntermediateGetImage)
                {
                    socketResponse.MessageType = MessageType.MT_GETFRAMERESPONSE;

#if TRACE
                    TraceLogger.Log(
                        String.Format("GET FRAME           rsp sent  ReqId: {0}  {1}",
                            response.RequestId.Substring(0, 8),
                            response.Return.FailureReason),
                        _TraceCategoryName,
                        Commands.GetFrame.ToString());
#endif
                }
                else
                {
                    socketResponse.MessageType = MessageType.MT_GETSAMPLERESPONSE;

#if TRACE
                    TraceLogger.Log(
                       String.Format("GET SAMPLE          rsp sent  ReqId: {0}  {1}",
                           response.RequestId.Substring(0, 8),
                           response.Return.FailureReason),
                       _TraceCategoryName,
                       Commands.GetSample.ToString());
#endif
                }

                socketServer.Send(socketResponse);
            }
        }

        #endregion

        #region Socket Server Thread Launch Methods

        protected void StartXmlSocket(Object state)
        {
            XmlSocketServer = new XmlSocketServer(XmlSocketServerPort);

            XmlSocketServer.OnSocketServerStarted +=
                new BaseSocketServer.SocketServerStartedHandler(XmlSocketServer_OnSocketServerStarted);

            XmlSocketServer.OnSubscriptionRequest +=
                new India.Gov.OBBERIA.EC.SocketServer.Delegates.DeviceCommandRequestHandler(
                    XmlSocketServer_OnSubscriptionRequest);

            XmlSocketServer.OnStartCaptureRequest +=
                new India.Gov.OBBERIA.EC.SocketServer.Delegates.DeviceCommandRequestHandler(
                    XmlSocketServer_OnStartCaptureRequest);

            XmlSocketServer.OnForceCaptureRequest +=
                new India.Gov.OBBERIA.EC.SocketServer.Delegates.DeviceCommandRequestHandler(
                    XmlSocketServer_OnForceCaptureRequest);

            XmlSocketServer.OnStopCaptureRequest +=
                new India.Gov.OBBERIA.EC.SocketServer.Delegates.DeviceCommandRequestHandler(
                    XmlSocketServer_OnStopCaptureRequest);

            XmlSocketServer.OnCaptureCompleteResponse +=
                new India.Gov.OBBERIA.EC.SocketServer.Delegates.DeviceEventResponseHandler(
                     XmlSocketServer_OnCaptureCompleteResponse);

            TraceLogger.Log(
                String.Format("XML Svr Start       Port: {0}",
                    XmlSocketServerPort),
                _TraceCategoryName,
                Common.Create.ToString());

            XmlSocketServer.Start();

            TraceLogger.Log(
                String.Format("XML Svr Exit        Port: {0}",
                    XmlSocketServerPort),
                _TraceCategoryName,
                Common.Create.ToString());
        }

        protected void StartVideoSocket(Object state)
        {
            VideoSocketServer = new VideoSocketServer(VideoSocketServerPort);

            VideoSocketServer.OnSocketServerStarted +=
                new BaseSocketServer.SocketServerStartedHandler(VideoSocketServer_OnSocketServerStarted);

            VideoSocketServer.OnFrameRequest +=
                new VideoSocketServer.FrameRequestHandler(VideoSocketServer_OnFrameRequest);

            TraceLogger.Log(
                String.Format("Video Svr Start     Port: {0}",
                    VideoSocketServerPort),
                _TraceCategoryName,
                Common.Create.ToString());

            VideoSocketServer.Start();

            TraceLogger.Log(
                String.Format("Video Svr Exit      Port: {0}",
                    VideoSocketServerPort),
                _TraceCategoryName,
                Common.Create.ToString());
        }

        protected void StartSampleSocket(Object state)
        {
            SampleSocketServer = new SampleSocketServer(SampleSocketServerPort);

            SampleSocketServer.OnSocketServerStarted +=
                new BaseSocketServer.SocketServerStartedHandler(SampleSocketServer_OnSocketServerStarted);

            SampleSocketServer.OnSampleRequest +=
                new SampleSocketServer.SampleRequestHandler(SampleSocketServer_OnSampleRequest);

            TraceLogger.Log(
                String.Format("Sample Svr Start    Port: {0}",
                    SampleSocketServerPort),
                _TraceCategoryName,
                Common.Start.ToString());

            SampleSocketServer.Start();

            TraceLogger.Log(
                String.Format("Sample Svr Exit     Port: {0}",
                    SampleSocketServerPort),
                _TraceCategoryName,
                Common.Start.ToString());
        }

        #endregion

        #region Socket Server Thread Synchronization Methods

        protected void XmlSocketServer_OnSocketServerStarted()
        {
            _ThreadNotifyingEvent.Set();
        }

        protected void VideoSocketServer_OnSocketServerStarted()
        {
            _ThreadNotifyingEvent.Set();
        }

        protected void SampleSocketServer_OnSocketServerStarted()
        {
            _ThreadNotifyingEvent.Set();
        }

        #endregion
    }
}
