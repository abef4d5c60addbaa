#region Using Directives

using System;

#endregion

namespace JTAG.DeviceDatabase
{
    /// <summary>
    /// JTAGDeviceData describes a JTAG device: its IDCODE, name and instruction register length.
    /// </summary>
    public class JTAGDeviceData
    {
        #region Private Variables

        private uint idCode;
        private string name;
        private int instructionRegisterLength;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the 32-bit IDCODE of the device.
        /// </summary>
        public uint IDCode
        {
            get
            {
                return idCode;
            }
        }

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// Gets the length of the instruction register in bits.
        /// </summary>
        public int InstructionRegisterLength
        {
            get
            {
                return instructionRegisterLength;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new JTAGDeviceData object.
        /// </summary>
        /// <param name="idCode">32-bit IDCODE of the device.</param>
        /// <param name="name">Name of the device.</param>
        /// <param name="instructionRegisterLength">Length of the instruction register in bits.</param>
        /// <exception cref="ArgumentNullException">name is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">instructionRegisterLength is not positive.</exception>
        public JTAGDeviceData(uint idCode, string name, int instructionRegisterLength)
        {
            // Both arguments are checked before any field is set. idCode takes any value,
            // including 0.
            if (name == null)
                throw new ArgumentNullException("name");
            if (instructionRegisterLength <= 0)
                throw new ArgumentOutOfRangeException("instructionRegisterLength", "Length must be positive.");

            // The fields are set only here and have no setters. This keeps the key that
            // JTAGDeviceDatabase.Add derives from IDCode valid.
            this.idCode = idCode;
            this.name = name;
            this.instructionRegisterLength = instructionRegisterLength;
        }

        #endregion
    }
}
