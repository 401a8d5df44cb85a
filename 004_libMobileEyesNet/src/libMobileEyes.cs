using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Drawing;
using System.Text;

namespace libMobileEyes.Net
{
    public struct IrisImage
    {
        public RME_Error ErrorCode;
        public Bitmap Image;        // Image of iris
        public Bitmap Overlay;      // Graphic display of events of interest in selected result
    }

    public enum RME_DeviceChangeEvent     // Used with DeviceChangedCallBack delegate for asynchronous device error handling.
    {
        DEVICE_REMOVED = 0,             // The device has been physically removed.
        DEVICE_INSERTED = 1,            // The device was just inserted, and is not yet ready for use.
        DEVICE_PROGRAMMING = 2          // The device was just inserted, and is busy performing auto-programming of outdated device firmware or non-volatile memory.  The device may not be ready for use for some time.  When done, you should receive a DEVICE_INSERTED event.
    }

    public enum RME_IrisError {       // IOS / SDK COMPATABILITY: DO NOT MAKE CHANGES TO CONSTANTS WITHOUT COMMUNICATING WITH THE IOS AND ANDROID TEAMS.
        QUAL_IRIS_OK = 0,
        QUAL_NO_IRIS = 1,
        QUAL_POOR_FOCUS = 2,
        QUAL_IRIS_OCCLUDED = 3,
        QUAL_PUPIL_DILATED = 4,
        QUAL_HORIZ_MISALIGN = 5,
        QUAL_VERT_MISALIGN = 6,
        QUAL_NO_ENCODER = 7              // Not used - Report only by Foundation v2.1.1 to v2.3.x: MobileEyesFoundation is missing IrisCode SDK
    }

    public enum RME_DevMake {
        MAKE_UNKNOWN = 0,
        MAKE_ALTELIO = 1,
    }

    public enum RME_DevModel {
        MODEL_UNKNOWN = 0,
        MODEL_MOBILE_EYES_1 = 1,
        MODEL_MOBILE_EYES_EXTREME = 2,
    }

    public enum RME_Error {
        RC_SUCCESS = 0,
        RC_INVALID_ARGUMENT = 1,
        RC_INVALID_HANDLE = 2,
        RC_CAMERA_ERROR = 3,
        RC_TIMEOUT = 4,
        RC_NO_DEVICE = 5,
        RC_TOO_MANY_DEVICES = 6,
        RC_BAD_IMAGE = 7,
        RC_OPERATION_CANCELED = 8,
        RC_NOT_INITIALIZED = 9,
        RC_FAILED_LEFT_EYE = 10,
        RC_FAILED_RIGHT_EYE = 11,
        RC_FAILED_BOTH_EYES = 12,
        RC_WRONG_STATE = 13,
        RC_NOT_IMPLEMENTED = 14,
        RC_BUSY = 15,
        RC_BAD_FIRMWARE = 16,
        RC_INIT_FAILED = 17,
        RC_NOFILE = 18,
        RC_UPDATEFAILED = 19,
        RC_BAD_FPGA_VERISON = 20,
        RC_FOUNDATION_CONFIG_ERROR = 21,
        RC_FOUNDATION_UNKNOWN_ERROR = 22,
        RC_UNKNOWN = 65535,
    }

    public enum RME_EyeType {
        RC_RIGHT_EYE = 0,
        RC_LEFT_EYE = 1,
        RC_BOTH_EYES = 2,
        RC_NEITHER_EYE = -1,
    }

    public enum RME_CapturePurpose {
        RC_PURPOSE_UNKNOWN = 1,
        RC_PURPOSE_ENROLL = 2,
        RC_PURPOSE_IDENTIFY = 3,
        RC_PURPOSE_VERIFY = 4,
    }

    /// <summary>
    /// Passed by reference to native capture, so field order, types and Pack = 4 must match the
    /// native structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct IrisImageQualityInfo       // Quality values reported for a captured iris image
    {
        public UInt32 IrisRadius;
        public UInt32 IrisCenterX;
        public UInt32 IrisCenterY;
        public UInt32 IrisPercentVisible;
        public UInt32 IrisAverageIntensity;
        public UInt32 PupilRadius;
        public UInt32 PupilCenterX;
        public UInt32 PupilCenterY;
        public UInt32 FocusValue;
        public UInt32 ExpectedIrisDiameter;
        public float IrisScleraContrast;
        public float IrisPupilContrast;
        public float IrisTextureEnergy;
        public float IrisQualityScore;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MobileEyesDevInfo       // Information about the device.
    {
        public RME_DevMake Make;              // Not currently used
        public RME_DevModel Model;            // There are currently two known models MODEL_MOBILE_EYES_1 and MODEL_MOBILE_EYES_EXTREME
        public UInt32 SerialNumber;           
    };

    /// <summary>
    /// This public form is only filled from the private MobileEyesDeviceInfo and is never passed to
    /// native code here, so its string field needs no fixed size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MobileEyesDevInfo2       // Information about the device.
    {
        public RME_DevMake Make;              // Not currently used
        public RME_DevModel Model;            // There are currently two known models MODEL_MOBILE_EYES_1 and MODEL_MOBILE_EYES_EXTREME
        public UInt32 SerialNumberMe;         // This is the old Mobile Eyes serial number. It will be unused in new products.
        public string SerialNumberMex;        // This is the Mobile Eyes Extreme serial number. It will be unused in older products.
    };

    /// <summary>
    /// Native code hands this over by pointer in the live video callback, so its layout must match
    /// the native structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct IrisCaptureState           // Passed back into FrameCallBack
    {
        public RME_EyeType WhichEye;         // Which eye was passed back.  WhichEye == RC_RIGHT_EYE when capturing only one eye.
        public UInt32 Focus;                 // Relative focus value.  Higher is better.
        public UInt32 QueuedImages;          // The number of images queued for Iris Processing.
        public UInt32 ProcessedImages;       // The number of images actually sent to Iris Processing.
        public UInt32 ImagesToCapture;       // The total number of images that will be captured after this one.  This value counts down as images are captured.
        public RME_IrisError LastError;      // This is the error code for Iris Processing and is NOT affected by the value of Thresholds.ImageQuality
    }

    public delegate void FrameCallBack(Bitmap frame, IrisCaptureState state);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DeviceChangedCallBack(RME_DeviceChangeEvent devChange);

	public class libMobileEyes
	{
        /// <summary>
        /// The two pointers point into arrays pinned by RME_StartCapture and are valid only inside
        /// its fixed block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct IrisImageFromCamera
        {
            public RME_IrisError ErrorCode;         // The error code as loaded by RME_DualIrisImageCapture.
            public unsafe byte* Image;              // Pointer to the image to be returned to the caller
            public Int32 ImageBufferSize;           // For Extract.  The length (in bytes) of the Image buffer provided by the caller.  It must be at least 1/4 times the width*height.
            public Int32 ReturnedImageSize;         // Manipulated by Extract and subsequent functions.  This must always reflect the length (in bytes) of image data in the Image buffer.
            public unsafe byte* Overlay;            // Pointer to the overlay image to be returned to the caller
            public Int32 OverlayBufferSize;         // For Extract.  The length (in bytes) of the Overlay buffer provided by the caller.  This is the same as the ImageBufferSize.
            public Int32 ReturnedOverlaySize;       // This is filled in only after calling Serialize.
        };

        // Mirror structure to the C++ structure.
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct MobileEyesDeviceInfo       // Information about the device.  NOTE:  All of the strings contained in this structure are guaranteed to be zero-terminated.
        {
            public RME_DevMake Make;              // Not currently used
            public RME_DevModel Model;            // There are currently two known models MODEL_MOBILE_EYES_1 and MODEL_MOBILE_EYES_EXTREME
            public UInt32 SerialNumberMe;         // This is the old Mobile Eyes serial number. It will be unused in new products.
            /// <summary>
            /// A fixed 16-byte inline array keeps the layout equal to the native structure. The
            /// marshaler copies exactly SizeConst bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] SerialNumberMex;        // This is the Mobile Eyes Extreme serial number. It will be unused in older products. This array is null terminated
        };

        public RME_Error RME_Initialize()
        {
            string s = "";
            return RME_Initialize(s);
        }
        public unsafe RME_Error RME_Initialize(string foundationConfigPath)
        {
            RME_Error ret = RME_Error.RC_SUCCESS;
           
            // The delegate is kept in a field so the garbage collector cannot reclaim it while
            // native code still holds its function pointer. A delegate held only in a local would
            // be collected after registration, and the next device event would call into freed
            // memory. It is registered below even when Initialize fails.
            deviceChanged = new DeviceChangedCallBack(libDeviceChangedCallBack);

            // A null path throws NullReferenceException here, while an empty path selects the
            // native Initialize that takes no path. The path is encoded as ASCII, so any non-ASCII
            // character becomes '?'. It is passed with an explicit byte count rather than a
            // terminating zero.
            if (foundationConfigPath.Length > 0)
            {
                Encoding enc = Encoding.ASCII;
                byte[] bytepath = enc.GetBytes(foundationConfigPath);

                fixed (byte* ptrPath = bytepath)
                {
                    UInt32 nsize = (UInt32)bytepath.Length;
                    ret = Initialize(ptrPath, nsize);
                }
            }
            else
            {
                ret = Initialize();
            }
            
            SetDeviceChangedHandler(deviceChanged);
            
            if (ret == RME_Error.RC_SUCCESS)
            {
                // For the same reason, the video delegate lives in a field for as long as this
                // instance. Live video is registered only after a successful Initialize, and its
                // return code then replaces ret.
                callback = new VideoCallback(libFrameCallBack);
                ret = SetLiveVideoCallback(callback);
            }

            return ret;
        }
        [DllImport("libMobileEyesAutoCapture.dll", EntryPoint = "?Initialize@MobileEyes@@YG?AW4MobileEyesRet@1@XZ", CallingConvention = CallingConvention.StdCall)]
        private static extern RME_Error Initialize();
        [DllImport("libMobileEyesAutoCapture.dll", EntryPoint = "?Initialize@MobileEyes@@YG?AW4MobileEyesRet@1@PBDI@Z", CallingConvention = CallingConvention.StdCall)]
        private unsafe static extern RME_Error Initialize(byte* path, UInt32 length);

        [DllImport("libMobileEyesAutoCapture.dll", EntryPoint = "?GetDeviceInfo@MobileEyes@@YG?AW4MobileEyesRet@1@AAUMobileEyesDevInfo@1@@Z", CallingConvention = CallingConvention.StdCall)]
        public static extern RME_Error GetDeviceInfo(ref MobileEyesDevInfo info);

        [DllImport("libMobileEyesAutoCapture.dll", EntryPoint = "?GetDeviceInfo@MobileEyes@@YG?AW4MobileEyesRet@1@AAUMobileEyesDevInfo2@1@@Z", CallingConvention = CallingConvention.StdCall )]
        private static extern RME_Error GetDeviceInfo(ref MobileEyesDeviceInfo info);

        public RME_Error RME_GetDeviceInfo(ref MobileEyesDevInfo info)
        {
            RME_Error ret = GetDeviceInfo(ref info);
            return ret;
        }
        public RME_Error RME_GetDeviceInfo(ref MobileEyesDevInfo2 info)
        {
            RME_Error ret;
            MobileEyesDeviceInfo info2;
            info2 = new MobileEyesDeviceInfo();
            ret = GetDeviceInfo(ref info2);

            info.Make                = info2.Make;
            info.Model               = info2.Model;        
            info.SerialNumberMe      = info2.SerialNumberMe; 
            // Copies bytes up to the first zero, or all 16 if none is zero, and each byte becomes
            // the char with the same code point. If the first byte is zero, the field is left
            // null. Make, model and the old serial number are copied even when ret reports a
            // failure.
            info.SerialNumberMex = null;
            for (int i=0; i < info2.SerialNumberMex.Length; i++)
            {
                if (info2.SerialNumberMex[i] == 0)
                    break;

                info.SerialNumberMex += (char)info2.SerialNumberMex[i];
            }          
            return ret;
        }

        /// <summary>
        /// Folds the per-eye iris quality code into RME_Error. QUAL_IRIS_OK gives RC_SUCCESS and
        /// QUAL_NO_ENCODER gives RC_FOUNDATION_UNKNOWN_ERROR. Every other quality code gives
        /// RC_BAD_IMAGE, which RME_StartCapture uses to skip bitmap decoding for that eye.
        /// </summary>
        private static RME_Error IrisCodeToErrorCode(RME_IrisError irisError)
        {
            if (irisError == RME_IrisError.QUAL_IRIS_OK)
                return RME_Error.RC_SUCCESS;
            else if (irisError == RME_IrisError.QUAL_NO_ENCODER)
                return RME_Error.RC_FOUNDATION_UNKNOWN_ERROR;
            else
                return RME_Error.RC_BAD_IMAGE;
        }

        public unsafe RME_Error RME_StartCapture
        (FrameCallBack frameHandler,        // This will be called periodically to notify the user when new images are available.
         ref IrisImage LeftEye,             // Structure for holding the acquired left eye.
         ref IrisImageQualityInfo LeftEyeQuality,  // Structure holding the reported quality info for the image
         ref IrisImage RightEye,            // Structure for holding the acquired right eye.
         ref IrisImageQualityInfo RightEyeQuality, // Structure holding the reported quality info for the image
         UInt32 CaptureTimeoutPeriod,       // Number of milliseconds to wait until acquisition is complete.  This value must be greater than the latency and must account for the amount of time needed to retrieve Iris Codes and Iris Quality values.
         RME_CapturePurpose Purpose,        // I: Why was image taken? Which thresholds to use?
         RME_EyeType WhichEye)              // Capture just one eye or both eyes?
        {
            // Replaces the live frame handler; it stays in effect after this method returns.
            frameCallBack = frameHandler;

            RME_Error ret = RME_Error.RC_SUCCESS;

            // Allocate a buffer for each image.
            UInt32 buf_size = GetBmpSize(640, 480);
            // All four buffers get the native size for a 640 by 480 bitmap, because each overlay
            // buffer must match its image buffer size.
            byte[] leftImage    = new byte[buf_size];
            byte[] rightImage   = new byte[buf_size];
            byte[] leftOverlay  = new byte[buf_size];
            byte[] rightOverlay = new byte[buf_size];
            

            if (ret == RME_Error.RC_SUCCESS)
            {
                // The fixed block pins all four arrays for the whole blocking native call, which
                // writes image and overlay data through these pointers. The pointers are invalid
                // once the block ends, so the bitmaps below are decoded from the managed arrays
                // instead.
                fixed (byte* pLeftImage = leftImage, pRightImage = rightImage, pLeftOverlay = leftOverlay, pRightOverlay = rightOverlay)
                {   
                    IrisImageFromCamera LeftEyeReturn;
                    LeftEyeReturn = new IrisImageFromCamera();

                    IrisImageFromCamera RightEyeReturn;
                    RightEyeReturn = new IrisImageFromCamera();
                   
                    // Preset to OK, so an eye whose code the native side leaves unchanged maps to
                    // RC_SUCCESS.
                    LeftEyeReturn.ErrorCode        = RME_IrisError.QUAL_IRIS_OK;
                    LeftEyeReturn.Image            = pLeftImage;
                    LeftEyeReturn.ImageBufferSize  = leftImage.Length;
                    LeftEyeReturn.Overlay          = pLeftOverlay;
                    LeftEyeReturn.OverlayBufferSize= leftOverlay.Length;

                    RightEyeReturn.ErrorCode       = RME_IrisError.QUAL_IRIS_OK;
                    RightEyeReturn.Image           = pRightImage;
                    RightEyeReturn.ImageBufferSize = rightImage.Length;
                    RightEyeReturn.Overlay         = pRightOverlay;
                    RightEyeReturn.OverlayBufferSize = rightOverlay.Length;

                    // This is a blocking call that will run until capture is complete or timeout expires.
                    ret = StartCapture(CaptureTimeoutPeriod, Purpose, WhichEye, ref LeftEyeReturn, ref LeftEyeQuality, ref RightEyeReturn, ref RightEyeQuality);
                    // Each eye's ErrorCode comes from its own quality code, not from ret. The call
                    // can therefore fail while an eye still reports RC_SUCCESS, so callers need to
                    // check both.
                    LeftEye.ErrorCode = IrisCodeToErrorCode(LeftEyeReturn.ErrorCode);
                    RightEye.ErrorCode = IrisCodeToErrorCode(RightEyeReturn.ErrorCode);                    
                }

                // Capture function fills in image & overlay.  Convert to Bitmap.
                LeftEye.Image = null;
                LeftEye.Overlay = null;
                // Decoding is skipped only for RC_BAD_IMAGE, so it is still tried after a timeout
                // or any other failing return code. A buffer that holds no decodable image lands
                // in the catch and leaves the field null. If the image decodes but the overlay
                // does not, Image stays set and Overlay stays null. Both fields are cleared first,
                // so no bitmap from an earlier call remains.
                if (LeftEye.ErrorCode != RME_Error.RC_BAD_IMAGE)
                {
                    try        // Leave fields empty if there's a problem reading the bitmaps.
                    {
                        // The stream is left open because GDI+ requires a Bitmap's source stream
                        // to stay open for the Bitmap's lifetime.
                        LeftEye.Image   = new Bitmap(new MemoryStream(leftImage, false));
                        LeftEye.Overlay = new Bitmap(new MemoryStream(leftOverlay, false));
                    }
                    catch (Exception) { }
                }

                RightEye.Image = null;
                RightEye.Overlay = null;
                if (RightEye.ErrorCode != RME_Error.RC_BAD_IMAGE)
                {
                    try        // Leave fields empty if there's a problem reading the bitmaps.
                    {
                        RightEye.Image   = new Bitmap(new MemoryStream(rightImage, false));
                        RightEye.Overlay = new Bitmap(new MemoryStream(rightOverlay, false));
                    }
                    catch (Exception) { }
                }
            }

            return ret;
        }

        public RME_Error RME_Cancel()
        {
            RME_Error ret = Cancel();
            return ret;
        }
        public RME_Error RME_Close()
        {
            RME_Error ret = Close();
            return ret;

        }
        public bool RME_IsCameraConnected()
        {
            bool ret = IsCameraConnected();
            return ret;
        }


        [DllImport("libMobileEyesAutoCapture.dll", EntryPoint = "?DualIrisImageCapture@MobileEyes@@YG?AW4MobileEyesRet@1@PAUIrisImageFromCamera@1@0IW4EncodePurpose@1@W4EyeType@1@@Z", CallingConvention = CallingConvention.StdCall)]
        private static extern RME_Error StartCapture
		(ref IrisImageFromCamera LeftEyeReturn,
		 ref IrisImageFromCamera RightEyeReturn,        // O: This must be set up by the caller to provide preview, overlay, and thumbnail buffers and sizes.
		 UInt32 CaptureTimeoutPeriod,                   // I: Max ms to wait before returning
		 RME_CapturePurpose Purpose,                    // I: Why was image taken? Which thresholds to use?
		 RME_EyeType WhichEye);                         // I: Which eye(s) to capture (RMIL_LEFT_EYE, RMIL_RIGHT_EYE, RMIL_BOTH_EYES)

        [DllImport("libMobileEyesAutoCapture.dll", EntryPoint = "?DualIrisImageCaptureQuality@MobileEyes@@YG?AW4MobileEyesRet@1@IW4EncodePurpose@1@W4EyeType@1@PAUIrisImageFromCamera@1@PAUIrisImageQualityInfo@1@23@Z", CallingConvention = CallingConvention.StdCall)]
        private static extern RME_Error StartCapture
        (UInt32             CaptureTimeoutPeriod,       // Number of milliseconds to wait until acquisition is complete.  This value must be greater than the latency and must account for the amount of time needed to retrieve Iris Codes and Iris Quality values.
         RME_CapturePurpose Purpose,                    // Why was image taken? Which thresholds to use?
         RME_EyeType        WhichEye,                   // Which eye(s) to capture (RMIL_LEFT_EYE, RMIL_RIGHT_EYE, RMIL_BOTH_EYES)
		 ref IrisImageFromCamera LeftEyeReturn,         // This must be set up by the caller to provide preview, overlay, and thumbnail buffers and sizes.
         ref IrisImageQualityInfo LeftEyeQuality,
		 ref IrisImageFromCamera RightEyeReturn,
         ref IrisImageQualityInfo RightEyeQuality);

        [DllImport("libMobileEyesAutoCapture.dll", EntryPoint = "?Cancel@MobileEyes@@YG?AW4MobileEyesRet@1@XZ", CallingConvention = CallingConvention.StdCall)]
        private static extern RME_Error Cancel();
        [DllImport("libMobileEyesAutoCapture.dll", EntryPoint = "?Close@MobileEyes@@YG?AW4MobileEyesRet@1@XZ", CallingConvention = CallingConvention.StdCall)]
        private static extern RME_Error Close();
        /// <summary>
        /// The native function returns a one-byte C++ bool. Without the I1 return attribute, the
        /// marshaler would read a four-byte Win32 BOOL and could treat leftover upper bytes as
        /// true.
        /// </summary>
        [DllImport("libMobileEyesAutoCapture.dll", EntryPoint = "?IsCameraConnected@MobileEyes@@YG_NXZ", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsCameraConnected();

        [DllImport("libMobileEyesAutoCapture.dll", EntryPoint = "?SetLiveVideoCallback@MobileEyes@@YG?AW4MobileEyesRet@1@P6GXPBEIQBUIrisCaptureState@1@@Z@Z", CallingConvention = CallingConvention.StdCall)]
        private static extern RME_Error SetLiveVideoCallback(VideoCallback callBack);
        [DllImport("libMobileEyesAutoCapture.dll", EntryPoint = "?SetDeviceChangedHandler@MobileEyes@@YG?AW4MobileEyesRet@1@P6AXW4DeviceChangeEvent@1@@Z@Z", CallingConvention = CallingConvention.StdCall)]
        private static extern RME_Error SetDeviceChangedHandler(DeviceChangedCallBack handler);

        VideoCallback callback;
        DeviceChangedCallBack deviceChanged;

        /// <summary>
        /// Must match the native callback signature: a byte pointer, a byte count and a pointer to
        /// IrisCaptureState.
        /// </summary>
        private unsafe delegate void VideoCallback(byte* buffer, uint size, IrisCaptureState* state);
        private FrameCallBack frameCallBack;
        /// <summary>
        /// Frames with a null buffer are dropped. The state is copied field by field into a managed
        /// struct and the pixel data into a managed array, so nothing handed on refers to native
        /// memory after this returns. Each frame handed to the handler is a new Bitmap.
        /// </summary>
        private unsafe void libFrameCallBack(byte* buffer, uint size, IrisCaptureState* state)
        {
            if (buffer != null)
            {
                IrisCaptureState managedCaptureState = new IrisCaptureState();
                managedCaptureState.Focus           = state->Focus;
                managedCaptureState.ImagesToCapture = state->ImagesToCapture;
                managedCaptureState.LastError       = state->LastError;
                managedCaptureState.ProcessedImages = state->ProcessedImages;
                managedCaptureState.QueuedImages    = state->QueuedImages;
                managedCaptureState.WhichEye        = state->WhichEye;

                byte[] bufData = new byte[size];
                for (int i = 0; i < size; i++)
                {
                    bufData[i] = buffer[i];
                }

                // frameCallBack is set only by RME_StartCapture and stays set afterwards. Frames
                // arriving before the first capture are dropped undecoded, and later frames still
                // go to the last handler given.
                if (frameCallBack != null)
                    frameCallBack(new Bitmap(new MemoryStream(bufData)), managedCaptureState);
            }            
        }

        public DeviceChangedCallBack DeviceChangedHandler;
        /// <summary>
        /// DeviceChangedHandler is a public field that may be null or replaced at any time, and
        /// events arriving while it is null are dropped.
        /// </summary>
        private void libDeviceChangedCallBack(RME_DeviceChangeEvent devChange)
        {
            if (DeviceChangedHandler != null)
                DeviceChangedHandler(devChange);
        }

        /// <summary>
        /// Returns the buffer size in bytes for a bitmap of the given width and height.
        /// RME_StartCapture uses it for all four buffers.
        /// </summary>
        [DllImport("libMobileEyesAutoCapture.dll", EntryPoint = "?GetBmpSize@MobileEyes@@YGHHH@Z", CallingConvention = CallingConvention.StdCall)]
        private static extern UInt32 GetBmpSize(UInt32 width, UInt32 height);
     
	}
}
