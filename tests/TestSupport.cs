using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The stand-ins keep one scanner and one camera for the whole process, and the socket ports are
// fixed by the config: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VendorDeviceManager.Tests
{
    static class TestSupport
    {
        /// <summary>
        /// Runs the action in a new app domain whose config is the tests' own with the given
        /// appSettings changed, as the service would read them from its config file.
        /// </summary>
        public static AppDomain RunWithSettings(CrossAppDomainDelegate action, params string[] keysAndValues)
        {
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            for (int i = 0; i < keysAndValues.Length; i += 2)
                config.Descendants("add").Single(a => (string)a.Attribute("key") == keysAndValues[i]).SetAttributeValue("value", keysAndValues[i + 1]);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            config.Save(file);

            AppDomain domain = AppDomain.CreateDomain(file, null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = file
            });
            domain.DoCallBack(action);
            return domain;
        }

        /// <summary>
        /// Waits up to the timeout for the condition.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static int BmpWidth(byte[] bmp) { return BitConverter.ToInt32(bmp, 18); }

        public static int BmpHeight(byte[] bmp) { return BitConverter.ToInt32(bmp, 22); }

        /// <summary>
        /// A pixel of an 8-bit BMP file (stored bottom row first), counted from the top.
        /// </summary>
        public static byte BmpPixel(byte[] bmp, int x, int y)
        {
            int stride = (BmpWidth(bmp) + 3) & ~3;
            return bmp[BitConverter.ToInt32(bmp, 10) + (BmpHeight(bmp) - 1 - y) * stride + x];
        }
    }
}
