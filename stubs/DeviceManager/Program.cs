// Stand-in for the enrolment client's Device Manager: a console program that answers a VDM's
// handshake, pings, device arrival and removal, and acts as the client of the device that arrived
// through typed commands.
using System;
using System.IO;
using India.Gov.OBBERIA.EC.Messages;

namespace DeviceManager
{
    class Program
    {
        const string Usage = "Commands: subscribe | start POSITION [MISSING...] | frame [FILE] | force | stop | sample [FILE] | quit";

        static string _DeviceUri;
        static string _VideoUri;

        /// <summary>
        /// DeviceManager.exe [PORT [HEARTBEAT [SAMPLEPORT]]]: listens on loopback at PORT (4401),
        /// gives HEARTBEAT seconds (30) between pings, fetches samples from SAMPLEPORT (4413).
        /// </summary>
        static int Main(string[] args)
        {
            int port = args.Length > 0 ? Convert.ToInt32(args[0]) : 4401;
            DeviceManagerServer server = new DeviceManagerServer(port);
            server.HeartBeat = args.Length > 1 ? Convert.ToInt32(args[1]) : 30;
            string sampleUri = "127.0.0.1:" + (args.Length > 2 ? args[2] : "4413");
            server.OnRequest += PrintRequest;
            server.OnLinkClosed += delegate { Console.WriteLine("LINK CLOSED"); };
            server.Start();
            Console.WriteLine("Device Manager on 127.0.0.1:{0}, heart-beat {1} s. {2}", port, server.HeartBeat, Usage);

            DeviceClient client = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0] == "quit")
                    break;
                try
                {
                    if (client == null)
                    {
                        if (_DeviceUri == null)
                        {
                            Console.WriteLine("No device has arrived yet");
                            continue;
                        }
                        client = new DeviceClient(_DeviceUri);
                        client.OnCaptureComplete += delegate(DeviceEventRequest e)
                        {
                            Console.WriteLine("CAPTURE COMPLETE event {0}, answered", e.RequestId);
                        };
                    }
                    Run(client, words, sampleUri);
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0}: {1}", words[0], e.Message);
                }
            }
            server.Stop();
            return 0;
        }

        static void Run(DeviceClient client, string[] words, string sampleUri)
        {
            string file = words.Length > 1 ? words[1] : null;
            switch (words[0])
            {
                case "subscribe":
                    Print(words[0], client.Subscribe(true));
                    break;
                case "start":
                    BiometricPositionCode[] missing = new BiometricPositionCode[words.Length - 2];
                    for (int i = 0; i < missing.Length; i++)
                        missing[i] = (BiometricPositionCode)Enum.Parse(typeof(BiometricPositionCode), words[i + 2], true);
                    DeviceCommandResponse started = client.StartCapture(
                        (BiometricPositionCode)Enum.Parse(typeof(BiometricPositionCode), words[1], true), missing);
                    if (started.Video != null)
                        _VideoUri = started.Video.VideoURI;
                    Print(words[0], started);
                    break;
                case "force":
                    Print(words[0], client.ForceCapture());
                    break;
                case "stop":
                    Print(words[0], client.StopCapture());
                    break;
                case "frame":
                    if (_VideoUri == null)
                        Console.WriteLine("No video URI yet: start a capture first");
                    else
                        Print(words[0], client.GetFrame(_VideoUri), file);
                    break;
                case "sample":
                    Print(words[0], client.GetSample(sampleUri), file);
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        static void PrintRequest(MessageType type, DeviceManagerEventRequest request)
        {
            switch (type)
            {
                case MessageType.DeviceManagerEvent:
                    Console.WriteLine("HANDSHAKE  VDM {0} {1} {2}  API {3}", request.Connect.VDM.VDMName,
                        request.Connect.VDM.VDMVersion, request.Connect.VDM.Vendor, request.Connect.APIVersion);
                    break;
                case MessageType.PingControl:
                    Console.WriteLine("PING       VDM {0}", request.Ping.VDMName);
                    break;
                case MessageType.DeviceArrival:
                    _DeviceUri = request.Arrival.DeviceUri;
                    PrintDevice("ARRIVAL", request.Arrival);
                    break;
                case MessageType.DeviceRemoval:
                    PrintDevice("REMOVAL", request.Removal);
                    break;
            }
        }

        static void PrintDevice(string what, DeviceManagerEventRequestDevice device)
        {
            Console.WriteLine("{0,-10} VDM {1}  model {2}  serial {3}  host {4}  device {5}",
                what, device.VDMName, device.Model, device.SerialNumber, device.HostName, device.DeviceUri);
        }

        static void Print(string command, DeviceCommandResponse response)
        {
            Console.WriteLine("{0}: {1} {2}{3}", command, response.Return.Value, response.Return.FailureReason,
                response.Video != null ? "  video " + response.Video.VideoURI : "");
        }

        static void Print(string command, BERResponse response, string file)
        {
            byte[] data = response.BiometricSample.Data;
            Console.WriteLine("{0}: {1} {2}  {3} bytes {4}", command, response.Return.ReturnValue,
                response.Return.FailureReason, data == null ? 0 : data.Length, response.BiometricSample.Format);
            if (file != null && data != null)
            {
                File.WriteAllBytes(file, data);
                Console.WriteLine("written to {0}", file);
            }
        }
    }
}
