using India.Gov.OBBERIA.EC.Messages;

namespace com.ALTELIO.VendorDeviceManager
{
    /// <summary>
    /// Event handler for a device object arrival
    /// </summary>
    /// <param name="deviceArrival"></param>
    public delegate void DeviceArrivalEventRequestHandler(DeviceManagerEventRequest deviceArrival);

    /// <summary>
    /// Event handler for a device object removal
    /// </summary>
    /// <param name="deviceRemoval"></param>
    public delegate void DeviceRemovalEventRequestHandler(DeviceManagerEventRequest deviceRemoval);
    
    /// <summary>
    /// This interface defines all the methods which any 3rd
    /// party device need to implement to be Enrollment Client compliant
    /// </summary>
    public interface IDeviceObject
    {
        /// <summary>
        /// Initialize the capture device
        ///     1. locate the sdk modules
        ///     2. perform device specific initialization
        ///     3. fire off DeviceArrival event
        /// </summary>
        void Initialize();

        /// <summary>
        /// Shutdown the capture device
        ///     1. perform device specific shutdown
        ///     2. clean up resources used
        /// </summary>
        void Shutdown();

        /// <summary>
        /// This function is responsible to start fresh capture process on the device.
        /// Implement all related housekeeping chores in these 3 methods.
        /// If device returns the captured image to ec application directly using Bio API car
        /// calls this specific method should distribute the captured image to the corresponding
        /// ec application, else if DM is asked to service the Bio API function calls with no device
        /// context then DM would route the image to this method (of a VDM) which requested
        /// the capture to be initiated in the first place.
        /// </summary>
        /// <param name="startCaptureRequest">Reference to the original capture request</param>
        FailureReasonCode StartCapture(DeviceCommandRequest startCaptureRequest);

        /// <summary>
        /// This method is called to forcefully stop any in-process capture. 
        /// If a previously started preview is under way interrupt it as well. 
        /// If a capture was in-process clean up the found/built capture list. 
        /// This situation can happen when the Bio application (or EC) timeout an un-responsive VDM, 
        /// and initiates a new capture on a different device using a different VDM
        /// </summary>
        /// <param name="forceCaptureRequest">Reference to the original capture request</param>
        FailureReasonCode ForceCapture(DeviceCommandRequest forceCaptureRequest);

        /// <summary>
        /// 1. Interrupt any preview/capture process in-progress
        /// 2. Check if a preview-only exit is required - do it
        /// 3. For a high-quality capture return the image in the preview
        /// </summary>
        /// <param name="stopCaptureRequest">Reference to the original capture request</param>
        FailureReasonCode StopCapture(DeviceCommandRequest stopCaptureRequest);

        /// <summary>
        /// This function post a preview frame
        /// </summary>
        /// <param name="getFrameRequest">BERRequest instance for post preview frame</param>
        void GetFrame(BERRequest getFrameRequest);

        /// <summary>
        /// This function fires the new captured sample event
        /// </summary>
        /// <param name="getSampleRequest">BERRequest instance for new captured data event</param>
        void GetSample(BERRequest getSampleRequest);

        /// <summary>
        /// This function subscribes or unsubscribes Device events and Plug and Unplug events
        /// </summary>
        /// <param name="subscriptionRequest">DeviceCommandRequest object pointing to subscription request</param>
        void Subscribe(DeviceCommandRequest subscriptionRequest);
    }
}
