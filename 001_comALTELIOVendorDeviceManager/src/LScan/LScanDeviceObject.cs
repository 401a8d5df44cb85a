using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;

using India.Gov.OBBERIA.EC.Utilities;
using India.Gov.OBBERIA.EC.Messages;
using TPAPI.NetWrapper;

namespace com.ALTELIO.VendorDeviceManager.LScan
{
    /// <summary>
    /// The slap scanner's device object: drives the scanner through TPAPI.NetWrapper and serves
    /// its preview frames and captured sample on the base class's socket servers.
    /// </summary>
    public class LScanDeviceObject : BaseDeviceObject
    {
        /// <summary>
        /// Preview frames and samples both go out as 8-bit grey BMP files.
        /// </summary>
        private const string _ImageFormat = "BMP";

        #region Member Variables

        private TpApi _TpApi;
        private TpApiDevice _TpDevice;
        private TpApiDevice.s_devInfo _DeviceInfo;
        private bool _Subscribed = false;
        private byte[] _Sample;

        #endregion

        #region IDeviceObject Methods

        public override void Initialize()
        {
            XmlSocketServerPort = Convert.ToInt32(ConfigurationManager.AppSettings["SlapXmlSocketServerPort"]);
            VideoSocketServerPort = Convert.ToInt32(ConfigurationManager.AppSettings["SlapVideoSocketServerPort"]);
            SampleSocketServerPort = Convert.ToInt32(ConfigurationManager.AppSettings["SlapSampleSocketServerPort"]);
            DeviceUri = IPAddress.Loopback.ToString() + ":" + XmlSocketServerPort;

            StartSocketServer(StartXmlSocket);
            StartSocketServer(StartVideoSocket);
            StartSocketServer(StartSampleSocket);

            OpenScanner();
            DeviceArrival();
        }

        public override void Shutdown()
        {
            if (_TpDevice != null)
            {
                DeviceManagerEventRequest removal = new DeviceManagerEventRequest();
                removal.RequestId = Guid.NewGuid().ToString();
                removal.Removal = DescribeDevice();

                if (!_CaptureComplete)
                    _TpDevice.CaptureControl(TpApiDevice.eCapControl.CC_CANCEL_CAPTURE);
                _TpDevice.CloseDevice();
                _TpDevice = null;
                _TpApi.TpApi_TerminateAPI();

                TraceLogger.Log(String.Format("Scanner Closed      {0}", removal.Removal.SerialNumber),
                    _TraceCategoryName, Common.Shutdown.ToString());

                RaiseOnDeviceRemovalEventRequest(removal);
            }
        }

        public override void Subscribe(DeviceCommandRequest subscriptionRequest)
        {
            _Subscribed = subscriptionRequest.Subscription.Subscribe;
        }

        /// <summary>
        /// Starts an auto-capture of the slap that the position names, leaving out the missing
        /// fingers; the preview size follows the SlapVideoSize setting.
        /// </summary>
        public override FailureReasonCode StartCapture(DeviceCommandRequest startCaptureRequest)
        {
            TpApiDevice.eCaptureType capType;
            uint fingerMap;

            if (_TpDevice == null)
                return FailureReasonCode.DeviceNotReady;
            if (!_CaptureComplete)
                return FailureReasonCode.CaptureInProgress;
            if (!GetCaptureType(startCaptureRequest.StartCapture.BiometricPosition, out capType, out fingerMap))
                return FailureReasonCode.InvalidBiometricPosition;

            if (startCaptureRequest.StartCapture.MissingBiometrics != null)
            {
                foreach (DeviceCommandRequestStartCaptureMissingBiometric missing in startCaptureRequest.StartCapture.MissingBiometrics)
                    fingerMap &= ~GetFingerBit(missing.BiometricPosition);
            }

            CurrentFrame = null;
            _Sample = null;
            _CaptureComplete = false;

            TpApiError tpApiErr = _TpDevice.StartPreviewDFC(capType,
                TpApiDevice.eCaptureMode.CMODE_AUTO_CAP | TpApiDevice.eCaptureMode.CMODE_AUTO_CAP_WITH_PREVIEW,
                fingerMap, GetVideoSize(capType));
            if (tpApiErr != TpApiError.TPAPI_NOERROR)
            {
                _CaptureComplete = true;
                TraceLogger.Log(String.Format("Scanner Preview     {0}", tpApiErr), _TraceCategoryName, Commands.StartCapture.ToString());
                return FailureReasonCode.UnspecifiedError;
            }
            return FailureReasonCode.NoError;
        }

        /// <summary>
        /// Interrupts any capture under way and drops what it had captured.
        /// </summary>
        public override FailureReasonCode ForceCapture(DeviceCommandRequest forceCaptureRequest)
        {
            if (_TpDevice == null)
                return FailureReasonCode.DeviceNotReady;
            if (!_CaptureComplete)
                _TpDevice.CaptureControl(TpApiDevice.eCapControl.CC_CANCEL_CAPTURE);
            _CaptureComplete = true;
            CurrentFrame = null;
            _Sample = null;
            return FailureReasonCode.NoError;
        }

        /// <summary>
        /// Interrupts any capture under way by taking the image now on the platen, which becomes
        /// the sample.
        /// </summary>
        public override FailureReasonCode StopCapture(DeviceCommandRequest stopCaptureRequest)
        {
            if (_TpDevice == null)
                return FailureReasonCode.DeviceNotReady;
            if (!_CaptureComplete && _TpDevice.CaptureControl(TpApiDevice.eCapControl.CC_CAPTURE_IMAGE) != TpApiError.TPAPI_NOERROR)
                return FailureReasonCode.UnspecifiedError;
            return FailureReasonCode.NoError;
        }

        public override void GetFrame(BERRequest getFrameRequest)
        {
            SendVideoFrame(getFrameRequest, _ImageFormat, VideoSocketServer);
        }

        public override void GetSample(BERRequest getSampleRequest)
        {
            CurrentFrame = _Sample;
            SendVideoFrame(getSampleRequest, _ImageFormat, SampleSocketServer);
        }

        #endregion

        #region Public Interface

        /// <summary>
        /// Tells the Device Manager of the open scanner: its model and serial number, the host and
        /// the XML socket's address. Without an open scanner there is nothing to tell.
        /// </summary>
        public void DeviceArrival()
        {
            if (_TpDevice != null)
            {
                DeviceManagerEventRequest arrival = new DeviceManagerEventRequest();
                arrival.RequestId = Guid.NewGuid().ToString();
                arrival.Arrival = DescribeDevice();
                RaiseOnDeviceArrivalEventRequest(arrival);
            }
        }

        #endregion

        #region Scanner Helper Methods

        private void StartSocketServer(WaitCallback socketServer)
        {
            _ThreadNotifyingEvent.Reset();
            ThreadPool.QueueUserWorkItem(socketServer);
            _ThreadNotifyingEvent.WaitOne();
        }

        private void OpenScanner()
        {
            uint devCnt = 1;
            TpApiDevice[] devList = new TpApiDevice[devCnt];

            _TpApi = new TpApi();
            TpApiError tpApiErr = _TpApi.TpApi_InitializeApi();
            if (tpApiErr == TpApiError.TPAPI_NOERROR)
                tpApiErr = _TpApi.TpApi_GetDeviceList(ref devCnt, ref devList);
            if (tpApiErr == TpApiError.TPAPI_NOERROR && devCnt == 0)
                tpApiErr = TpApiError.TPAPI_ERROR_NO_FREE_DEVICES;
            if (tpApiErr == TpApiError.TPAPI_NOERROR)
                tpApiErr = devList[0].OpenDevice();
            if (tpApiErr == TpApiError.TPAPI_NOERROR)
            {
                _TpDevice = devList[0];
                _TpDevice.TP_ImgCallBk = ScannerImageCallBack;
                _DeviceInfo = new TpApiDevice.s_devInfo();
                _TpDevice.GetDeviceInfo(ref _DeviceInfo);
            }

            TraceLogger.Log(String.Format("Scanner Open        {0}", tpApiErr), _TraceCategoryName, Common.Start.ToString());
        }

        private DeviceManagerEventRequestDevice DescribeDevice()
        {
            DeviceManagerEventRequestDevice device = new DeviceManagerEventRequestDevice();
            device.Model = new string(_DeviceInfo.assy_model).TrimEnd('\0');
            device.SerialNumber = new string(_DeviceInfo.assy_sn).TrimEnd('\0');
            device.HostName = Dns.GetHostName();
            device.DeviceUri = DeviceUri;
            return device;
        }

        /// <summary>
        /// The slap capture type of a position, with all of its fingers; false for a position that
        /// is not a slap.
        /// </summary>
        private static bool GetCaptureType(BiometricPositionCode position, out TpApiDevice.eCaptureType capType, out uint fingerMap)
        {
            switch (position)
            {
                case BiometricPositionCode.LeftFour:
                    capType = TpApiDevice.eCaptureType.CTYPE_SLAP_LFOUR;
                    fingerMap = TpApiDevice.BIT_LINDEX | TpApiDevice.BIT_LMIDDLE | TpApiDevice.BIT_LRING | TpApiDevice.BIT_LLITTLE;
                    return true;
                case BiometricPositionCode.RightFour:
                    capType = TpApiDevice.eCaptureType.CTYPE_SLAP_RFOUR;
                    fingerMap = TpApiDevice.BIT_RINDEX | TpApiDevice.BIT_RMIDDLE | TpApiDevice.BIT_RRING | TpApiDevice.BIT_RLITTLE;
                    return true;
                case BiometricPositionCode.BothThumbs:
                    capType = TpApiDevice.eCaptureType.CTYPE_SLAP_THUMBS;
                    fingerMap = TpApiDevice.BIT_LTHUMB | TpApiDevice.BIT_RTHUMB;
                    return true;
                default:
                    capType = TpApiDevice.eCaptureType.CTYPE_SLAP_FOUR;
                    fingerMap = 0;
                    return false;
            }
        }

        private static uint GetFingerBit(BiometricPositionCode position)
        {
            switch (position)
            {
                case BiometricPositionCode.RightThumb: return TpApiDevice.BIT_RTHUMB;
                case BiometricPositionCode.RightIndex: return TpApiDevice.BIT_RINDEX;
                case BiometricPositionCode.RightMiddle: return TpApiDevice.BIT_RMIDDLE;
                case BiometricPositionCode.RightRing: return TpApiDevice.BIT_RRING;
                case BiometricPositionCode.RightLittle: return TpApiDevice.BIT_RLITTLE;
                case BiometricPositionCode.LeftThumb: return TpApiDevice.BIT_LTHUMB;
                case BiometricPositionCode.LeftIndex: return TpApiDevice.BIT_LINDEX;
                case BiometricPositionCode.LeftMiddle: return TpApiDevice.BIT_LMIDDLE;
                case BiometricPositionCode.LeftRing: return TpApiDevice.BIT_LRING;
                case BiometricPositionCode.LeftLittle: return TpApiDevice.BIT_LLITTLE;
                default: return 0;
            }
        }

        /// <summary>
        /// The scanner's largest preview for the capture type, or half of it when SlapVideoSize is
        /// "small".
        /// </summary>
        private Size GetVideoSize(TpApiDevice.eCaptureType capType)
        {
            Size videoSize = new Size();
            _TpDevice.GetMaxVideoSize(capType, ref videoSize);
            if (ConfigurationManager.AppSettings["SlapVideoSize"] == "small")
                videoSize = new Size(videoSize.Width / 2, videoSize.Height / 2);
            return videoSize;
        }

        /// <summary>
        /// Runs on the scanner's thread: a preview frame becomes the current frame, the finished
        /// image the sample, announced to a subscribed client.
        /// </summary>
        private int ScannerImageCallBack(TpApiDevice.eCaptureState capState, byte[] imageBuf, Size imgSz)
        {
            switch (capState)
            {
                case TpApiDevice.eCaptureState.CSTATE_PREVIEW:
                    CurrentFrame = ToBitmap(imageBuf, imgSz);
                    break;
                case TpApiDevice.eCaptureState.CSTATE_FINISHED:
                    _Sample = ToBitmap(imageBuf, imgSz);
                    _CaptureComplete = true;
                    if (_Subscribed)
                        SendCaptureComplete();
                    break;
                case TpApiDevice.eCaptureState.CSTATE_CANCELED:
                case TpApiDevice.eCaptureState.CSTATE_ABORTED:
                case TpApiDevice.eCaptureState.CSTATE_FAILED:
                    _CaptureComplete = true;
                    break;
            }
            return 0;
        }

        private void SendCaptureComplete()
        {
            DeviceEventRequest captureComplete = new DeviceEventRequest();
            captureComplete.RequestId = Guid.NewGuid().ToString();

            SocketMessage socketMessage = new SocketMessage
            {
                IsRequest = true,
                MessageType = MessageType.MT_CAPTURECOMPLETEEVENT,
                CorrelationID = captureComplete.RequestId,
                Message = System.Text.Encoding.ASCII.GetBytes(
                    MessageSerializer.Serialize(captureComplete))
            };

#if TRACE
            TraceLogger.Log(
                String.Format("CAPTURE CMPLT       evt sent  ReqId: {0}",
                    captureComplete.RequestId.Substring(0, 8)),
                _TraceCategoryName,
                Events.CaptureComplete.ToString());
#endif

            XmlSocketServer.Send(socketMessage);
        }

        /// <summary>
        /// An 8-bit grey BMP file of a scanner image given one byte a pixel, top row first.
        /// </summary>
        private static byte[] ToBitmap(byte[] pixels, Size size)
        {
            int stride = (size.Width + 3) & ~3;
            int offset = 14 + 40 + 256 * 4;
            MemoryStream bitmap = new MemoryStream(offset + stride * size.Height);
            BinaryWriter writer = new BinaryWriter(bitmap);

            writer.Write((byte)'B');
            writer.Write((byte)'M');
            writer.Write(offset + stride * size.Height);
            writer.Write(0);
            writer.Write(offset);
            writer.Write(40);
            writer.Write(size.Width);
            writer.Write(size.Height);
            writer.Write((short)1);
            writer.Write((short)8);
            writer.Write(0);
            writer.Write(stride * size.Height);
            writer.Write(19685);    // 500 dpi in pixels a metre
            writer.Write(19685);
            writer.Write(256);
            writer.Write(0);
            for (int i = 0; i < 256; i++)
                writer.Write(i * 0x010101);

            byte[] padding = new byte[stride - size.Width];
            for (int row = size.Height - 1; row >= 0; row--)
            {
                writer.Write(pixels, row * size.Width, size.Width);
                writer.Write(padding);
            }
            return bitmap.ToArray();
        }

        #endregion
    }
}
