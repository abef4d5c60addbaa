// Stand-in for the OS plug-and-play notices (namespace Utils.PnPMessage): on Windows the window that
// receives WM_DEVICECHANGE for the registered device interfaces. Here SimulatedCable.Replug delivers the
// notices to the LogsysUSBDeviceList and LogsysUSBDevice objects directly.

#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace Utils.PnPMessage
{
    /// <summary>
    /// Receiver of plug-and-play notices for registered device interfaces.
    /// </summary>
    public class PnPMessageHandler
    {
        #region Private Variables

        private List<Guid> interfaces = new List<Guid>();

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a handler with no registered interfaces.
        /// </summary>
        public PnPMessageHandler()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Registers a device interface class for notices.
        /// </summary>
        /// <param name="interfaceGuid">Interface class GUID.</param>
        public void RegisterInterface(Guid interfaceGuid)
        {
            lock (interfaces)
            {
                // Only records the GUID and asks the OS for no notices, unlike the Windows
                // handler; here SimulatedCable.Replug delivers them.
                if (!interfaces.Contains(interfaceGuid))
                    interfaces.Add(interfaceGuid);
            }
        }

        #endregion
    }
}
