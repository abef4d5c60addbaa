#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace JTAG.DeviceDatabase
{
    /// <summary>
    /// JTAGDeviceDatabase holds the known JTAG devices and finds them by IDCODE.
    /// </summary>
    public class JTAGDeviceDatabase
    {
        #region Private Constants

        /// <summary>
        /// IDCODE bits compared when searching (bits 31-28 hold the version, which is ignored).
        /// </summary>
        private const uint IDCodeMask = 0x0FFFFFFF;

        #endregion

        #region Private Variables

        /// <summary>
        /// Keys are IDCODEs with bits 31-28 cleared: 0x14001093 and 0x04001093 both map to
        /// 0x04001093.
        /// </summary>
        private Dictionary<uint, JTAGDeviceData> devices = new Dictionary<uint, JTAGDeviceData>();

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the device data for an IDCODE, ignoring the version bits (31-28).
        /// </summary>
        /// <param name="idCode">32-bit IDCODE read from the chain.</param>
        /// <returns>The device data, or null if the device is unknown.</returns>
        public JTAGDeviceData this[uint idCode]
        {
            get
            {
                JTAGDeviceData data;

                // The lookup masks the same way as Add, so any version number finds the entry.
                if (devices.TryGetValue(idCode & IDCodeMask, out data))
                    return data;

                // An unknown device returns null instead of throwing, so callers must check for
                // null.
                return null;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new, empty JTAGDeviceDatabase object.
        /// </summary>
        public JTAGDeviceDatabase()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a device to the database.
        /// </summary>
        /// <param name="data">Device data.</param>
        /// <exception cref="ArgumentNullException">data is null.</exception>
        /// <exception cref="ArgumentException">A device with the same IDCODE (version bits ignored) is already added.</exception>
        public void Add(JTAGDeviceData data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            uint key = data.IDCode & IDCodeMask;
            // A duplicate is rejected instead of replacing the first entry, which is kept.
            if (devices.ContainsKey(key))
                throw new ArgumentException("A device with the same IDCODE is already in the database.", "data");

            devices.Add(key, data);
        }

        #endregion
    }
}
