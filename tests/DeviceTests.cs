/*
 * Runs the slap-scanner VDM end to end over its sockets. DeviceFixture starts a Device Manager
 * server on 4440 and has the VDMManager shake hands with it. It then waits for the single
 * DeviceArrival request and opens a DeviceClient on the device URI carried in that request. xUnit
 * builds the fixture once for all DeviceTests but a new DeviceTests for each test, so a running
 * capture or the subscription carries over from test to test. The tests send subscribe, start,
 * stop and force commands, fetch frames and samples, and check return codes, BMP sizes and pixels;
 * DeviceRuleTests use their own LScanDeviceObject.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using com.ALTELIO.VendorDeviceManager.LScan;
using DeviceManager;
using India.Gov.OBBERIA.EC.Messages;
using Xunit;

namespace VendorDeviceManager.Tests
{
    /// <summary>
    /// The service's VDMManager with its slap scanner as the service joins them (the tests'
    /// App.config: DM on 4440, XML, video and sample sockets on 4441-4443), a Device Manager
    /// stand-in, and its client of the device's sockets.
    /// </summary>
    public class DeviceFixture : IDisposable
    {
        public const string VideoUri = "127.0.0.1:4442";
        public const string SampleUri = "127.0.0.1:4443";
        public readonly DeviceManagerServer DeviceManager = new DeviceManagerServer(4440);
        public readonly VDMManager Manager = new VDMManager();
        public readonly List<DeviceManagerEventRequest> Arrivals = new List<DeviceManagerEventRequest>();
        public readonly DeviceClient Client;
        /// <summary>
        /// This count is only ever incremented, through Interlocked from the client's handler.
        /// Tests read it before acting and compare against that value, so it needs no reset between
        /// tests.
        /// </summary>
        public int CaptureCompleteEvents;

        public DeviceFixture()
        {
            // The handler is attached before Start and the handshake, so an arrival sent as soon
            // as the VDM connects is already recorded. Other request types are ignored.
            DeviceManager.OnRequest += (type, request) => { if (type == MessageType.DeviceArrival) lock (Arrivals) Arrivals.Add(request); };
            DeviceManager.Start();
            Assert.True(Manager.HandshakeWithDeviceManager());
            Assert.True(TestSupport.WaitFor(() => { lock (Arrivals) return Arrivals.Count == 1; }, 5000));
            Client = new DeviceClient(Arrivals[0].Arrival.DeviceUri);
            Client.OnCaptureComplete += e => Interlocked.Increment(ref CaptureCompleteEvents);
        }

        /// <summary>
        /// The client is closed before the manager shuts the device down. SlapDevice is static and
        /// outlives this manager, so it is set to null to leave no shut-down device for a later
        /// VDMManager.
        /// </summary>
        public void Dispose()
        {
            Client.Dispose();
            Manager.Shutdown();
            VDMManager.SlapDevice = null;
            DeviceManager.Stop();
        }
    }

    public class DeviceTests : IClassFixture<DeviceFixture>
    {
        readonly DeviceFixture _Fixture;
        readonly DeviceClient _Client;

        /// <summary>
        /// This ForceCapture runs before every test. It ends any capture an earlier test left
        /// running, which would otherwise make StartCapture fail with CaptureInProgress. Its answer
        /// is not checked, because there may be no capture to end.
        /// </summary>
        public DeviceTests(DeviceFixture fixture)
        {
            _Fixture = fixture;
            _Client = fixture.Client;
            _Client.ForceCapture();
        }

        /// <summary>
        /// The failure reason is compared first, so a refused command fails with its reason rather
        /// than only with Fail.
        /// </summary>
        static void AssertOk(DeviceCommandResponse response)
        {
            Assert.Equal(FailureReasonCode.NoError, response.Return.FailureReason);
            Assert.Equal(ReturnValueCode.OK, response.Return.Value);
        }

        /// <summary>
        /// Captures the position with the fingers missing, takes the image with a stop and returns
        /// the sample.
        /// </summary>
        byte[] CaptureSample(BiometricPositionCode position, params BiometricPositionCode[] missing)
        {
            // StopCapture ends the capture and keeps its image, so the sample is read at once,
            // without the polling Job5 needs.
            AssertOk(_Client.StartCapture(position, missing));
            AssertOk(_Client.StopCapture());
            BERResponse sample = _Client.GetSample(DeviceFixture.SampleUri);
            Assert.Equal(ReturnValueCode.OK, sample.Return.ReturnValue);
            return sample.BiometricSample.Data;
        }

        [Fact]
        public void Job2_ArrivalTellsTheDeviceAndTheSocketsListen()
        {
            DeviceManagerEventRequestDevice device = _Fixture.Arrivals[0].Arrival;
            Assert.Equal(_Fixture.Manager._VDMName, device.VDMName);
            Assert.Equal("STANDIN-SLAP", device.Model);
            Assert.Equal("SS-0001234", device.SerialNumber);
            Assert.Equal(System.Net.Dns.GetHostName(), device.HostName);
            Assert.Equal("127.0.0.1:4441", device.DeviceUri);
            // Each connection only has to be accepted and is closed at once. A port with no
            // listener makes the constructor throw.
            using (new TcpClient("127.0.0.1", 4442)) { }
            using (new TcpClient("127.0.0.1", 4443)) { }
        }

        [Fact]
        public void Job3_SubscriptionIsAnswered()
        {
            DeviceCommandResponse response = _Client.Subscribe(true);
            AssertOk(response);
            Assert.False(response.State.Detected);
        }

        [Fact]
        public void Job4_StartCaptureAnswersTheVideoUriAndFramesAreServed()
        {
            // This capture is left running; the next test's constructor forces it off.
            DeviceCommandResponse response = _Client.StartCapture(BiometricPositionCode.RightFour);
            AssertOk(response);
            Assert.Equal(DeviceFixture.VideoUri, response.Video.VideoURI);

            BERResponse frame = null;
            // Frames may not be ready as soon as the capture starts, so GetFrame is resent until
            // it answers OK. frame keeps the last answer.
            Assert.True(TestSupport.WaitFor(() => (frame = _Client.GetFrame(response.Video.VideoURI)).Return.ReturnValue == ReturnValueCode.OK, 2000));
            Assert.Equal("BMP", frame.BiometricSample.Format);
            // The preview is half the sample in each direction: 1600 by 1500 gives 800 by 750.
            Assert.Equal(800, TestSupport.BmpWidth(frame.BiometricSample.Data));
            Assert.Equal(750, TestSupport.BmpHeight(frame.BiometricSample.Data));
        }

        [Fact]
        public void Job5_CaptureCompleteGoesToTheClientAndTheSampleIsServed()
        {
            AssertOk(_Client.Subscribe(true));
            int before = _Fixture.CaptureCompleteEvents;
            // No StopCapture is sent here. The capture has to complete by itself and raise exactly
            // one more event.
            AssertOk(_Client.StartCapture(BiometricPositionCode.LeftFour));
            Assert.True(TestSupport.WaitFor(() => _Fixture.CaptureCompleteEvents == before + 1, 5000));

            BERResponse sample = null;
            // The sample is polled rather than read once, so it may become available after the
            // event arrives.
            Assert.True(TestSupport.WaitFor(() => (sample = _Client.GetSample(DeviceFixture.SampleUri)).Return.ReturnValue == ReturnValueCode.OK, 2000));
            Assert.Equal("BMP", sample.BiometricSample.Format);
            Assert.Equal(1600, TestSupport.BmpWidth(sample.BiometricSample.Data));
            Assert.Equal(1500, TestSupport.BmpHeight(sample.BiometricSample.Data));
        }

        [Fact]
        public void Job6_StopTakesTheImageAndForceDropsIt()
        {
            Assert.Equal(1600, TestSupport.BmpWidth(CaptureSample(BiometricPositionCode.RightFour)));

            AssertOk(_Client.StartCapture(BiometricPositionCode.RightFour));
            // Force ends the capture without keeping an image, so GetSample answers
            // NoFrameAvailable. The final StartCapture succeeding shows no capture is left
            // running.
            AssertOk(_Client.ForceCapture());
            BERResponse sample = _Client.GetSample(DeviceFixture.SampleUri);
            Assert.Equal(ReturnValueCode.Fail, sample.Return.ReturnValue);
            Assert.Equal(FailureReasonCode.NoFrameAvailable, sample.Return.FailureReason);
            AssertOk(_Client.StartCapture(BiometricPositionCode.RightFour));
        }

        [Fact]
        public void PositionPicksTheSlapAndMissingFingersAreLeftOut()
        {
            // Four columns of the right hand, the ring finger's (the third) blank.
            byte[] rightFour = CaptureSample(BiometricPositionCode.RightFour, BiometricPositionCode.RightRing, BiometricPositionCode.LeftThumb);
            // At 1600 wide the four columns are 400 each. x 600 lies in the second column, 1000 in
            // the third (missing, so 255), and 1400 in the fourth. LeftThumb is outside the right
            // slap and does not make the capture fail.
            Assert.NotEqual(255, TestSupport.BmpPixel(rightFour, 600, 100));
            Assert.Equal(255, TestSupport.BmpPixel(rightFour, 1000, 100));
            Assert.NotEqual(255, TestSupport.BmpPixel(rightFour, 1400, 100));

            // Two columns, one a thumb.
            byte[] thumbs = CaptureSample(BiometricPositionCode.BothThumbs);
            // Two columns of 800 each put x 1000 in the second column, which is not blank.
            Assert.NotEqual(255, TestSupport.BmpPixel(thumbs, 1000, 100));

            // Leaving out both thumbs leaves nothing to capture, so the start is refused. Only the
            // return value is checked here.
            DeviceCommandResponse allMissing = _Client.StartCapture(BiometricPositionCode.BothThumbs,
                BiometricPositionCode.LeftThumb, BiometricPositionCode.RightThumb);
            Assert.Equal(ReturnValueCode.Fail, allMissing.Return.Value);
        }

        [Fact]
        public void UnknownPositionAndARunningCaptureAreRefused()
        {
            DeviceCommandResponse single = _Client.StartCapture(BiometricPositionCode.RightIndex);
            Assert.Equal(ReturnValueCode.Fail, single.Return.Value);
            Assert.Equal(FailureReasonCode.InvalidBiometricPosition, single.Return.FailureReason);

            AssertOk(_Client.StartCapture(BiometricPositionCode.LeftFour));
            // This capture is left running for the next test's constructor to force off.
            DeviceCommandResponse again = _Client.StartCapture(BiometricPositionCode.LeftFour);
            Assert.Equal(ReturnValueCode.Fail, again.Return.Value);
            Assert.Equal(FailureReasonCode.CaptureInProgress, again.Return.FailureReason);
        }

        [Fact]
        public void NoCaptureCompleteWhileUnsubscribed()
        {
            // The fixture is shared, so a later test that expects CaptureComplete must subscribe
            // again, as Job5 does.
            AssertOk(_Client.Subscribe(false));
            int before = _Fixture.CaptureCompleteEvents;
            CaptureSample(BiometricPositionCode.RightFour);
            // The pause gives a late event time to be counted before the comparison.
            Thread.Sleep(300);
            Assert.Equal(before, _Fixture.CaptureCompleteEvents);
        }
    }

    /// <summary>
    /// The device object's rules that need a setting of their own or no scanner.
    /// </summary>
    public class DeviceRuleTests
    {
        [Fact]
        public void NoOpenScannerIsRefused()
        {
            DeviceCommandRequest request = new DeviceCommandRequest();
            request.StartCapture = new DeviceCommandRequestStartCapture { BiometricPosition = BiometricPositionCode.RightFour };
            // Initialize is never called, so no scanner is open. StartCapture returns the failure
            // reason itself.
            Assert.Equal(FailureReasonCode.DeviceNotReady, new LScanDeviceObject().StartCapture(request));
        }

        [Fact]
        public void SmallVideoSizeHalvesThePreview()
        {
            // Settings are given as name-value pairs. The ports 4445 to 4447 avoid the fixture's
            // 4441 to 4443, because xUnit runs test classes in parallel by default.
            TestSupport.RunWithSettings(() =>
            {
                LScanDeviceObject device = new LScanDeviceObject();
                device.Initialize();
                try
                {
                    using (DeviceClient client = new DeviceClient(device.DeviceUri))
                    {
                        DeviceCommandResponse response = client.StartCapture(BiometricPositionCode.LeftFour);
                        BERResponse frame = null;
                        Assert.True(TestSupport.WaitFor(() => (frame = client.GetFrame(response.Video.VideoURI)).Return.ReturnValue == ReturnValueCode.OK, 2000));
                        // With the small setting the preview is 400 by 375, half of 800 by 750.
                        Assert.Equal(400, TestSupport.BmpWidth(frame.BiometricSample.Data));
                        Assert.Equal(375, TestSupport.BmpHeight(frame.BiometricSample.Data));
                    }
                }
                finally
                {
                    // ShutdownDevice runs in finally, so ports 4445 to 4447 are freed even when an
                    // assertion fails.
                    device.ShutdownDevice();
                }
            }, "SlapVideoSize", "small", "SlapXmlSocketServerPort", "4445", "SlapVideoSocketServerPort", "4446", "SlapSampleSocketServerPort", "4447");
        }
    }
}
