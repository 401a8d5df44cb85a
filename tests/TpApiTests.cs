/*
 * Exercises the fingerprint scanner wrapper. For each test, the constructor initialises the API,
 * opens the first listed device and installs an image callback, and Dispose closes the device and
 * terminates the API afterwards. The callback records every capture state and image size it
 * receives and keeps the image that comes with the finished state. It does this under a lock,
 * because tests count states while callbacks may still arrive. The tests check listing and device
 * info, capability queries, preview and capture through the callback, settings that must read back
 * as they were set, calibration and reset, and the refusals for a missing handle, a missing
 * callback or an unsupported size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using TPAPI.NetWrapper;
using Xunit;

namespace VendorDeviceManager.Tests
{
    /// <summary>
    /// TPAPI.NetWrapper over the scanner stand-in (jobs 15-19).
    /// </summary>
    public class TpApiTests : IDisposable
    {
        readonly TpApi _TpApi = new TpApi();
        readonly TpApiDevice _Device;
        /// <summary>
        /// States and sizes are appended together under one lock, so index i in each list belongs
        /// to the same callback.
        /// </summary>
        readonly List<TpApiDevice.eCaptureState> _States = new List<TpApiDevice.eCaptureState>();
        readonly List<Size> _Sizes = new List<Size>();
        /// <summary>
        /// Holds the image from the latest finished-state callback; each later capture overwrites
        /// it.
        /// </summary>
        byte[] _Finished;

        public TpApiTests()
        {
            Assert.Equal(TpApiError.TPAPI_NOERROR, _TpApi.TpApi_InitializeApi());
            // The list call reads the array's capacity from devCnt and may hand back a new array,
            // so both are passed by ref.
            uint devCnt = 1;
            TpApiDevice[] devList = new TpApiDevice[devCnt];
            Assert.Equal(TpApiError.TPAPI_NOERROR, _TpApi.TpApi_GetDeviceList(ref devCnt, ref devList));
            // Every test uses the first listed device, and the constructor's asserts fail the test
            // if there is none or it will not open.
            _Device = devList[0];
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.OpenDevice());
            _Device.TP_ImgCallBk = delegate(TpApiDevice.eCaptureState capState, byte[] image, Size imgSz)
            {
                lock (_States)
                {
                    _States.Add(capState);
                    _Sizes.Add(imgSz);
                    if (capState == TpApiDevice.eCaptureState.CSTATE_FINISHED)
                        _Finished = image;
                }
                return 0;
            };
        }

        public void Dispose()
        {
            // Closes before terminating. Tests that already did both, such as
            // DeviceListReplacesTheCallersArrayOnlyOnSuccess, repeat these calls here, and the
            // results are ignored.
            _Device.CloseDevice();
            _TpApi.TpApi_TerminateAPI();
        }

        int Count(TpApiDevice.eCaptureState state)
        {
            // Takes the same lock as the callback, so the count reads a list that is not being
            // appended to.
            lock (_States)
                return _States.FindAll(s => s == state).Count;
        }

        [Fact]
        public void Job15_ListOpenInfoConnectedAndClose()
        {
            uint devCnt = 1;
            TpApiDevice[] devList = new TpApiDevice[devCnt];
            // A second list call returns a separate device object for the scanner that _Device
            // already holds open.
            Assert.Equal(TpApiError.TPAPI_NOERROR, _TpApi.TpApi_GetDeviceList(ref devCnt, ref devList));
            Assert.Equal(1u, devCnt);
            // The char arrays are NUL-padded to a fixed size, so TrimEnd('\0') is needed before
            // comparing the name.
            Assert.Equal("LScan Stand-in", new string(devList[0].GetRegDevInfo().device_name).TrimEnd('\0'));

            TpApiDevice.s_devInfo info = new TpApiDevice.s_devInfo();
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.GetDeviceInfo(ref info));
            Assert.Equal("STANDIN-SLAP", new string(info.assy_model).TrimEnd('\0'));
            Assert.Equal("SS-0001234", new string(info.assy_sn).TrimEnd('\0'));
            Assert.True(_Device.DeviceConnected());

            // A second open of the same scanner is refused while it is open.
            Assert.NotEqual(TpApiError.TPAPI_NOERROR, devList[0].OpenDevice());
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.CloseDevice());
            Assert.False(_Device.DeviceConnected());
            // After the close, GetDeviceInfo must report TPAPI_INVALIDSTATE instead of returning
            // stale info.
            Assert.Equal(TpApiError.TPAPI_INVALIDSTATE, _Device.GetDeviceInfo(ref info));
        }

        [Fact]
        public void Job16_CapabilityQueries()
        {
            // yes is reused across the queries, so each call must overwrite it; the false after
            // the palm query then comes from that query and not from an earlier one.
            bool yes = false;
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.IsCaptureTypeSupported(TpApiDevice.eCaptureType.CTYPE_SLAP_RFOUR, ref yes));
            Assert.True(yes);
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.IsCaptureTypeSupported(TpApiDevice.eCaptureType.CTYPE_SLAP_PALM, ref yes));
            Assert.False(yes);
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.IsAutoCaptureSupported(TpApiDevice.eCaptureType.CTYPE_SLAP_THUMBS, ref yes));
            Assert.True(yes);
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.IsDeviceUISupported(TpApiDevice.eUIType.UI_4_4_2_TRI_LED, ref yes));
            Assert.True(yes);
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.IsCalibrationSupported(TpApiDevice.eCaptureType.CT_Direct, ref yes));
            Assert.True(yes);
            // Only the return code is checked here; Job19 checks the calibrated flag after a
            // calibration.
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.IsCalibrated(TpApiDevice.eCaptureType.CT_Direct, ref yes));

            Size video = new Size(), image = new Size();
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.GetMaxVideoSize(TpApiDevice.eCaptureType.CTYPE_SLAP_RFOUR, ref video));
            Assert.Equal(new Size(800, 750), video);
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.GetFinishedImageSize(TpApiDevice.eCaptureType.CTYPE_SLAP_RFOUR, 500, ref image));
            // At 500 dpi, the finished slap image is 1600x1500, twice the 800x750 maximum video
            // size in each direction.
            Assert.Equal(new Size(1600, 1500), image);
        }

        [Fact]
        public void Job17_PreviewCaptureDfcAndQuality()
        {
            // Preview until CaptureControl takes the image.
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.StartPreview(TpApiDevice.eCaptureType.CTYPE_SLAP_RFOUR, 0, new Size(400, 375)));
            // Waits for at least two preview frames; the first recorded size must be the requested
            // 400x375.
            Assert.True(TestSupport.WaitFor(() => Count(TpApiDevice.eCaptureState.CSTATE_PREVIEW) >= 2, 5000));
            Assert.Equal(new Size(400, 375), _Sizes[0]);
            // The finished count is checked with no wait, so the finished callback must have run
            // before CaptureControl returns.
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.CaptureControl(TpApiDevice.eCapControl.CC_CAPTURE_IMAGE));
            Assert.Equal(1, Count(TpApiDevice.eCaptureState.CSTATE_FINISHED));
            // The image has one byte per pixel: 1600 x 1500 = 2,400,000 bytes.
            Assert.Equal(1600 * 1500, _Finished.Length);
            TpApiDevice.s_imgQA qa = new TpApiDevice.s_imgQA();
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.GetImageQA(ref qa));
            Assert.True(qa.good_area > 0);

            // Auto-capture of the right four without the ring finger: its column stays blank.
            uint fingers = TpApiDevice.BIT_RINDEX | TpApiDevice.BIT_RMIDDLE | TpApiDevice.BIT_RLITTLE;
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.StartPreviewDFC(TpApiDevice.eCaptureType.CTYPE_SLAP_RFOUR,
                TpApiDevice.eCaptureMode.CMODE_AUTO_CAP, fingers, new Size(800, 750)));
            // Auto-capture finishes without a CaptureControl call, which gives the second finished
            // state.
            Assert.True(TestSupport.WaitFor(() => Count(TpApiDevice.eCaptureState.CSTATE_FINISHED) == 2, 5000));
            // Pixels are indexed as row * 1600 + column. Row 100, column 1000 lies in the ring
            // finger's column and must stay 255, while column 600 must not.
            Assert.Equal(255, _Finished[100 * 1600 + 1000]);
            Assert.NotEqual(255, _Finished[100 * 1600 + 600]);

            // A cancelled preview ends with CSTATE_CANCELED.
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.StartPreview(TpApiDevice.eCaptureType.CTYPE_ROLL_RINDEX, 0, new Size(400, 375)));
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.CaptureControl(TpApiDevice.eCapControl.CC_CANCEL_CAPTURE));
            // The cancel must produce its state before CaptureControl returns, since the count is
            // checked with no wait.
            Assert.Equal(1, Count(TpApiDevice.eCaptureState.CSTATE_CANCELED));
        }

        [Fact]
        public void Job18_DeviceSettingsAreKeptAndReadBack()
        {
            uint dpi = 0;
            // Each setting below is written and then read back from the same open device.
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.SetResolution(TpApiDevice.eCaptureType.CTYPE_SLAP_FOUR, 1000));
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.GetResolution(TpApiDevice.eCaptureType.CTYPE_SLAP_FOUR, ref dpi));
            Assert.Equal(1000u, dpi);

            // hand starts at a different value, so reading Hand10Inch back shows that the getter
            // wrote it.
            TpApiDevice.eMaxHandSz hand = TpApiDevice.eMaxHandSz.Hand8Inch;
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.SetMaxHandSize(TpApiDevice.eMaxHandSz.Hand10Inch));
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.GetMaxHandSize(ref hand));
            Assert.Equal(TpApiDevice.eMaxHandSz.Hand10Inch, hand);

            // Only the fourth entry's good threshold is set, and the other entries stay zero.
            TpApiDevice.s_fngrThlds[] thresholds = new TpApiDevice.s_fngrThlds[4];
            thresholds[3].good = 77;
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.SetSlapFngrThresholds(thresholds));
            TpApiDevice.s_fngrThlds[] read = new TpApiDevice.s_fngrThlds[4];
            // Like the RTQA getter below, this getter fills the caller's array in place instead of
            // returning a new one.
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.GetSlapFngrThresholds(read));
            Assert.Equal(77u, read[3].good);

            uint[] rtqa = { 1, 2, 3, 4 }, rtqaRead = new uint[4];
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.SetSlapFngrRTQA(rtqa));
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.GetSlapFngrRTQA(rtqaRead));
            // Assert.Equal compares the two arrays element by element.
            Assert.Equal(rtqa, rtqaRead);

            uint delay = 0, timeout = 0, altTimeout = 0, primary = 0;
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.SetSlapAutoCapTimeouts(100, 2000, 3000));
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.GetSlapAutoCapTimeouts(ref delay, ref timeout, ref altTimeout));
            Assert.Equal(new uint[] { 100, 2000, 3000 }, new uint[] { delay, timeout, altTimeout });
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.SetSlapAutoCapPrimaryFngrs(2));
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.GetSlapAutoCapPrimaryFngrs(ref primary));
            Assert.Equal(2u, primary);

            byte[] bulk = { 1, 2, 3 };
            // Only the return code is checked for the bulk data send.
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.SendBulkData(TpApiDevice.eScnDataType.SCN_DTYPE_SET_PARM, ref bulk));

            TpApiDevice.s_442TriLED leds = new TpApiDevice.s_442TriLED(), ledsRead = new TpApiDevice.s_442TriLED();
            leds.right_four_progress = TpApiDevice.eLEDState.UI_LED_GREEN;
            leds.right_thumb = TpApiDevice.eLEDState.UI_LED_RED;
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.SetDeviceUI(TpApiDevice.eUIType.UI_4_4_2_TRI_LED, leds));
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.GetDeviceUI(TpApiDevice.eUIType.UI_4_4_2_TRI_LED, ref ledsRead));
            // Struct equality compares every LED field, so the fields that were not set must read
            // back as their defaults too.
            Assert.Equal(leds, ledsRead);

            ushort switches = 0;
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.QuerySwitches(0, TpApiDevice.eQrySwMode.NOWAIT, 0, 0, null, null, ref switches));
            // In NOWAIT mode, the query is expected to return at once and report
            // SW_SWITCH_TIMEOUT.
            Assert.Equal((ushort)TpApiDevice.eSwitchState.SW_SWITCH_TIMEOUT, switches);
        }

        [Fact]
        public void Job19_CalibrateAndReset()
        {
            bool calibrated = false;
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.CalibrateScanner(TpApiDevice.eCaptureType.CT_Direct));
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.IsCalibrated(TpApiDevice.eCaptureType.CT_Direct, ref calibrated));
            Assert.True(calibrated);

            uint dpi = 0;
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.SetResolution(TpApiDevice.eCaptureType.CTYPE_SLAP_FOUR, 1000));
            // The reset must undo the 1000 dpi set just before it, so the resolution reads back as
            // 500.
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.ResetDevice());
            Assert.Equal(TpApiError.TPAPI_NOERROR, _Device.GetResolution(TpApiDevice.eCaptureType.CTYPE_SLAP_FOUR, ref dpi));
            Assert.Equal(500u, dpi);
        }

        [Fact]
        public void CallsWithoutAnOpenHandleAreRefusedBeforeTheDriver()
        {
            // Built from an empty registration record and never opened, so every call below must
            // be refused with TPAPI_INVALIDSTATE.
            TpApiDevice unopened = new TpApiDevice(new TpApi.s_regDevInfo());
            // A callback is set so that the preview refusal is caused by the missing handle and
            // not by a missing callback.
            unopened.TP_ImgCallBk = delegate { return 0; };
            TpApiDevice.s_devInfo info = new TpApiDevice.s_devInfo();
            Size size = new Size();
            Assert.Equal(TpApiError.TPAPI_INVALIDSTATE, unopened.CloseDevice());
            Assert.Equal(TpApiError.TPAPI_INVALIDSTATE, unopened.GetDeviceInfo(ref info));
            Assert.Equal(TpApiError.TPAPI_INVALIDSTATE, unopened.GetMaxVideoSize(TpApiDevice.eCaptureType.CTYPE_SLAP_FOUR, ref size));
            Assert.Equal(TpApiError.TPAPI_INVALIDSTATE, unopened.StartPreview(TpApiDevice.eCaptureType.CTYPE_SLAP_FOUR, 0, new Size(10, 10)));
            Assert.Equal(TpApiError.TPAPI_INVALIDSTATE, unopened.CaptureControl(TpApiDevice.eCapControl.CC_CANCEL_CAPTURE));
            Assert.False(unopened.DeviceConnected());
        }

        [Fact]
        public void PreviewWithoutCallbackIsRefused()
        {
            // The device is open, so the refusal comes only from the null callback, reported as
            // out of range by both preview calls.
            _Device.TP_ImgCallBk = null;
            Assert.Equal(TpApiError.TPAPI_PARAMETEROUTOFRANGE, _Device.StartPreview(TpApiDevice.eCaptureType.CTYPE_SLAP_FOUR, 0, new Size(400, 375)));
            Assert.Equal(TpApiError.TPAPI_PARAMETEROUTOFRANGE, _Device.StartPreviewDFC(TpApiDevice.eCaptureType.CTYPE_SLAP_FOUR, 0, TpApiDevice.BIT_RINDEX, new Size(400, 375)));
        }

        [Fact]
        public void DeviceListReplacesTheCallersArrayOnlyOnSuccess()
        {
            _Device.CloseDevice();
            // The API is terminated first so that the list call below fails.
            _TpApi.TpApi_TerminateAPI();
            uint devCnt = 1;
            TpApiDevice[] devList = new TpApiDevice[devCnt], before = devList;
            Assert.Equal(TpApiError.TPAPI_UNINITIALIZED, _TpApi.TpApi_GetDeviceList(ref devCnt, ref devList));
            // On failure, the caller's array object and its empty slot are left exactly as they
            // were.
            Assert.Same(before, devList);
            Assert.Null(devList[0]);

            _TpApi.TpApi_InitializeApi();
            Assert.Equal(TpApiError.TPAPI_NOERROR, _TpApi.TpApi_GetDeviceList(ref devCnt, ref devList));
            // On success, the wrapper hands back a new array rather than filling the one passed
            // in.
            Assert.NotSame(before, devList);
            Assert.NotNull(devList[0]);
        }

        [Fact]
        public void SizeQueriesLeaveTheSizeAloneOnError()
        {
            // Set to 7x9 so that any write made on a failed call would show.
            Size size = new Size(7, 9);
            // The palm slap has no video size, just as Job16 found the capture type unsupported.
            Assert.Equal(TpApiError.TPAPI_PARAMETEROUTOFRANGE, _Device.GetMaxVideoSize(TpApiDevice.eCaptureType.CTYPE_SLAP_PALM, ref size));
            Assert.Equal(new Size(7, 9), size);
            // 600 dpi is refused for the finished image size, where 500 was accepted in Job16.
            Assert.Equal(TpApiError.TPAPI_PARAMETEROUTOFRANGE, _Device.GetFinishedImageSize(TpApiDevice.eCaptureType.CTYPE_SLAP_FOUR, 600, ref size));
            Assert.Equal(new Size(7, 9), size);
        }
    }
}
