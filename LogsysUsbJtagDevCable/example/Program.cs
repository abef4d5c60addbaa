/*
 * Finds the first connected cable of one USB interface and opens its JTAG chain with a small
 * device database, so that Open identifies the devices; each device is then printed. If a path is
 * given, the SVF file is loaded and played on the chain, with progress printed in whole percents.
 * Any exception prints its message and returns 1. The finally block always disposes the chain
 * before closing the USB device it was built on.
 */
#region Using Directives

using System;
using System.IO;

using JTAG;
using JTAG.DeviceDatabase;
using JTAG.SVF;
using LogsysUSB;
using Utils.PnPMessage;

#endregion

namespace LogsysDevCable.Example
{
    /// <summary>
    /// Example: identifies the devices of the JTAG chain behind the first LOGSYS cable
    /// and, when the path of an SVF file is given, plays it on the selected device.
    /// </summary>
    public static class Program
    {
        #region Private Variables

        /// <summary>
        /// Interface GUID used both for plug-and-play registration and for listing cables.
        /// </summary>
        private static Guid logsysDevCableGuid = new Guid("{5EC78E73-AFDC-465F-B4EC-301E00C42EE8}");
        /// <summary>
        /// Starts at -1 so that the first progress event, 0 percent, is printed.
        /// </summary>
        private static int lastPercent = -1;

        #endregion

        #region Public Methods

        /// <summary>
        /// Entry point.
        /// </summary>
        /// <param name="args">Optional path of an SVF file.</param>
        /// <returns>0 on success, 1 on error.</returns>
        public static int Main(string[] args)
        {
            // These are declared outside the try block so that finally can release whatever was
            // opened before a failure.
            LogsysUSBDevice usbDevice = null;
            LogsysDevCable_JTAG jtag = null;

            try
            {
                // Find the first cable...
                PnPMessageHandler pnpMsgHandler = new PnPMessageHandler();
                // The list is built on the same handler and GUID that are registered here.
                pnpMsgHandler.RegisterInterface(logsysDevCableGuid);
                LogsysUSBDeviceList deviceList = new LogsysUSBDeviceList(pnpMsgHandler);
                deviceList.AddGuid(logsysDevCableGuid, false);
                deviceList.Refresh();
                // An empty list ends the program with an error before any device object is
                // created.
                if (deviceList.ConnectedDevices.Count == 0)
                {
                    Console.Error.WriteLine("Error: No LOGSYS cable is connected.");
                    return 1;
                }
                Console.WriteLine("Cable: " + deviceList[0].ProductName);

                // Devices of the LOGSYS-BLOXES boards...
                JTAGDeviceDatabase database = new JTAGDeviceDatabase();
                // Lookups ignore IDCODE bits 31-28, so any version of these parts matches. The
                // last argument is the instruction register length in bits. Adding a duplicate
                // IDCODE throws ArgumentException.
                database.Add(new JTAGDeviceData(0x01C1A093, "Xilinx Spartan-3E XC3S250E", 6));
                database.Add(new JTAGDeviceData(0x04001093, "Xilinx Spartan-6 XC6SLX9", 6));
                database.Add(new JTAGDeviceData(0x01271043, "Lattice LatticeECP2-12", 8));
                database.Add(new JTAGDeviceData(0x020F10DD, "Altera Cyclone III EP3C10", 10));

                // Open the JTAG chain and identify its devices...
                usbDevice = new LogsysUSBDevice(deviceList[0], pnpMsgHandler);
                jtag = new LogsysDevCable_JTAG(usbDevice);
                // The database and detection flag must be set before Open, because the chain is
                // identified there.
                jtag.DeviceDatabase = database;
                jtag.DetectJTAGChain = true;
                jtag.Open();

                for (int i = 0; i < jtag.DeviceCount; i++)
                {
                    Console.WriteLine("Device {0}: IDCODE 0x{1:X8}, {2}, IR length {3}",
                        i, jtag[i].IDCode, jtag[i].Name, jtag[i].InstructionRegisterLength);
                }
                Console.WriteLine("Selected device: {0}", jtag.SelectedDevice);

                // Play the SVF file on the selected device...
                if (args.Length > 0)
                {
                    SVFFile svf = new SVFFile();
                    svf.ProgressChanged += new SVFProgressEventDelegate(svf_ProgressChanged);
                    using (FileStream stream = File.OpenRead(args[0]))
                    {
                        svf.Load(stream);
                    }
                    // In any mode but Read, SVFFile passes the expected TDO to the scans instead
                    // of comparing it itself.
                    jtag.TDOMode = TDOMode.ReadWrite;
                    // A failing statement comes back as an SVFException naming the statement and
                    // its line, and the catch below prints it.
                    svf.Process(jtag);
                    Console.WriteLine("SVF file played successfully.");
                }

                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
            finally
            {
                // The chain is disposed first because it was built on usbDevice.
                if (jtag != null)
                    jtag.Dispose();
                if (usbDevice != null)
                    usbDevice.Close();
            }
        }

        #endregion

        #region Private Methods

        private static void svf_ProgressChanged(object sender, SVFProgressEventArgs e)
        {
            if (e.Percent != lastPercent)
            {
                lastPercent = e.Percent;
                Console.WriteLine("Progress: {0}%", e.Percent);
            }
        }

        #endregion
    }
}
