// Stand-in for the enrolment client's messaging library, namespace India.Gov.OBBERIA.EC.Utilities:
// the trace logger and the trace subcategories.
using System;
using System.Diagnostics;

namespace India.Gov.OBBERIA.EC.Utilities
{
    public enum Commands
    {
        Connect, Ping, DeviceArrival, DeviceRemoval, Subscription, StartCapture, ForceCapture, StopCapture, GetFrame, GetSample
    }

    public enum Events { CaptureComplete }

    public enum Common { Create, Start, Shutdown, Benchmark, Error }

    public static class TraceLogger
    {
        /// <summary>
        /// Writes one timestamped line to the trace listeners that the program's config names.
        /// </summary>
        public static void Log(string message, string category, string subcategory)
        {
            Trace.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss.fff}  {1}  {2,-14} {3}", DateTime.Now, category, subcategory, message));
        }
    }
}
