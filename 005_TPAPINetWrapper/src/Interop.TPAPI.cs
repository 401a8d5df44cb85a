/*
 * Wraps the native TPAPI.dll scanner library so that one device can be driven from managed code
 * through the TpApiDevice class. An instance is built from a registration record, OpenDevice
 * obtains a native handle, and every later call is refused with TPAPI_INVALIDSTATE until that
 * handle exists. A typical order is: construct, assign TP_ImgCallBk, OpenDevice, query or
 * configure, StartPreview or StartPreviewDFC, steer the capture with CaptureControl, then
 * CloseDevice. During a capture the native side calls the private TpApiDevice_ImgCallBk, which
 * copies the unmanaged pixel buffer into a new byte array and hands it to the caller's delegate
 * together with the image size and capture state.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing;

namespace TPAPI.NetWrapper
{
    /// <summary>
    /// Every wrapper method turns the native int result into this enum with a plain cast, which C#
    /// never checks, so a code missing from this list still comes through as an unnamed numeric
    /// value rather than raising an error.
    /// </summary>
    public enum TpApiError : int
    {// Error codes returned by TPAPI functions
        TPAPI_NOERROR = 0,	// Function was successful
        TPAPI_UNKNOWN = 8000,   // Unknown error 	TPAPI not working at all!!

        TPAPI_UNINITIALIZED = 8001,	// TP_Init has not been called	Used internal to the TPAPI dll
        TPAPI_OUTOFRESOURCES = 8002, // Not enough memory or internal buffers
        TPAPI_DEVICEUNAVAILABLE = 8003, // Cannot communicate with device - make sure device is powered on
        TPAPI_TOOMANYDEVICES = 8004, // Multiple devices of same name found on USB bus

        TPAPI_TIMEOUT = 8005, // Time ran out before user could capture images

        TPAPI_PARAMETEROUTOFRANGE = 8006, //  Parameter passed to function had an invalid value.

        TPAPI_INVALIDSTATE = 8007, // Attempted to acquire an image while already attmepting to capture another one, or some other criteria not met

        TPAPI_ACCESSVIOLATION = 8008, // Parameter passed to function had an invalid pointer in it (null, or not large enough)
        TPAPI_BADRESPONSE = 8009,  // Device returned a response that it shouldn't have, or a response we didnt know what to do with
	
        TPAPI_BADFILE = 8010, // File contents are not readable as requested datatype

        TPAPI_DFC_TOOMANYFINGERS = 8011, // Too many finger requested for DFC
        TPAPI_DFC_NONPERMISSABLE_FINGER_COMBINATION = 8012, // Permissible finger combination is invalid
        TPAPI_ERROR_NO_FREE_DEVICES = 8013, // No device is free to open
    }
#region TpApi_DeviceWrapper
    public class TpApiDevice
    {
        /// <summary>
        /// Sentinel for "no open device": m_hDev starts at this value, and CloseDevice sets it back
        /// only when the close succeeds.
        /// </summary>
        public const UInt32 INVALID_HANDLE = 0xFFFFFFFF;

        // Image callback
        public delegate int TpApi_CallBack(eCaptureState capState, Byte[] ImageBuf, Size imgSz);
        /// <summary>
        /// Must be assigned before StartPreview or StartPreviewDFC, which otherwise return
        /// TPAPI_PARAMETEROUTOFRANGE without calling the native library.
        /// </summary>
        public TpApi_CallBack TP_ImgCallBk;

        #region enum
        // Defines the capture progress/state - given in the capture callback call
        public enum eCaptureState : int
        {
            CSTATE_IDLE = 0, // Capture canceled or finished, device ready for another command
            CSTATE_PREVIEW,  // A non-final image that can be thrown away
            CSTATE_STARTED, // The start of alerting the user to positition their finger for the capture
            CSTATE_ABORTED, // Indictor that the device stopped collected the image
            //	 for some reason (typically the finger left the platen while
            //   the image was being collected)
            CSTATE_CAPTURED, // Image and all associated data has been aquired, but not
            //	 OK'ed by the user 
            CSTATE_FINISHED, // The supplied buffer is the final image
            CSTATE_REJECTED, // Capture was automatically rejetced by internal algorithm 
            CSTATE_CANCELED, // Capture was canceled
            CSTATE_FAILED,   // Another type of device error occured, stops the capture
            CSTATE_TOOFAST	 // Finger came off too fast.
        }
        //Defines the method in which Query Switches will return with result
        public enum eQrySwMode : int
        {
            CANCEL = -1,	// Cancel waiting for switches ASAP - don't update uSwitchState value
            NOCLEAR,	// Don't clear previously latched switches, waits for Wait timeout
            CLEAR,			// Clear previously latched switches
            NOWAIT	// Don't clear previously latched switches, NO WAIT
        }

        // Defines the valid switch state bits returned from query switches
        public enum eSwitchState : int
        { // Bit mask for switch state
            SW_BSCAN_LATCHED = 0x0001, // Clear this bit means we don't know how switch is now
            SW_BSAVE_LATCHED = 0x0002, // " - " " "
            SW_FSAVE_LATCHED = 0x0004, // " - " " "
            SW_FSCAN_LATCHED = 0x0008, // " - " " "
            SW_NOT_BSCAN_NOW = 0x0010,	// Set these bits tells us that switch is open right now
            SW_NOT_BSAVE_NOW = 0x0020,	// " - " " "
            SW_NOT_FSAVE_NOW = 0x0040,	// " - " " "
            SW_NOT_FSCAN_NOW = 0x0080,	// " - " " "
            SW_SWITCH_TIMEOUT = 0x00F0	// No change in switch state before timeout	
        };

        // TpApi Capture Types, passed into StartPreview
        public enum eCaptureType : int
        {
            CTYPE_ROLL = 0,
            CTYPE_SLAP_ONE,
            CTYPE_SLAP_FOUR,
            CTYPE_HAND,
            CTYPE_SLAP_LFOUR,
            CTYPE_SLAP_RFOUR,
            CTYPE_SLAP_THUMBS,
            CTYPE_SLAP_LTHUMB,
            CTYPE_SLAP_RTHUMB,
            CTYPE_ROLL_LTHUMB,
            CTYPE_ROLL_LINDEX,
            CTYPE_ROLL_LMIDDLE,
            CTYPE_ROLL_LRING,
            CTYPE_ROLL_LLITTLE,
            CTYPE_ROLL_RTHUMB,
            CTYPE_ROLL_RINDEX,
            CTYPE_ROLL_RMIDDLE,
            CTYPE_ROLL_RRING,
            CTYPE_ROLL_RLITTLE,
            CTYPE_SLAP_PALM,
            CTYPE_SLAP_LPALM = 19,
            CTYPE_SLAP_RPALM = 20,
            CT_Direct // Direct capture of the whole platen, as calibration takes it
        };

        /// <summary>
        /// UI_NONE starts at 1, which makes UI_4_4_2_TRI_LED equal 2.
        /// </summary>
        public enum eUIType : int
        { // Device indicator types
            UI_NONE = 1,
            UI_4_4_2_TRI_LED 
        };

        public enum eLEDState : int
        { // LED indicator state
            UI_LED_OFF = 0,
            UI_LED_GREEN,
            UI_LED_RED,
            UI_LED_YELLOW
        };

        /// <summary>
        /// These are single-bit flags that can be ORed together, for example CMODE_REVIEW |
        /// CMODE_DISABLE_BEEP = 0x80008000. The enum is uint-based because 0x80000000 does not fit
        /// in an int. StartPreview and StartPreviewDFC pass the combined value to the native
        /// library as a uint.
        /// </summary>
        public enum eCaptureMode : uint
        {
            CMODE_RTQA = 0x00002000,	// RTQA enabled - means user must resume after each prompt for RTQA failure
            CMODE_REVIEW = 0x00008000,  // Review image enabled - means user must accept image after finished
            CMODE_AUTO_CAP = 0x00800000, // AutoCap enabled, means device will calls callback with each captured image
            CMODE_AUTO_CAP_WITH_PREVIEW = 0x04000000, // Preview is included in auto cap capture. 
            CMODE_DISABLE_KEYS = 0x08000000, // Disable scanner buttons, Finish/Skip...
            CMODE_DISABLE_BEEP = 0x80000000, // Disable scanner beep

        };

        // Finger bits used in the DFC finger map
        public static readonly uint BIT_RTHUMB = (1 << 0);
        public static readonly uint BIT_RINDEX = (1 << 1);
        public static readonly uint BIT_RMIDDLE = (1 << 2);
        public static readonly uint BIT_RRING = (1 << 3);
        public static readonly uint BIT_RLITTLE = (1 << 4);
        public static readonly uint BIT_LTHUMB = (1 << 5);
        public static readonly uint BIT_LINDEX = (1 << 6);
        public static readonly uint BIT_LMIDDLE = (1 << 7);
        public static readonly uint BIT_LRING = (1 << 8);
        public static readonly uint BIT_LLITTLE = (1 << 9);

        /// <summary>
        /// Only these two type codes are declared, and SendBulkData passes whichever one it
        /// receives straight through.
        /// </summary>
        public enum eScnDataType : int
        { // Scanner data type used in SendBulkData
            SCN_DTYPE_DSP = 20,
            SCN_DTYPE_SET_PARM = 90
        };

        /// <summary>
        /// Sizes are stored as inches times 100, so 8 inches is 800 and 10 inches is 1000.
        /// </summary>
        public enum eMaxHandSz : int
        {
            Hand8Inch = 8 * 100,
            Hand10Inch = 10 * 100
        };
        #endregion

        #region structs
        // Defines the state of the 4-4-2 tri-color LED indicators
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct s_442TriLED
        {
            public eLEDState left_four_progress;
            public eLEDState right_four_progress;
            public eLEDState thumb_progress;
            public eLEDState left_index;
            public eLEDState left_middle;
            public eLEDState left_ring;
            public eLEDState left_little;
            public eLEDState right_index;
            public eLEDState right_middle;
            public eLEDState right_ring;
            public eLEDState right_little;
            public eLEDState left_thumb;
            public eLEDState right_thumb;
        };

        // Image or video size in pixels
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct s_imgSize
        {
            public uint x;
            public uint y;
        }

        // Used for GetImageQA, specifies raw values of image QA alrorithm

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct s_imgQA
        {
            public ushort cover_factor;
            public ushort roll_time;
            public ushort contact_area;
            public ushort good_area;
            public ushort dark_area;
            public ushort light_area;
            public ushort smear_area;
        }

        // Defines the thresholds used to filter hand images
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct s_fngrThlds
        {
            public uint minimum;
            public uint okay;
            public uint good;
        }

        /// <summary>
        /// Values passed to CaptureControl to cancel, capture or finish the capture that is in
        /// progress.
        /// </summary>
        public enum eCapControl : int
        {
            CC_CANCEL_CAPTURE = 0,
            CC_CAPTURE_IMAGE = 1,
            CC_FINISH_IMAGE = 2
        };

        // Used for GetDeviceInfo
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct s_devInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] assy_make;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] assy_model;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] assy_sn; //serialnumber
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public char[] sw_version;
        }
        #endregion

        #region DllImports
        // DLL wrappers for TPAPI functions
        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall, CharSet=CharSet.Ansi)]
        static extern int TP_OpenDevice(Byte[] pDevName, uint libType, ref uint hDev);

        /// <summary>
        /// Every import uses stdcall and returns an int status that the wrappers cast to
        /// TpApiError.
        /// </summary>
        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_CloseDevice(UInt32 hDev);

        /// <summary>
        /// A ref bool is marshalled as a 4-byte Win32 BOOL by default; the other ref bool imports
        /// below use the same form.
        /// </summary>
        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_IsCaptureTypeSupported(UInt32 hDev, eCaptureType capType, ref bool yes);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_IsAutoCaptureSupported(UInt32 hDev, eCaptureType capType, ref bool yes);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_GetMaxVideoSize(UInt32 hDev, eCaptureType capType, ref UInt16 videoW, ref UInt16 videoH);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_GetFinishedImageSize(UInt32 hDev, eCaptureType capType, UInt32 dpi, ref s_imgSize imgSize);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_IsDeviceUISupported(UInt32 hDev, eUIType uiType, ref bool yes);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_SetDeviceUI(UInt32 hDev, eUIType uiType, ref s_442TriLED ui);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_GetDeviceUI(UInt32 hDev, eUIType uiType, ref s_442TriLED ui);

        /// <summary>
        /// Native-facing signature of the capture callback. It receives a raw pixel pointer and
        /// 16-bit dimensions, which TpApiDevice_ImgCallBk converts into a managed array and a Size.
        /// </summary>
        private unsafe delegate int InternalCallBk(uint hDev, eCaptureState capState, Byte* ImageBuf, ushort Xsize, ushort Ysize, eCaptureType capType);

        /// <summary>
        /// The final void* argument is a pointer-sized context value. StartPreview fills it with
        /// the capture type number, not with a memory address.
        /// </summary>
        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static unsafe extern int TP_StartPreview(UInt32 hDev, eCaptureType capType, uint capMode, UInt16 videoW, UInt16 videoH, InternalCallBk PreviewCallBk, void* dummy);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_CaptureControl(UInt32 hDev, eCapControl capControl);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_GetImageQA(UInt32 hDev, ref s_imgQA Params);

        /// <summary>
        /// Freq and Time are passed as plain uint arrays alongside the Prompt value, and
        /// SwitchState comes back through the ref argument as a bit set of eSwitchState values.
        /// </summary>
        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_QuerySwitches(UInt32 hDev, eQrySwMode mode, UInt32 WaitMsec, UInt32 Prompt, UInt32[] Freq, UInt32[] Time, ref ushort SwitchState);

        /// <summary>
        /// This is the only import that returns bool rather than a status code; by default it is
        /// marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern bool TP_DeviceConnected(UInt32 hDev);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_GetDeviceInfo(UInt32 hDev, ref s_devInfo Info);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_ResetDevice(UInt32 hDev);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_IsCalibrationSupported(UInt32 hDev, eCaptureType capType, ref bool yes);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_IsCalibrated(UInt32 hDev, eCaptureType capType, ref bool yes);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_CalibrateScanner(UInt32 hDev, eCaptureType capType);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_GetResolution(UInt32 hDev, eCaptureType capType, ref uint dpi);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_SetResolution(UInt32 hDev, eCaptureType capType, uint dpi);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_SetMaxHandSize(UInt32 hDev, eMaxHandSz maxHandSize);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_GetMaxHandSize(UInt32 hDev, ref eMaxHandSz maxHandSize);

        /// <summary>
        /// Takes a raw byte pointer and an explicit length; SendBulkData pins the managed array to
        /// produce both.
        /// </summary>
        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern unsafe int TP_SendBulkData(UInt32 hDev, eScnDataType bulkDataType, Byte* buffer, uint bufferLength);

        /// <summary>
        /// [In, Out] makes the marshaller copy the native writes back into the caller's array.
        /// </summary>
        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        static extern int TP_GetSlapFngrThresholds(UInt32 hDev, [In, Out] s_fngrThlds[] thrlds);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_SetSlapFngrThresholds(UInt32 hDev, s_fngrThlds[] thrlds);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_GetSlapFngrRTQA(UInt32 hDev, UInt32[] thrlds);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_SetSlapFngrRTQA(UInt32 hDev, UInt32[] thrlds);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_GetSlapAutoCapTimeouts(UInt32 hDev, ref uint capDelay, ref uint capTmOut, ref uint altCapTmOut);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_SetSlapAutoCapTimeouts(UInt32 hDev, uint capDelay, uint capTmOut, uint altCapTmOut);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_GetSlapAutoCapPrimaryFngrs(UInt32 hDev, ref uint numFngrs);

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_SetSlapAutoCapPrimaryFngrs(UInt32 hDev, uint numFngrs);

        /// <summary>
        /// Like TP_StartPreview, except that the finger map is added and the video size is passed
        /// by ref as an s_imgSize instead of two ushorts.
        /// </summary>
        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern unsafe int TP_StartPreviewDFC(UInt32 hDev, eCaptureType capType, UInt32 capMode, UInt32 dfcMap, ref s_imgSize videoSz, InternalCallBk PreviewCallBk, void* dummy);
        #endregion DllImports

        /// <summary>
        /// Stays INVALID_HANDLE until TP_OpenDevice writes a handle through the ref argument, and
        /// is INVALID_HANDLE again once CloseDevice has closed the device.
        /// </summary>
        private uint m_hDev = INVALID_HANDLE;
        /// <summary>
        /// Created once in the constructor and held here for the object's lifetime, so the delegate
        /// handed to native code stays reachable for as long as this object does.
        /// </summary>
        unsafe InternalCallBk Internal_CallBk;

        /// <summary>
        /// OpenDevice reads device_name and libType from this record when it opens the device.
        /// </summary>
        private TpApi.s_regDevInfo m_regDevInfo;

        /// <summary>
        /// Only stores the registration record and builds the native callback delegate; no native
        /// call is made until OpenDevice.
        /// </summary>
        public unsafe TpApiDevice(TpApi.s_regDevInfo regDevInfo)
        {
            m_regDevInfo = regDevInfo;
            Internal_CallBk = new InternalCallBk(TpApiDevice_ImgCallBk);
        }

        public TpApi.s_regDevInfo GetRegDevInfo()
        {
            return m_regDevInfo;
        }

        /// <summary>
        /// Encodes the device name as UTF-8 bytes, taking characters 0 through 254, and passes
        /// m_hDev by ref so the native library stores the new handle directly in the field. The
        /// result is returned as-is, so on failure the handle value depends only on what the native
        /// side wrote.
        /// </summary>
        public TpApiError OpenDevice()
        {
            System.Text.Encoding enc = System.Text.Encoding.UTF8;
            return (TpApiError)TP_OpenDevice(enc.GetBytes(m_regDevInfo.device_name, 0, 255), m_regDevInfo.libType, ref m_hDev);
        }

        /// <summary>
        /// Returns TPAPI_INVALIDSTATE when nothing is open. The handle is cleared only when the
        /// close succeeds, so after a failed close the wrapper still treats the device as open and
        /// the close can be tried again.
        /// </summary>
        public TpApiError CloseDevice()
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            TpApiError r = (TpApiError)TP_CloseDevice(m_hDev);
            if (r == TpApiError.TPAPI_NOERROR)
                m_hDev = INVALID_HANDLE;
            return r;
        }

        /// <summary>
        /// Like every method below it, this checks the handle first. Without an open device it
        /// returns TPAPI_INVALIDSTATE, the same code the native library uses for a capture already
        /// in progress.
        /// </summary>
        public TpApiError IsCaptureTypeSupported(eCaptureType capType, ref bool isSupported)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_IsCaptureTypeSupported(m_hDev, capType, ref isSupported);
        }

        public TpApiError IsAutoCaptureSupported(eCaptureType capType, ref bool isSupported)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_IsAutoCaptureSupported(m_hDev, capType, ref isSupported);
        }

        /// <summary>
        /// Receives the 16-bit width and height into locals and copies them into maxVideo only on
        /// success; on failure the caller's Size is left unchanged.
        /// </summary>
        public TpApiError GetMaxVideoSize(eCaptureType capType, ref Size maxVideo)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            TpApiError r;
            UInt16 w = 0, h = 0;
            r = (TpApiError)TP_GetMaxVideoSize(m_hDev, capType, ref w, ref h);
            if (r ==TpApiError.TPAPI_NOERROR)
            {
                maxVideo.Width = (int)w;
                maxVideo.Height = (int)h;
            }
            return r;
        }

        /// <summary>
        /// The native call fills an s_imgSize, and its two uint fields are cast to int for the Size
        /// only when the call succeeds.
        /// </summary>
        public TpApiError GetFinishedImageSize(eCaptureType capType, uint dpi, ref Size imgSz)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            TpApiError r;
            s_imgSize size;
            size.x = size.y = 0;
            r = (TpApiError)TP_GetFinishedImageSize(m_hDev, capType, dpi, ref size);
            if (r == TpApiError.TPAPI_NOERROR)
            {
                imgSz.Width = (int)size.x;
                imgSz.Height = (int)size.y;
            }
            return r;
        }

        public TpApiError IsDeviceUISupported(eUIType uiType, ref bool isSupported)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_IsDeviceUISupported(m_hDev, uiType, ref isSupported);
        }

        /// <summary>
        /// ui is taken by value here and then passed by ref to the native function, so any change
        /// the native side makes is not visible to the caller.
        /// </summary>
        public TpApiError SetDeviceUI(eUIType uiType, s_442TriLED ui)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_SetDeviceUI(m_hDev, uiType, ref ui);
        }

        public TpApiError GetDeviceUI(eUIType uiType, ref s_442TriLED ui)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_GetDeviceUI(m_hDev, uiType, ref ui);
        }

        /// <summary>
        /// Runs when the native library calls Internal_CallBk. It copies the unmanaged image into a
        /// new managed array so that the caller's delegate never works with the raw pointer. Its
        /// return value becomes the native callback's result.
        /// </summary>
        private unsafe int TpApiDevice_ImgCallBk(
            uint hDev,
            eCaptureState capState,
            Byte* Buf,
            ushort Xsize,
            ushort Ysize,
            eCaptureType capType)
        {
            Byte[] Buffer = null;
            int retVal = 0;

            // With a null pointer no array is created, and TP_ImgCallBk is still called with a
            // null buffer.
            if (Buf != null)
            {
                var pBuf = Buf;
                // A hand preview is copied as Xsize * 4 bytes, one row of four bytes per column
                // unit; for Xsize 800 that is 3200 bytes. All other cases copy a full Xsize *
                // Ysize image, so 800 by 750 copies 600000 bytes. In both cases imgSz still
                // reports Xsize by Ysize.
                if (capType == eCaptureType.CTYPE_HAND && capState == eCaptureState.CSTATE_PREVIEW)
                {
                    Buffer = new Byte[Xsize * 4];
                    for (int i = 0; i < Xsize * 4; i++)
                    {
                        Buffer[i] = *pBuf++;
                    }
                }
                else
                {
                    Buffer = new Byte[Xsize * Ysize];
                    for (int i = 0; i < Xsize * Ysize; i++)
                    {
                        Buffer[i] = *pBuf++;
                    }
                }
            }
            // TP_ImgCallBk is called without a null check here; StartPreview and StartPreviewDFC
            // are what make sure it was set.
            Size imgSz = new Size(Xsize, Ysize);
            retVal = TP_ImgCallBk(capState, Buffer, imgSz);
            Buffer = null;
            return retVal;
        }

        /// <summary>
        /// Width and height are cast to ushort, so values above 65535 wrap; for example, 70000
        /// becomes 4464. The mode flags are passed as their uint value.
        /// </summary>
        public unsafe TpApiError StartPreview(eCaptureType capType, eCaptureMode capMode, Size videoSz)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            if (TP_ImgCallBk == null) return TpApiError.TPAPI_PARAMETEROUTOFRANGE;

            ushort w = (ushort)videoSz.Width;
            ushort h = (ushort)videoSz.Height;

            // The capture type number is widened to uint and then cast to a pointer, so it arrives
            // as the native context argument and not as an address.
            uint u32ptr = (uint)((Int32)capType);
            return (TpApiError)TP_StartPreview(m_hDev, capType, (uint)capMode, w, h, Internal_CallBk, (void*)u32ptr);
        }

        /// <summary>
        /// Shares the handle and callback checks with StartPreview. Here the size keeps its full
        /// uint range because it travels in an s_imgSize, and dfcMap is an OR of the BIT_ finger
        /// constants.
        /// </summary>
        public unsafe TpApiError StartPreviewDFC(eCaptureType capType, eCaptureMode capMode, uint dfcMap, Size videoSz)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            if (TP_ImgCallBk == null) return TpApiError.TPAPI_PARAMETEROUTOFRANGE;

            s_imgSize size;
            size.x = (uint)videoSz.Width;
            size.y = (uint)videoSz.Height;

            uint u32ptr = (uint)((Int32)capType);
            return (TpApiError)TP_StartPreviewDFC(m_hDev, capType, (uint)capMode, dfcMap, ref size, Internal_CallBk, (void*)u32ptr);
        }

        /// <summary>
        /// Sends one eCapControl command to the capture in progress.
        /// </summary>
        public TpApiError CaptureControl(eCapControl capCtl)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_CaptureControl(m_hDev, capCtl);
        }

        public TpApiError GetImageQA(ref s_imgQA imgQA)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_GetImageQA(m_hDev, ref imgQA);
        }

        /// <summary>
        /// The native call always uses this object's m_hDev as the handle. The mode, wait time,
        /// prompt and both arrays are forwarded unchanged, and the switch bits come back through
        /// uSwitches.
        /// </summary>
        public TpApiError QuerySwitches(UInt32 hDev, eQrySwMode mode, UInt32 waitMsec, UInt32 prompt, UInt32[] freq, UInt32[] time, ref ushort uSwitches)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_QuerySwitches(m_hDev, mode, waitMsec, prompt, freq, time, ref uSwitches);
        }

        /// <summary>
        /// Returns false without calling the native library when no handle is open, so there is no
        /// error code to inspect in that case.
        /// </summary>
        public bool DeviceConnected()
        {
            return (m_hDev == INVALID_HANDLE) ? false : TP_DeviceConnected(m_hDev);
        }

        /// <summary>
        /// Fills the caller's s_devInfo through ref, and the marshaller allocates its fixed-size
        /// char arrays.
        /// </summary>
        public TpApiError GetDeviceInfo(ref s_devInfo devInfo)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_GetDeviceInfo(m_hDev, ref devInfo);
        }

        public TpApiError ResetDevice()
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_ResetDevice(m_hDev);
        }

        public TpApiError IsCalibrationSupported(eCaptureType capType, ref bool isSupported)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_IsCalibrationSupported(m_hDev, capType, ref isSupported);
        }

        public TpApiError IsCalibrated(eCaptureType capType, ref bool isCal)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_IsCalibrated(m_hDev, capType, ref isCal);
        }

        /// <summary>
        /// Calibration and both resolution methods act on one capture type at a time.
        /// </summary>
        public TpApiError CalibrateScanner(eCaptureType capType)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_CalibrateScanner(m_hDev, capType);
        }

        public TpApiError GetResolution(eCaptureType capType, ref uint dpi)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_GetResolution(m_hDev, capType, ref dpi);
        }

        public TpApiError SetResolution(eCaptureType capType, uint dpi)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_SetResolution(m_hDev, capType, dpi);
        }

        /// <summary>
        /// The native side writes the size as an eMaxHandSz number, for example 800 for eight
        /// inches.
        /// </summary>
        public TpApiError GetMaxHandSize(ref eMaxHandSz maxHandSize)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_GetMaxHandSize(m_hDev, ref maxHandSize);
        }

        public TpApiError SetMaxHandSize(eMaxHandSz maxHandSize)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_SetMaxHandSize(m_hDev, maxHandSize);
        }

        /// <summary>
        /// Pins the array for the duration of the native call and passes its actual length as the
        /// byte count. An empty array pins to a null pointer with length 0. The ref modifier is not
        /// needed to pin the array; the method only reads through it.
        /// </summary>
        public TpApiError SendBulkData(eScnDataType scnBulkDataType, ref byte[] buffer)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            unsafe
            {
                fixed (Byte* buf = buffer)
                {
                    return (TpApiError)TP_SendBulkData(m_hDev, scnBulkDataType, buf, Convert.ToUInt32(buffer.Length));
                }
            }
        }

        /// <summary>
        /// The caller's array is filled in place because the import is marked [In, Out]. The caller
        /// decides its length.
        /// </summary>
        public TpApiError GetSlapFngrThresholds(s_fngrThlds[] thrlds)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_GetSlapFngrThresholds(m_hDev, thrlds);
        }

        public TpApiError SetSlapFngrThresholds(s_fngrThlds[] thrlds)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_SetSlapFngrThresholds(m_hDev, thrlds);
        }

        /// <summary>
        /// The native side reads or writes the caller's uint array directly, so the caller must
        /// size the array for the values the native side expects.
        /// </summary>
        public TpApiError GetSlapFngrRTQA(UInt32[] thrlds)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_GetSlapFngrRTQA(m_hDev, thrlds);
        }

        public TpApiError SetSlapFngrRTQA(UInt32[] thrlds)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_SetSlapFngrRTQA(m_hDev, thrlds);
        }

        /// <summary>
        /// All three timeout values are written through ref arguments.
        /// </summary>
        public TpApiError GetSlapAutoCapTimeouts(ref uint capDelay, ref uint capTmOut, ref uint altCapTmOut)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_GetSlapAutoCapTimeouts(m_hDev, ref capDelay, ref capTmOut, ref altCapTmOut);
        }

        public TpApiError SetSlapAutoCapTimeouts(uint capDelay, uint capTmOut, uint altCapTmOut)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_SetSlapAutoCapTimeouts(m_hDev, capDelay, capTmOut, altCapTmOut);
        }

        /// <summary>
        /// The number of primary fingers is read through ref and written by value; the native side
        /// decides which values are valid.
        /// </summary>
        public TpApiError GetSlapAutoCapPrimaryFngrs(ref uint numFngrs)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_GetSlapAutoCapPrimaryFngrs(m_hDev, ref numFngrs);
        }

        public TpApiError SetSlapAutoCapPrimaryFngrs(uint numFngrs)
        {
            if (m_hDev == INVALID_HANDLE) return TpApiError.TPAPI_INVALIDSTATE;
            return (TpApiError)TP_SetSlapAutoCapPrimaryFngrs(m_hDev, numFngrs);
        }
    }
#endregion TpApi_DeviceWrapper
}
