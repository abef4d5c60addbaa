// Stand-in for the LOGSYS USB driver library (namespace LogsysUSB): the control endpoint and the two
// bulk endpoints of an opened cable. Every transfer is handed to the simulated cable (SimulatedCable.cs).

#region Using Directives

using System;

#endregion

namespace LogsysUSB
{
    /// <summary>
    /// Base class of the endpoints of an opened LogsysUSBDevice.
    /// </summary>
    public abstract class LogsysUSBEndpoint
    {
        #region Private Variables

        private LogsysUSBDevice device;

        #endregion

        #region Constructors

        internal LogsysUSBEndpoint(LogsysUSBDevice device)
        {
            this.device = device;
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// The device this endpoint belongs to.
        /// </summary>
        internal LogsysUSBDevice Device
        {
            get { return device; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Aborts the pending transfers of this endpoint; their completion events are set.
        /// Never throws, also not after the device was unplugged.
        /// </summary>
        public abstract void AbortAndFinishPendingTransfers();

        #endregion

        #region Protected Methods

        /// <summary>
        /// Checks the buffer arguments of a transfer.
        /// </summary>
        protected static void CheckArguments(byte[] buffer, int offset, int length, LogsysUSBTransfer transfer)
        {
            if (transfer == null)
                throw new ArgumentNullException("transfer");
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset", "Offset must be non-negative.");
            if (length < 0)
                throw new ArgumentOutOfRangeException("length", "Length must be non-negative.");
            if (length > 0 && buffer == null)
                throw new ArgumentNullException("buffer");
            if (buffer != null && buffer.Length < offset + length)
                throw new ArgumentException("Invalid buffer size.", "buffer");
        }

        #endregion
    }

    /// <summary>
    /// Control endpoint 0: synchronous vendor requests.
    /// </summary>
    public class LogsysUSBControlEndpoint : LogsysUSBEndpoint
    {
        #region Constructors

        internal LogsysUSBControlEndpoint(LogsysUSBDevice device)
            : base(device)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Performs a control transfer described by transfer.SetupPacket and waits for it.
        /// The result is left in transfer.TransferState and transfer.USBDStatus.
        /// </summary>
        /// <param name="buffer">Data stage buffer (may be null when length is 0).</param>
        /// <param name="offset">Offset of the data in the buffer.</param>
        /// <param name="length">Length of the data stage.</param>
        /// <param name="transfer">Transfer object holding the setup packet.</param>
        /// <param name="timeout">Timeout in milliseconds (the simulated cable answers at once).</param>
        public void TransferData(byte[] buffer, int offset, int length, LogsysUSBTransfer transfer, int timeout)
        {
            CheckArguments(buffer, offset, length, transfer);

            transfer.Start(buffer, offset, length, null);
            Device.Cable.ControlTransfer(Device, transfer);
        }

        /// <summary>
        /// Control transfers are synchronous, so nothing is ever pending.
        /// </summary>
        public override void AbortAndFinishPendingTransfers()
        {
        }

        #endregion
    }

    /// <summary>
    /// Bulk endpoint (OUT 0x01 or IN 0x82) with asynchronous transfers.
    /// </summary>
    public class LogsysUSBBulkEndpoint : LogsysUSBEndpoint
    {
        #region Private Variables

        private bool isIn;

        #endregion

        #region Constructors

        internal LogsysUSBBulkEndpoint(LogsysUSBDevice device, bool isIn)
            : base(device)
        {
            this.isIn = isIn;
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// True for the IN endpoint (device to host).
        /// </summary>
        internal bool IsIn
        {
            get { return isIn; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Begins a bulk transfer; transfer.CompletionEvent is set when it completes.
        /// </summary>
        /// <param name="buffer">Data to send (OUT) or buffer to receive into (IN).</param>
        /// <param name="offset">Offset of the data in the buffer.</param>
        /// <param name="length">Number of bytes to transfer.</param>
        /// <param name="transfer">Transfer object.</param>
        /// <returns>False if the device is gone (the transfer is then completed with an error).</returns>
        public bool BeginTransfer(byte[] buffer, int offset, int length, LogsysUSBTransfer transfer)
        {
            CheckArguments(buffer, offset, length, transfer);

            if (transfer.IsPending)
                Device.Cable.CancelTransfer(transfer);

            transfer.Start(buffer, offset, length, this);
            return Device.Cable.BulkTransfer(this, transfer);
        }

        /// <summary>
        /// Finishes a transfer; one that is still pending is aborted.
        /// </summary>
        /// <param name="transfer">Transfer object.</param>
        public void FinishTransfer(LogsysUSBTransfer transfer)
        {
            if (transfer == null)
                throw new ArgumentNullException("transfer");

            if (transfer.IsPending)
                Device.Cable.CancelTransfer(transfer);
        }

        /// <summary>
        /// Resets the pipe: drops the stream data of this direction that the cable still holds.
        /// </summary>
        public void Reset()
        {
            Device.Cable.ResetPipe(this);
        }

        /// <summary>
        /// Aborts the pending transfers of this endpoint.
        /// </summary>
        public override void AbortAndFinishPendingTransfers()
        {
            Device.Cable.AbortTransfers(this);
        }

        #endregion
    }
}
