// Stand-in for the LOGSYS USB cable itself (its firmware) and for plugging it in and out: answers the vendor
// requests on endpoint 0 and the JTAG / SPI byte streams on the bulk endpoints, switches the board's 5 V and
// drives the board in SimulatedBoard.cs. Tests and manual runs control it through Current and Replug.

#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;

#endregion

namespace LogsysUSB
{
    /// <summary>
    /// A simulated LOGSYS USB cable with a LOGSYS-BLOXES board (FPGA TAP and SPI FLASH) behind it.
    /// </summary>
    public class SimulatedCable
    {
        #region Private Constants

        /// <summary>
        /// Device interface class GUID of the LOGSYS cable.
        /// </summary>
        internal static readonly Guid InterfaceGuid = new Guid("{5EC78E73-AFDC-465F-B4EC-301E00C42EE8}");

        // USBD status codes
        private const int StatusStall = unchecked((int) 0xC0000004);      // USBD_STATUS_STALL_PID
        private const int StatusDeviceGone = unchecked((int) 0xC0007000); // USBD_STATUS_DEVICE_GONE
        private const int StatusCanceled = unchecked((int) 0xC0010000);   // USBD_STATUS_CANCELED

        /// <summary>
        /// ADC reading of a live 5 V line (raw x 2.56 / 1023 x 3 = 5.0 V).
        /// </summary>
        private const int FiveVoltReading = 666;

        /// <summary>
        /// Function of the cable (values of request 0x03).
        /// </summary>
        private enum CableFunction
        {
            None = 0,
            JTAG = 1,
            SPI = 2
        }

        #endregion

        #region Private Variables

        // Plugged-in cable and the objects that receive plug-and-play notices
        private static object registrySync = new object();
        private static SimulatedCable current;
        private static bool currentCreated = false;
        private static List<WeakReference<LogsysUSBDeviceList>> lists = new List<WeakReference<LogsysUSBDeviceList>>();
        private static List<WeakReference<LogsysUSBDevice>> devices = new List<WeakReference<LogsysUSBDevice>>();

        // Cable state (guarded by sync)
        private object sync = new object();
        private string serialNumber;
        private bool ownSupply;
        private SimulatedTap tap;
        private SimulatedFlash flash;
        private int generation = 0;        // incremented at every unplug; kills the devices opened before
        private bool isRemoved = false;    // unplugged during Replug (guarded by registrySync)
        private bool powerOutputOn = false;
        private bool boardPowered = false;
        private CableFunction function = CableFunction.None;
        private int jtagMode = 1;          // 1 read-write, 2 verify
        private bool verifyError = false;

        // Bulk streams
        private byte[] command = new byte[5]; // partial JTAG command or SPI header
        private int commandCount = 0;
        private long frameLength = 0;         // SPI frame being clocked (0 = waiting for a header)
        private long framePosition = 0;
        private bool frameValid = false;      // board was powered since the frame began
        private Queue<byte> replies = new Queue<byte>();
        private List<LogsysUSBTransfer> pendingIn = new List<LogsysUSBTransfer>();

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a cable from the environment: LOGSYS_SIM_BOARD (XC3S250E default, XC6SLX9, ECP2-12, EP3C10),
        /// LOGSYS_SIM_FLASH (AT25DF321A default, W25X40, W25P16, W25X16, W25X64), LOGSYS_SIM_OWN_SUPPLY (1 = the
        /// board has its own supply, 0 default).
        /// </summary>
        /// <exception cref="ArgumentException">A variable has an unknown value.</exception>
        public SimulatedCable()
            : this(GetVariable("LOGSYS_SIM_BOARD", "XC3S250E"), GetVariable("LOGSYS_SIM_FLASH", "AT25DF321A"),
                   ParseOwnSupply(GetVariable("LOGSYS_SIM_OWN_SUPPLY", "0")), true)
        {
        }

        /// <summary>
        /// Creates a cable with the given board and FLASH.
        /// </summary>
        /// <param name="board">XC3S250E, XC6SLX9, ECP2-12 or EP3C10.</param>
        /// <param name="flash">AT25DF321A, W25X40, W25P16, W25X16 or W25X64.</param>
        /// <param name="ownSupply">True if the board has its own supply (powered without the cable's 5 V).</param>
        /// <exception cref="ArgumentException">Unknown board or FLASH.</exception>
        public SimulatedCable(string board, string flash, bool ownSupply)
            : this(board, flash, ownSupply, false)
        {
        }

        private SimulatedCable(string board, string flash, bool ownSupply, bool fromEnvironment)
        {
            if (board == null)
                throw new ArgumentNullException("board");
            if (flash == null)
                throw new ArgumentNullException("flash");

            tap = SimulatedTap.ForBoard(board);
            if (tap == null)
                throw new ArgumentException(fromEnvironment ? "LOGSYS_SIM_BOARD: unknown board '" + board + "'."
                    : "Unknown board '" + board + "'.", fromEnvironment ? "LOGSYS_SIM_BOARD" : "board");

            this.flash = SimulatedFlash.ForType(flash);
            if (this.flash == null)
                throw new ArgumentException(fromEnvironment ? "LOGSYS_SIM_FLASH: unknown FLASH '" + flash + "'."
                    : "Unknown FLASH '" + flash + "'.", fromEnvironment ? "LOGSYS_SIM_FLASH" : "flash");

            this.ownSupply = ownSupply;
            serialNumber = "SIM001";

            UpdateBoardPower();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The cable plugged in now (null = none). The getter creates one from the environment on first use;
        /// setting another cable unplugs the previous one without raising events.
        /// </summary>
        public static SimulatedCable Current
        {
            get
            {
                lock (registrySync)
                {
                    return GetCurrent();
                }
            }
            set
            {
                lock (registrySync)
                {
                    SimulatedCable old = currentCreated ? current : null;
                    if (old != null && old != value)
                    {
                        lock (old.sync)
                        {
                            old.Unplug();
                        }
                    }

                    current = value;
                    currentCreated = true;
                    if (value != null)
                        value.isRemoved = false;
                }
            }
        }

        /// <summary>
        /// The FLASH memory array itself (non-volatile, kept over Replug).
        /// </summary>
        public byte[] Flash
        {
            get { return flash.Memory; }
        }

        /// <summary>
        /// True if the cable's 5 V output to the board is switched on.
        /// </summary>
        public bool PowerOutputOn
        {
            get
            {
                lock (sync)
                {
                    return powerOutputOn;
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// True if the 64 KB FLASH sector holding the address is protected.
        /// </summary>
        /// <param name="address">FLASH address.</param>
        public bool IsSectorProtected(int address)
        {
            lock (sync)
            {
                return flash.IsSectorProtected(address);
            }
        }

        /// <summary>
        /// Unplugs and plugs in the current cable: raises DeviceRemoved on its open devices and
        /// DeviceListChanged on every device list (once without the cable, once with it again),
        /// synchronously on the caller's thread. Old devices are dead afterwards; the 5 V output and
        /// the JTAG / SPI function are off; the FLASH contents are kept.
        /// </summary>
        /// <exception cref="InvalidOperationException">No cable is plugged in.</exception>
        public static void Replug()
        {
            SimulatedCable cable;
            List<LogsysUSBDevice> openDevices = new List<LogsysUSBDevice>();

            lock (registrySync)
            {
                cable = GetCurrent();
                if (cable == null)
                    throw new InvalidOperationException("No simulated cable is plugged in.");

                lock (cable.sync)
                {
                    foreach (LogsysUSBDevice device in Alive(devices))
                    {
                        if (device.Cable == cable && cable.IsAlive(device))
                            openDevices.Add(device);
                    }

                    cable.isRemoved = true;
                    cable.Unplug();
                }
            }

            foreach (LogsysUSBDevice device in openDevices)
                device.OnDeviceRemoved();
            RefreshLists();

            lock (registrySync)
            {
                if (current == cable)
                    cable.isRemoved = false;
            }
            RefreshLists();
        }

        #endregion

        #region Internal Members (used by the LogsysUSB stand-in)

        /// <summary>
        /// 6-character serial number.
        /// </summary>
        internal string SerialNumber
        {
            get { return serialNumber; }
        }

        /// <summary>
        /// The cable an enumeration finds, or null.
        /// </summary>
        internal static SimulatedCable PluggedCable
        {
            get
            {
                lock (registrySync)
                {
                    SimulatedCable cable = GetCurrent();
                    return (cable != null && !cable.isRemoved) ? cable : null;
                }
            }
        }

        /// <summary>
        /// Records a device list for plug-and-play notices.
        /// </summary>
        internal static void Register(LogsysUSBDeviceList list)
        {
            lock (registrySync)
            {
                Alive(lists);
                lists.Add(new WeakReference<LogsysUSBDeviceList>(list));
            }
        }

        /// <summary>
        /// Opens the cable of a device and records the device for plug-and-play notices.
        /// </summary>
        /// <returns>Plug-in count of the cable.</returns>
        /// <exception cref="IOException">The cable is not plugged in.</exception>
        internal static int Open(LogsysUSBDevice device)
        {
            lock (registrySync)
            {
                SimulatedCable cable = device.Cable;
                if (cable != GetCurrent() || cable.isRemoved)
                    throw new IOException("The LOGSYS USB device " + cable.serialNumber + " is not connected.");

                Alive(devices);
                devices.Add(new WeakReference<LogsysUSBDevice>(device));

                lock (cable.sync)
                {
                    return cable.generation;
                }
            }
        }

        /// <summary>
        /// Closes a device: its pending transfers are aborted.
        /// </summary>
        internal void Close(LogsysUSBDevice device)
        {
            lock (sync)
            {
                device.IsClosed = true;
                for (int i = pendingIn.Count - 1; i >= 0; i--)
                {
                    LogsysUSBTransfer transfer = pendingIn[i];
                    if (transfer.Endpoint.Device == device)
                    {
                        pendingIn.RemoveAt(i);
                        transfer.Complete(USBTransferState.Aborted, StatusCanceled);
                    }
                }
            }
        }

        /// <summary>
        /// Performs a control transfer (vendor request) and completes it.
        /// </summary>
        internal void ControlTransfer(LogsysUSBDevice device, LogsysUSBTransfer transfer)
        {
            lock (sync)
            {
                if (!IsAlive(device))
                {
                    transfer.Complete(USBTransferState.Error, StatusDeviceGone);
                    return;
                }

                USBSetupPacket setup = transfer.SetupPacket;
                byte[] reply = null;
                bool accepted = false;

                if (setup.RequestType == USBRequestType.Vendor && setup.Recipient == Recipient.Device)
                {
                    if (setup.Direction == USBTransferDirection.DeviceToHost)
                        accepted = VendorRequestIn(setup, out reply);
                    else
                        accepted = VendorRequestOut(setup);
                }

                if (!accepted)
                {
                    transfer.Complete(USBTransferState.Error, StatusStall);
                    return;
                }

                if (reply != null)
                    Array.Copy(reply, 0, transfer.Buffer, transfer.Offset, Math.Min(reply.Length, transfer.Length));

                transfer.Complete(USBTransferState.Success, 0);
            }
        }

        /// <summary>
        /// Begins a bulk transfer: OUT data is processed at once; IN takes queued replies and stays pending
        /// until enough of them are there.
        /// </summary>
        /// <returns>False if the device is gone.</returns>
        internal bool BulkTransfer(LogsysUSBBulkEndpoint endpoint, LogsysUSBTransfer transfer)
        {
            lock (sync)
            {
                if (!IsAlive(endpoint.Device))
                {
                    transfer.Complete(USBTransferState.Error, StatusDeviceGone);
                    return false;
                }

                if (endpoint.IsIn)
                {
                    pendingIn.Add(transfer);
                }
                else
                {
                    for (int i = 0; i < transfer.Length; i++)
                        Feed(transfer.Buffer[transfer.Offset + i]);
                    transfer.Complete(USBTransferState.Success, 0);
                }

                ServePendingIn();
                return true;
            }
        }

        /// <summary>
        /// Aborts a pending transfer.
        /// </summary>
        internal void CancelTransfer(LogsysUSBTransfer transfer)
        {
            lock (sync)
            {
                if (pendingIn.Remove(transfer))
                    transfer.Complete(USBTransferState.Aborted, StatusCanceled);
            }
        }

        /// <summary>
        /// Aborts the pending transfers of an endpoint.
        /// </summary>
        internal void AbortTransfers(LogsysUSBBulkEndpoint endpoint)
        {
            lock (sync)
            {
                for (int i = pendingIn.Count - 1; i >= 0; i--)
                {
                    LogsysUSBTransfer transfer = pendingIn[i];
                    if (transfer.Endpoint == endpoint)
                    {
                        pendingIn.RemoveAt(i);
                        transfer.Complete(USBTransferState.Aborted, StatusCanceled);
                    }
                }
            }
        }

        /// <summary>
        /// Resets a pipe: OUT drops a partial command / SPI frame, IN drops the queued replies.
        /// </summary>
        internal void ResetPipe(LogsysUSBBulkEndpoint endpoint)
        {
            lock (sync)
            {
                if (!IsAlive(endpoint.Device))
                    return;

                if (endpoint.IsIn)
                {
                    replies.Clear();
                }
                else
                {
                    commandCount = 0;
                    frameLength = 0;
                }
            }
        }

        #endregion

        #region Private Methods

        #region Registry

        private static SimulatedCable GetCurrent()
        {
            if (!currentCreated)
            {
                current = new SimulatedCable();
                currentCreated = true;
            }

            return current;
        }

        /// <summary>
        /// Drops the collected entries of a registry and returns the live objects.
        /// </summary>
        private static List<T> Alive<T>(List<WeakReference<T>> registry) where T : class
        {
            List<T> alive = new List<T>();
            for (int i = registry.Count - 1; i >= 0; i--)
            {
                T target;
                if (registry[i].TryGetTarget(out target))
                    alive.Insert(0, target);
                else
                    registry.RemoveAt(i);
            }

            return alive;
        }

        private static void RefreshLists()
        {
            List<LogsysUSBDeviceList> alive;
            lock (registrySync)
            {
                alive = Alive(lists);
            }

            foreach (LogsysUSBDeviceList list in alive)
                list.Refresh();
        }

        private static string GetVariable(string name, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        private static bool ParseOwnSupply(string value)
        {
            switch (value.Trim())
            {
                case "0":
                    return false;
                case "1":
                    return true;
                default:
                    throw new ArgumentException("LOGSYS_SIM_OWN_SUPPLY: expected 0 or 1, got '" + value + "'.",
                        "LOGSYS_SIM_OWN_SUPPLY");
            }
        }

        #endregion

        #region Cable State

        /// <summary>
        /// True if the device was opened since the last unplug and is not closed.
        /// </summary>
        private bool IsAlive(LogsysUSBDevice device)
        {
            return device.Generation == generation && !device.IsClosed;
        }

        /// <summary>
        /// The cable leaves the USB bus: open devices die, pending transfers fail, 5 V output and functions off.
        /// </summary>
        private void Unplug()
        {
            generation++;
            powerOutputOn = false;
            jtagMode = 1;
            SetFunction(CableFunction.None);
            UpdateBoardPower();

            foreach (LogsysUSBTransfer transfer in pendingIn)
                transfer.Complete(USBTransferState.Error, StatusDeviceGone);
            pendingIn.Clear();
        }

        /// <summary>
        /// Board power = own supply or the cable's 5 V output; powering up resets the TAP and the FLASH.
        /// </summary>
        private void UpdateBoardPower()
        {
            bool powered = ownSupply || powerOutputOn;

            if (powered && !boardPowered)
            {
                tap.PowerUp();
                flash.PowerUp();
            }

            if (!powered)
                frameValid = false;

            boardPowered = powered;
        }

        private void SetFunction(CableFunction newFunction)
        {
            function = newFunction;
            verifyError = false;
            ClearStreams();
        }

        private void ClearStreams()
        {
            commandCount = 0;
            frameLength = 0;
            replies.Clear();
        }

        #endregion

        #region Vendor Requests

        private bool VendorRequestIn(USBSetupPacket setup, out byte[] reply)
        {
            reply = null;

            switch (setup.bRequest)
            {
                case 0x01: // Status: 5 V reading
                    reply = new byte[12];
                    if (boardPowered)
                    {
                        reply[0] = (byte) (FiveVoltReading & 0xFF);
                        reply[1] = (byte) (FiveVoltReading >> 8);
                    }
                    return true;

                case 0x03: // Active function, ready
                    reply = new byte[] { (byte) function, 1 };
                    return true;

                case 0x10: // Enable JTAG in mode wValue
                    if (setup.wValue != 1 && setup.wValue != 2)
                    {
                        reply = new byte[] { 0 };
                        return true;
                    }
                    SetFunction(CableFunction.JTAG);
                    jtagMode = setup.wValue;
                    reply = new byte[] { 1 };
                    return true;

                case 0x13: // JTAG mode
                    reply = new byte[] { (byte) jtagMode };
                    return true;

                case 0x14: // Verify error flag (cleared by reading)
                    reply = new byte[] { (byte) (verifyError ? 1 : 0) };
                    verifyError = false;
                    return true;

                // wValue (UBRR) is ignored in this stub, so the SPI clock rate has no effect,
                // unlike the cable, which sets its SPI clock from it.
                case 0x20: // Open SPI: wValue UBRR, wIndex SPI mode
                    if (setup.wIndex > 3)
                    {
                        reply = new byte[] { 0 };
                        return true;
                    }
                    SetFunction(CableFunction.SPI);
                    reply = new byte[] { 1 };
                    return true;

                default:
                    return false;
            }
        }

        private bool VendorRequestOut(USBSetupPacket setup)
        {
            switch (setup.bRequest)
            {
                case 0x02: // 5 V output on / off
                    powerOutputOn = setup.wValue != 0;
                    UpdateBoardPower();
                    return true;

                case 0x11: // Disable JTAG
                    if (function == CableFunction.JTAG)
                        SetFunction(CableFunction.None);
                    return true;

                case 0x12: // Clear after enabling JTAG
                case 0x22: // Clear after opening SPI
                    ClearStreams();
                    return true;

                case 0x13: // Set JTAG mode
                    if (setup.wValue != 1 && setup.wValue != 2)
                        return false;
                    jtagMode = setup.wValue;
                    commandCount = 0;
                    return true;

                case 0x21: // Close SPI
                    if (function == CableFunction.SPI)
                        SetFunction(CableFunction.None);
                    return true;

                default:
                    return false;
            }
        }

        #endregion

        #region Bulk Streams

        /// <summary>
        /// Completes the pending IN transfers, in order, from the queued replies.
        /// </summary>
        private void ServePendingIn()
        {
            while (pendingIn.Count > 0)
            {
                LogsysUSBTransfer transfer = pendingIn[0];
                while (transfer.Transferred < transfer.Length && replies.Count > 0)
                    transfer.Buffer[transfer.Offset + transfer.Transferred++] = replies.Dequeue();

                if (transfer.Transferred < transfer.Length)
                    return;

                pendingIn.RemoveAt(0);
                transfer.Complete(USBTransferState.Success, 0);
            }
        }

        /// <summary>
        /// One byte of the OUT stream to the active function.
        /// </summary>
        private void Feed(byte value)
        {
            if (function == CableFunction.JTAG)
                FeedJTAG(value);
            else if (function == CableFunction.SPI)
                FeedSPI(value);
        }

        /// <summary>
        /// JTAG stream: [cmd, data] in read-write mode (answered by [tdo, 0]),
        /// [cmd, data, tdo, mask] in verify mode (not answered).
        /// </summary>
        private void FeedJTAG(byte value)
        {
            bool verify = jtagMode == 2;

            command[commandCount++] = value;
            if (commandCount < (verify ? 4 : 2))
                return;
            commandCount = 0;

            int cmd = command[0];
            int data = command[1];
            int tdoByte = 0;

            if ((cmd & 0x80) != 0)
            {
                // TMS bits, LSB first, TDI 1
                for (int i = 0; i <= (cmd & 7); i++)
                    tdoByte = ClockTAP(((data >> i) & 1) != 0, 1, tdoByte);
            }
            else if ((cmd & 0x20) != 0)
            {
                // Run-test: count TCKs with TMS = bit 6
                int count = 1 + (verify ? ((command[2] << 8) | command[3]) : (((cmd & 0x1F) << 8) | data));
                bool tms = (cmd & 0x40) != 0;
                for (int i = 0; i < count; i++)
                    tdoByte = ClockTAP(tms, 1, tdoByte);
            }
            else
            {
                // Shift TDI bits, LSB first, TMS 1 on the last bit when bit 6 is set
                int bits = (cmd & 7) + 1;
                for (int i = 0; i < bits; i++)
                    tdoByte = ClockTAP(i == bits - 1 && (cmd & 0x40) != 0, (data >> i) & 1, tdoByte);

                if (verify && ((tdoByte ^ command[2]) & command[3]) != 0)
                    verifyError = true;
            }

            if (!verify)
            {
                replies.Enqueue((byte) tdoByte);
                replies.Enqueue(0);
            }
        }

        /// <summary>
        /// One TCK; TDO enters the TDO byte from the top. An unpowered board reads all ones.
        /// </summary>
        private int ClockTAP(bool tms, int tdi, int tdoByte)
        {
            int tdo = boardPowered ? tap.Clock(tms, tdi) : 1;
            return (tdoByte >> 1) | (tdo << 7);
        }

        /// <summary>
        /// SPI stream: header [n LE32, 0x01], then n bytes in one chip-select frame; each clocked-in byte is queued.
        /// </summary>
        private void FeedSPI(byte value)
        {
            if (frameLength == 0)
            {
                command[commandCount++] = value;
                if (commandCount < 5)
                    return;
                commandCount = 0;

                frameLength = (uint) (command[0] | (command[1] << 8) | (command[2] << 16) | (command[3] << 24));
                framePosition = 0;
                frameValid = boardPowered;
                if (frameValid)
                    flash.BeginFrame();
                return;
            }

            replies.Enqueue(frameValid ? flash.Clock(value) : (byte) 0xFF);

            if (++framePosition == frameLength)
            {
                if (frameValid)
                    flash.EndFrame();
                frameLength = 0;
            }
        }

        #endregion

        #endregion
    }
}
