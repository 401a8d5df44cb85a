/*
 * Drives the slap scanner step by step. Each call's result goes to Check, which prints it and ends
 * the process with code 1 at the first error, so a step runs only after all earlier ones
 * succeeded. The image callback counts preview frames and sets a ManualResetEvent on the finished
 * image, which releases the main thread's bounded wait.
 */
using System;
using System.Drawing;
using System.Threading;
using TPAPI.NetWrapper;

namespace TpApiExample
{
    /// <summary>
    /// Lists and opens the slap scanner, reads its info, runs one right-four-finger preview to its
    /// finished image, calibrates and closes.
    /// </summary>
    class Program
    {
        static int Main()
        {
            TpApi tpApi = new TpApi();
            Check("InitializeApi", tpApi.TpApi_InitializeApi());

            // devCnt goes in as the list's length, 1, and since it is passed by ref the call can
            // overwrite it with the count it reports.
            uint devCnt = 1;
            TpApiDevice[] devList = new TpApiDevice[devCnt];
            Check("GetDeviceList", tpApi.TpApi_GetDeviceList(ref devCnt, ref devList));
            // Trailing NUL characters are trimmed so the fixed-size char array prints as a plain
            // name.
            Console.WriteLine("Devices: {0}, first: {1}", devCnt, new string(devList[0].GetRegDevInfo().device_name).TrimEnd('\0'));

            TpApiDevice device = devList[0];
            Check("OpenDevice", device.OpenDevice());

            TpApiDevice.s_devInfo info = new TpApiDevice.s_devInfo();
            Check("GetDeviceInfo", device.GetDeviceInfo(ref info));
            Console.WriteLine("Make {0}, model {1}, serial {2}, connected {3}",
                new string(info.assy_make).TrimEnd('\0'), new string(info.assy_model).TrimEnd('\0'),
                new string(info.assy_sn).TrimEnd('\0'), device.DeviceConnected());

            TpApiDevice.eCaptureType capType = TpApiDevice.eCaptureType.CTYPE_SLAP_RFOUR;
            Size videoSize = new Size();
            // videoSize is filled by ref with the largest preview for right-four capture and then
            // handed to StartPreview, so previews come at that size.
            Check("GetMaxVideoSize", device.GetMaxVideoSize(capType, ref videoSize));

            // The callback captures this local, so its increments are the ones the finished-image
            // message prints.
            int previews = 0;
            ManualResetEvent finished = new ManualResetEvent(false);
            device.TP_ImgCallBk = delegate(TpApiDevice.eCaptureState capState, byte[] image, Size imgSz)
            {
                if (capState == TpApiDevice.eCaptureState.CSTATE_PREVIEW)
                    previews++;
                else if (capState == TpApiDevice.eCaptureState.CSTATE_FINISHED)
                {
                    Console.WriteLine("Finished image {0} x {1} ({2} bytes) after {3} preview frames of {4} x {5}",
                        imgSz.Width, imgSz.Height, image.Length, previews, videoSize.Width, videoSize.Height);
                    finished.Set();
                }
                return 0;
            };
            Check("StartPreview", device.StartPreview(capType, TpApiDevice.eCaptureMode.CMODE_AUTO_CAP, videoSize));
            // The wait ends after at most 10000 ms and its result is ignored, so calibration and
            // closing follow even if no finished image arrived.
            finished.WaitOne(10000);

            Check("CalibrateScanner", device.CalibrateScanner(TpApiDevice.eCaptureType.CT_Direct));
            Check("CloseDevice", device.CloseDevice());
            Check("TerminateAPI", tpApi.TpApi_TerminateAPI());
            return 0;
        }

        /// <summary>
        /// Environment.Exit ends the process at once, so after a failed step the device is not
        /// closed and the API is not terminated.
        /// </summary>
        static void Check(string call, TpApiError error)
        {
            Console.WriteLine("{0}: {1}", call, error);
            if (error != TpApiError.TPAPI_NOERROR)
                Environment.Exit(1);
        }
    }
}
