/*
 * Wraps the native TPAPI.dll exports for starting and stopping the API and for listing devices,
 * casting each integer return code to TpApiError. Device listing hands the native call a
 * caller-sized array of s_regDevInfo and wraps each filled entry in a TpApiDevice.
 */
using System;
using System.Runtime.InteropServices;



namespace TPAPI.NetWrapper
{
    public class TpApi
    {
        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_InitializeAPI();

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_TerminateAPI();

        //s_regDevInfo structure used to get the device list
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct s_regDevInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 255)]
            public char[] device_name;

            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 16)]
            public char[] assy_model;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 16)]
            public char[] assy_sn;
            public UInt32 libType;
        };

        [DllImport("TPAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int TP_GetDeviceList(ref UInt32 pNumDev, [In][Out] s_regDevInfo[] pList);

        public TpApiError TpApi_InitializeApi()
        {
            return ((TpApiError)TP_InitializeAPI());
        }

        public TpApiError TpApi_TerminateAPI()
        {
            return ((TpApiError)TP_TerminateAPI());
        }

        public TpApiError TpApi_GetDeviceList(ref UInt32 devCnt, ref TpApiDevice[] tpApiDevice)
        {
            TpApiError ret;
            // The incoming devCnt sets the capacity: with devCnt 4, the native call gets four
            // empty slots and may rewrite devCnt through the ref.
            s_regDevInfo[] deviceList = new s_regDevInfo[devCnt];
            ret = (TpApiError)TP_GetDeviceList(ref devCnt, deviceList);
            if (ret == TpApiError.TPAPI_NOERROR)
            {
                // The caller's array is replaced only on success, so on error it stays as passed
                // in; its length follows the devCnt returned.
                tpApiDevice = new TpApiDevice[devCnt];
                for (int index = 0; index < (int)devCnt; index++)
                {
                    tpApiDevice[index] = new TpApiDevice(deviceList[index]);
                }
            }
            return ret;

        }



    }

}
