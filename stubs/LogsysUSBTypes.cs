// Stand-in for the LOGSYS USB driver library (namespace LogsysUSB): the setup packet, transfer and
// enumeration types of the maker's driver. Transfers are served by the simulated cable (SimulatedCable.cs).

#region Using Directives

using System;
using System.Threading;

#endregion

namespace LogsysUSB
{
    #region Enumerations

    /// <summary>
    /// Direction of the data stage of a control transfer.
    /// </summary>
    public enum USBTransferDirection
    {
        /// <summary>
        /// Data goes from the host to the device (OUT).
        /// </summary>
        HostToDevice,

        /// <summary>
        /// Data goes from the device to the host (IN).
        /// </summary>
        DeviceToHost
    }

    /// <summary>
    /// Type of a control request.
    /// </summary>
    public enum USBRequestType
    {
        /// <summary>
        /// Standard USB request.
        /// </summary>
        Standard,

        /// <summary>
        /// Class specific request.
        /// </summary>
        Class,

        /// <summary>
        /// Vendor specific request (all LOGSYS cable requests).
        /// </summary>
        Vendor
    }

    /// <summary>
    /// Recipient of a control request.
    /// </summary>
    public enum Recipient
    {
        /// <summary>
        /// The device.
        /// </summary>
        Device,

        /// <summary>
        /// An interface.
        /// </summary>
        Interface,

        /// <summary>
        /// An endpoint.
        /// </summary>
        Endpoint,

        /// <summary>
        /// Other recipient.
        /// </summary>
        Other
    }

    /// <summary>
    /// Result of a finished transfer.
    /// </summary>
    public enum USBTransferState
    {
        /// <summary>
        /// The transfer completed successfully.
        /// </summary>
        Success,

        /// <summary>
        /// The transfer failed (request stalled or device gone).
        /// </summary>
        Error,

        /// <summary>
        /// The transfer was aborted by the host.
        /// </summary>
        Aborted
    }

    /// <summary>
    /// Direction of an endpoint.
    /// </summary>
    public enum USBEndpointDirection
    {
        /// <summary>
        /// Host to device.
        /// </summary>
        Out,

        /// <summary>
        /// Device to host.
        /// </summary>
        In
    }

    #endregion

    #region Delegates

    /// <summary>
    /// Raised by LogsysUSBDeviceList when the set of connected devices may have changed.
    /// </summary>
    public delegate void DeviceListChangedDelegate(object sender, EventArgs e);

    /// <summary>
    /// Raised by LogsysUSBDevice when its device was unplugged.
    /// </summary>
    public delegate void LogsysUSBDeviceRemovedDelegate(object sender, EventArgs e);

    #endregion

    /// <summary>
    /// Setup packet of a control transfer.
    /// </summary>
    public class USBSetupPacket
    {
        #region Private Variables

        private USBTransferDirection direction = USBTransferDirection.HostToDevice;
        private USBRequestType requestType = USBRequestType.Vendor;
        private Recipient recipient = Recipient.Device;
        private byte request;
        private ushort value;
        private ushort index;

        #endregion

        #region Public Properties

        /// <summary>
        /// Direction of the data stage.
        /// </summary>
        public USBTransferDirection Direction
        {
            get { return direction; }
            set { direction = value; }
        }

        /// <summary>
        /// Request type.
        /// </summary>
        public USBRequestType RequestType
        {
            get { return requestType; }
            set { requestType = value; }
        }

        /// <summary>
        /// Recipient of the request.
        /// </summary>
        public Recipient Recipient
        {
            get { return recipient; }
            set { recipient = value; }
        }

        /// <summary>
        /// Request code.
        /// </summary>
        public byte bRequest
        {
            get { return request; }
            set { request = value; }
        }

        /// <summary>
        /// Request value.
        /// </summary>
        public ushort wValue
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Request index.
        /// </summary>
        public ushort wIndex
        {
            get { return index; }
            set { index = value; }
        }

        #endregion
    }

    /// <summary>
    /// A reusable transfer object: setup packet, completion event and result of one transfer at a time.
    /// </summary>
    public class LogsysUSBTransfer : IDisposable
    {
        #region Private Variables

        private byte endpointAddress;
        private USBSetupPacket setupPacket = new USBSetupPacket();
        private ManualResetEvent completionEvent = new ManualResetEvent(false);
        private USBTransferState transferState = USBTransferState.Success;
        private int usbdStatus = 0;
        private int isDisposed = 0; // 0 - false, 1 - true

        // Transfer in progress (guarded by the lock of the simulated cable)
        internal byte[] Buffer;
        internal int Offset;
        internal int Length;
        internal int Transferred;
        internal bool IsPending;
        internal LogsysUSBBulkEndpoint Endpoint;

        #endregion

        #region Public Properties

        /// <summary>
        /// Address of the endpoint (0, 0x01 or 0x82).
        /// </summary>
        public byte EndpointAddress
        {
            get { return endpointAddress; }
            set { endpointAddress = value; }
        }

        /// <summary>
        /// Setup packet used by control transfers.
        /// </summary>
        public USBSetupPacket SetupPacket
        {
            get { return setupPacket; }
        }

        /// <summary>
        /// Reset when a transfer begins, set when it completes, fails or is aborted.
        /// </summary>
        public WaitHandle CompletionEvent
        {
            get { return completionEvent; }
        }

        /// <summary>
        /// Result of the last transfer.
        /// </summary>
        public USBTransferState TransferState
        {
            get { return transferState; }
        }

        /// <summary>
        /// USBD status of the last transfer (0 = success).
        /// </summary>
        public int USBDStatus
        {
            get { return usbdStatus; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Aborts the transfer if it is still pending and releases the completion event.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref isDisposed, 1) == 0)
            {
                LogsysUSBBulkEndpoint endpoint = Endpoint;
                if (endpoint != null)
                    endpoint.Device.Cable.CancelTransfer(this);

                completionEvent.Close();
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Starts a transfer on the given buffer: resets the completion event.
        /// </summary>
        internal void Start(byte[] buffer, int offset, int length, LogsysUSBBulkEndpoint endpoint)
        {
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            Buffer = buffer;
            Offset = offset;
            Length = length;
            Transferred = 0;
            Endpoint = endpoint;
            IsPending = true;
            transferState = USBTransferState.Error;
            usbdStatus = 0;
            completionEvent.Reset();
        }

        /// <summary>
        /// Completes the transfer with the given result and sets the completion event.
        /// </summary>
        internal void Complete(USBTransferState state, int status)
        {
            Buffer = null;
            Endpoint = null;
            IsPending = false;
            transferState = state;
            usbdStatus = status;
            if (isDisposed == 0)
                completionEvent.Set();
        }

        #endregion
    }
}
