/*
 * Drives the iris camera library through one camera object per test and checks the error codes it
 * returns and the images and quality data it writes back through ref fields. xUnit builds a new
 * class instance for each test, so the camera and the four result fields start empty every time.
 * Dispose closes the camera after each test, whether or not that test initialised it. Capture
 * wraps the start-capture call with a fixed enroll purpose, so tests vary only the frame callback,
 * the timeout and which eyes are asked for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using libMobileEyes.Net;
using Xunit;

namespace VendorDeviceManager.Tests
{
    /// <summary>
    /// libMobileEyes.Net over the camera stand-in (jobs 20-22).
    /// </summary>
    public class MobileEyesTests : IDisposable
    {
        /// <summary>
        /// Each test gets a camera that starts uninitialised, which Job20 relies on when it expects
        /// RC_NOT_INITIALIZED before RME_Initialize.
        /// </summary>
        readonly libMobileEyes.Net.libMobileEyes _Camera = new libMobileEyes.Net.libMobileEyes();
        /// <summary>
        /// Capture fills these through ref parameters, and the tests read them after it returns.
        /// The left eye's fields are filled even when only the right eye is asked for.
        /// </summary>
        IrisImage _Left, _Right;
        IrisImageQualityInfo _LeftQuality, _RightQuality;

        public void Dispose()
        {
            // Runs after every test, including tests that never initialised the camera and tests
            // that already closed it, so the result of this close is ignored.
            _Camera.RME_Close();
        }

        RME_Error Capture(FrameCallBack frames, uint timeoutMs, RME_EyeType eyes)
        {
            return _Camera.RME_StartCapture(frames, ref _Left, ref _LeftQuality, ref _Right, ref _RightQuality,
                timeoutMs, RME_CapturePurpose.RC_PURPOSE_ENROLL, eyes);
        }

        [Fact]
        public void Job20_InitialiseDeviceInfoConnectedAndClose()
        {
            MobileEyesDevInfo info = new MobileEyesDevInfo();
            // Asked before RME_Initialize, so this checks the not-initialised guard rather than
            // device data.
            Assert.Equal(RME_Error.RC_NOT_INITIALIZED, _Camera.RME_GetDeviceInfo(ref info));

            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_Initialize());
            Assert.True(_Camera.RME_IsCameraConnected());
            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_GetDeviceInfo(ref info));
            Assert.Equal(RME_DevModel.MODEL_MOBILE_EYES_EXTREME, info.Model);
            Assert.Equal(1001u, info.SerialNumber);

            // The new serial is copied up to its first zero byte.
            MobileEyesDevInfo2 info2 = new MobileEyesDevInfo2();
            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_GetDeviceInfo(ref info2));
            Assert.Equal(RME_DevMake.MAKE_ALTELIO, info2.Make);
            Assert.Equal(1001u, info2.SerialNumberMe);
            Assert.Equal("MEX-000123", info2.SerialNumberMex);

            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_Close());
            // After a successful close, the camera must report that it is disconnected.
            Assert.False(_Camera.RME_IsCameraConnected());
        }

        [Fact]
        public void FoundationConfigPathIsHandedToTheDriver()
        {
            // GetTempFileName creates an empty file, so this path exists while the same path with
            // ".missing" added does not. The failed initialise must leave the camera disconnected.
            string config = Path.GetTempFileName();
            Assert.Equal(RME_Error.RC_FOUNDATION_CONFIG_ERROR, _Camera.RME_Initialize(config + ".missing"));
            Assert.False(_Camera.RME_IsCameraConnected());
            // The same instance initialises with the existing file after the failure, so a failed
            // initialise leaves it able to retry.
            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_Initialize(config));
            Assert.True(_Camera.RME_IsCameraConnected());
        }

        [Fact]
        public void Job21_CaptureBothEyesWithLiveFrames()
        {
            List<Size> frames = new List<Size>();
            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_Initialize());
            // The frame callback only records each live frame's size, and the capture must finish
            // within its 5000 ms timeout.
            Assert.Equal(RME_Error.RC_SUCCESS, Capture((frame, state) => frames.Add(frame.Size), 5000, RME_EyeType.RC_BOTH_EYES));

            Assert.Equal(5, frames.Count);
            // Live frames are expected at 160x120, smaller than the 640x480 finished images
            // checked below.
            Assert.Equal(new Size(160, 120), frames[0]);
            Assert.Equal(RME_Error.RC_SUCCESS, _Left.ErrorCode);
            Assert.Equal(RME_Error.RC_SUCCESS, _Right.ErrorCode);
            Assert.Equal(new Size(640, 480), _Left.Image.Size);
            Assert.Equal(new Size(640, 480), _Right.Overlay.Size);
            Assert.Equal(110u, _LeftQuality.IrisRadius);
            Assert.True(_RightQuality.IrisQualityScore > 0);
        }

        [Fact]
        public void EyeNotAskedForIsReportedBadAndNotDecoded()
        {
            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_Initialize());
            // The frame callback may be null, and only the right eye is asked for.
            Assert.Equal(RME_Error.RC_SUCCESS, Capture(null, 5000, RME_EyeType.RC_RIGHT_EYE));
            Assert.Equal(RME_Error.RC_SUCCESS, _Right.ErrorCode);
            Assert.NotNull(_Right.Image);
            // The eye that was not asked for still gets a result, with RC_BAD_IMAGE and no image
            // or overlay.
            Assert.Equal(RME_Error.RC_BAD_IMAGE, _Left.ErrorCode);
            Assert.Null(_Left.Image);
            Assert.Null(_Left.Overlay);
        }

        [Fact]
        public void Job21_CancelFromAnotherThreadEndsTheCapture()
        {
            ManualResetEvent firstFrame = new ManualResetEvent(false);
            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_Initialize());
            // Capture blocks until it ends, so it runs on a pool thread while this thread cancels
            // it. The first frame sets the event, so the cancel is sent only once frames are
            // arriving.
            Task<RME_Error> capture = Task.Run(() => Capture((frame, state) => firstFrame.Set(), 5000, RME_EyeType.RC_BOTH_EYES));
            Assert.True(firstFrame.WaitOne(5000));
            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_Cancel());
            // Result waits for the capture task, which must return the canceled code rather than
            // success.
            Assert.Equal(RME_Error.RC_OPERATION_CANCELED, capture.Result);
        }

        [Fact]
        public void CaptureLongerThanTheTimeoutTimesOut()
        {
            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_Initialize());
            // A 50 ms timeout must be shorter than a capture takes, so RC_TIMEOUT comes back.
            Assert.Equal(RME_Error.RC_TIMEOUT, Capture(null, 50, RME_EyeType.RC_BOTH_EYES));
        }

        [Fact]
        public void Job22_DeviceInsertedIsHandedToTheHandler()
        {
            List<RME_DeviceChangeEvent> events = new List<RME_DeviceChangeEvent>();
            // The handler is set before initialising so that the insertion raised during
            // RME_Initialize is caught. Assert.Single also checks that exactly one event arrived.
            _Camera.DeviceChangedHandler = events.Add;
            Assert.Equal(RME_Error.RC_SUCCESS, _Camera.RME_Initialize());
            Assert.Equal(RME_DeviceChangeEvent.DEVICE_INSERTED, Assert.Single(events));
        }
    }
}
