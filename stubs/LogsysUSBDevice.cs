// Stand-in for the LOGSYS USB driver library (namespace LogsysUSB): enumeration of the connected cables
// (LogsysUSBDeviceList) and an opened cable (LogsysUSBDevice). The only cable there is is the simulated one
// (SimulatedCable.Current).

#region Using Directives

using System;
using System.Collections.Generic;

using Utils.PnPMessage;

#endregion

namespace LogsysUSB
{
    /// <summary>
    /// One connected cable found by LogsysUSBDeviceList.
    /// </summary>
    public class LogsysUSBDeviceListItem
    {
        #region Private Variables

        private SimulatedCable cable;
        private string productName;

        #endregion

        #region Constructors

        internal LogsysUSBDeviceListItem(SimulatedCable cable)
        {
            this.cable = cable;
            productName = "LOGSYS Development Cable (" + cable.SerialNumber + ")";
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Product name ending in the 6-character serial number in brackets.
        /// </summary>
        public string ProductName
        {
            get { return productName; }
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// The cable this item stands for.
        /// </summary>
        internal SimulatedCable Cable
        {
            get { return cable; }
        }

        #endregion
    }

    /// <summary>
    /// List of the connected cables of the added interface classes.
    /// </summary>
    public class LogsysUSBDeviceList
    {
        #region Private Variables

        private object sync = new object();
        private List<Guid> interfaceGuids = new List<Guid>();
        private IList<LogsysUSBDeviceListItem> connectedDevices = new List<LogsysUSBDeviceListItem>().AsReadOnly();

        #endregion

        #region Public Events

        /// <summary>
        /// Raised after every enumeration (Refresh, or a plug-and-play notice).
        /// </summary>
        public event DeviceListChangedDelegate DeviceListChanged;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates an empty list that receives plug-and-play notices through the given handler.
        /// </summary>
        /// <param name="handler">Plug-and-play notice handler (SimulatedCable.Replug notifies every list).</param>
        public LogsysUSBDeviceList(PnPMessageHandler handler)
        {
            SimulatedCable.Register(this);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The cables found by the last enumeration.
        /// </summary>
        public IList<LogsysUSBDeviceListItem> ConnectedDevices
        {
            get
            {
                lock (sync)
                {
                    return connectedDevices;
                }
            }
        }

        /// <summary>
        /// Gets a cable found by the last enumeration.
        /// </summary>
        /// <param name="index">Index in ConnectedDevices.</param>
        public LogsysUSBDeviceListItem this[int index]
        {
            get { return ConnectedDevices[index]; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a device interface class to enumerate.
        /// </summary>
        /// <param name="interfaceGuid">Interface class GUID.</param>
        /// <param name="unused">Meaning unknown (the callers pass false); ignored.</param>
        public void AddGuid(Guid interfaceGuid, bool unused)
        {
            lock (sync)
            {
                if (!interfaceGuids.Contains(interfaceGuid))
                    interfaceGuids.Add(interfaceGuid);
            }
        }

        /// <summary>
        /// Enumerates the connected cables and raises DeviceListChanged.
        /// </summary>
        public void Refresh()
        {
            List<LogsysUSBDeviceListItem> items = new List<LogsysUSBDeviceListItem>();
            bool wanted;

            lock (sync)
            {
                wanted = interfaceGuids.Contains(SimulatedCable.InterfaceGuid);
            }

            if (wanted)
            {
                SimulatedCable cable = SimulatedCable.PluggedCable;
                if (cable != null)
                    items.Add(new LogsysUSBDeviceListItem(cable));
            }

            lock (sync)
            {
                connectedDevices = items.AsReadOnly();
            }

            DeviceListChangedDelegate listChanged = DeviceListChanged;
            if (listChanged != null)
                listChanged(this, EventArgs.Empty);
        }

        #endregion
    }

    /// <summary>
    /// An opened cable with its control endpoint and its bulk endpoints 0x01 (OUT) and 0x82 (IN).
    /// </summary>
    public class LogsysUSBDevice
    {
        #region Private Variables

        private SimulatedCable cable;
        private int generation;
        private bool isClosed = false;
        private LogsysUSBControlEndpoint controlEndpoint;
        private LogsysUSBBulkEndpoint bulkOutEndpoint;
        private LogsysUSBBulkEndpoint bulkInEndpoint;

        #endregion

        #region Public Events

        /// <summary>
        /// Raised when the cable is unplugged.
        /// </summary>
        public event LogsysUSBDeviceRemovedDelegate DeviceRemoved;

        #endregion

        #region Constructors

        /// <summary>
        /// Opens the cable of a list item.
        /// </summary>
        /// <param name="item">Item of a LogsysUSBDeviceList.</param>
        /// <param name="handler">Plug-and-play notice handler (SimulatedCable.Replug notifies every open device).</param>
        /// <exception cref="ArgumentNullException">item is null.</exception>
        /// <exception cref="System.IO.IOException">The cable is no longer plugged in.</exception>
        public LogsysUSBDevice(LogsysUSBDeviceListItem item, PnPMessageHandler handler)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            cable = item.Cable;
            controlEndpoint = new LogsysUSBControlEndpoint(this);
            bulkOutEndpoint = new LogsysUSBBulkEndpoint(this, false);
            bulkInEndpoint = new LogsysUSBBulkEndpoint(this, true);
            generation = SimulatedCable.Open(this);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Control endpoint 0.
        /// </summary>
        public LogsysUSBControlEndpoint ControlEndpoint
        {
            get { return controlEndpoint; }
        }

        /// <summary>
        /// Gets a bulk endpoint: 0x01 OUT or 0x82 IN.
        /// </summary>
        /// <param name="address">Endpoint address.</param>
        /// <param name="direction">Endpoint direction.</param>
        /// <exception cref="ArgumentException">The cable has no such endpoint.</exception>
        public LogsysUSBEndpoint this[int address, USBEndpointDirection direction]
        {
            get
            {
                if (address == 0x01 && direction == USBEndpointDirection.Out)
                    return bulkOutEndpoint;
                if (address == 0x82 && direction == USBEndpointDirection.In)
                    return bulkInEndpoint;

                throw new ArgumentException("The LOGSYS cable has no endpoint " + address + " " + direction + ".");
            }
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// The cable opened.
        /// </summary>
        internal SimulatedCable Cable
        {
            get { return cable; }
        }

        /// <summary>
        /// Plug-in count of the cable when it was opened; the device is dead once the cable was unplugged.
        /// </summary>
        internal int Generation
        {
            get { return generation; }
        }

        /// <summary>
        /// True after Close (guarded by the lock of the cable).
        /// </summary>
        internal bool IsClosed
        {
            get { return isClosed; }
            set { isClosed = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Closes the device; pending transfers are aborted. Never throws.
        /// </summary>
        public void Close()
        {
            cable.Close(this);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Raises DeviceRemoved.
        /// </summary>
        internal void OnDeviceRemoved()
        {
            LogsysUSBDeviceRemovedDelegate removed = DeviceRemoved;
            if (removed != null)
                removed(this, EventArgs.Empty);
        }

        #endregion
    }
}
