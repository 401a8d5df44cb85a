/*
 * Runs the iris camera once, from initialise to close. Each call's result is printed rather than
 * checked, so capture and close are still tried after a failed initialise. The frame handler
 * prints each frame's size, its focus and the number of images still to capture. The capture fills
 * the two image and quality pairs passed by reference. Only the capture's return code decides the
 * exit code.
 */
using System;
using System.Drawing.Imaging;
using libMobileEyes.Net;

namespace MobileEyesExample
{
    /// <summary>
    /// Initialises the iris camera, reads its info, captures both eyes with a frame handler,
    /// saves the images beside the program (or in the folder given as the argument) and closes.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // With no argument, Path.Combine gives ".\left-eye.png", a path taken relative to the
            // process's current directory.
            string folder = args.Length > 0 ? args[0] : ".";
            libMobileEyes.Net.libMobileEyes camera = new libMobileEyes.Net.libMobileEyes();
            camera.DeviceChangedHandler = delegate(RME_DeviceChangeEvent devChange) { Console.WriteLine("Device event: {0}", devChange); };
            Console.WriteLine("Initialize: {0}", camera.RME_Initialize());

            MobileEyesDevInfo2 info = new MobileEyesDevInfo2();
            // C# evaluates arguments left to right, so RME_GetDeviceInfo fills info before its
            // Make, Model and SerialNumberMex fields are read; the connection check runs last.
            Console.WriteLine("GetDeviceInfo: {0}  make {1}, model {2}, serial {3}, connected {4}",
                camera.RME_GetDeviceInfo(ref info), info.Make, info.Model, info.SerialNumberMex, camera.RME_IsCameraConnected());

            IrisImage left = new IrisImage(), right = new IrisImage();
            IrisImageQualityInfo leftQuality = new IrisImageQualityInfo(), rightQuality = new IrisImageQualityInfo();
            RME_Error ret = camera.RME_StartCapture(
                delegate(System.Drawing.Bitmap frame, IrisCaptureState state)
                {
                    Console.WriteLine("Frame {0} x {1}  focus {2}  still to capture {3}", frame.Width, frame.Height, state.Focus, state.ImagesToCapture);
                },
                ref left, ref leftQuality, ref right, ref rightQuality, 5000,
                RME_CapturePurpose.RC_PURPOSE_ENROLL, RME_EyeType.RC_BOTH_EYES);
            Console.WriteLine("Capture: {0}  left {1} (score {2:F1}), right {3} (score {4:F1})",
                ret, left.ErrorCode, leftQuality.IrisQualityScore, right.ErrorCode, rightQuality.IrisQualityScore);

            // Both images are needed: if only one eye came back, nothing is written, though its
            // error code was already printed.
            if (left.Image != null && right.Image != null)
            {
                left.Image.Save(System.IO.Path.Combine(folder, "left-eye.png"), ImageFormat.Png);
                right.Image.Save(System.IO.Path.Combine(folder, "right-eye.png"), ImageFormat.Png);
                Console.WriteLine("Saved left-eye.png and right-eye.png");
            }
            Console.WriteLine("Close: {0}", camera.RME_Close());
            return ret == RME_Error.RC_SUCCESS ? 0 : 1;
        }
    }
}
