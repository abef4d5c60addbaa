// Stand-in for the LOGSYS-BLOXES board behind the cable: the FPGA's JTAG TAP (SimulatedTap) and the SPI
// FLASH (SimulatedFlash). Both hold real state; SimulatedCable clocks them only while the board is powered.

#region Using Directives

using System;

#endregion

namespace LogsysUSB
{
    /// <summary>
    /// IEEE 1149.1 TAP of the FPGA with the IDCODE and BYPASS data registers.
    /// </summary>
    internal class SimulatedTap
    {
        #region Private Constants

        /// <summary>
        /// The 16 TAP controller states.
        /// </summary>
        private enum TapState
        {
            TestLogicReset, RunTestIdle,
            SelectDRScan, CaptureDR, ShiftDR, Exit1DR, PauseDR, Exit2DR, UpdateDR,
            SelectIRScan, CaptureIR, ShiftIR, Exit1IR, PauseIR, Exit2IR, UpdateIR
        }

        /// <summary>
        /// Next state, indexed by [state, TMS].
        /// </summary>
        private static readonly TapState[,] nextState = new TapState[,]
        {
            { TapState.RunTestIdle, TapState.TestLogicReset },  // TestLogicReset
            { TapState.RunTestIdle, TapState.SelectDRScan },    // RunTestIdle
            { TapState.CaptureDR, TapState.SelectIRScan },      // SelectDRScan
            { TapState.ShiftDR, TapState.Exit1DR },             // CaptureDR
            { TapState.ShiftDR, TapState.Exit1DR },             // ShiftDR
            { TapState.PauseDR, TapState.UpdateDR },            // Exit1DR
            { TapState.PauseDR, TapState.Exit2DR },             // PauseDR
            { TapState.ShiftDR, TapState.UpdateDR },            // Exit2DR
            { TapState.RunTestIdle, TapState.SelectDRScan },    // UpdateDR
            { TapState.CaptureIR, TapState.TestLogicReset },    // SelectIRScan
            { TapState.ShiftIR, TapState.Exit1IR },             // CaptureIR
            { TapState.ShiftIR, TapState.Exit1IR },             // ShiftIR
            { TapState.PauseIR, TapState.UpdateIR },            // Exit1IR
            { TapState.PauseIR, TapState.Exit2IR },             // PauseIR
            { TapState.ShiftIR, TapState.UpdateIR },            // Exit2IR
            { TapState.RunTestIdle, TapState.SelectDRScan }     // UpdateIR
        };

        #endregion

        #region Private Variables

        private uint idCode;
        private int irLength;
        private int idCodeInstruction;

        private TapState state = TapState.TestLogicReset;
        private int instruction;
        private int irShift;
        private ulong drShift;
        private int drLength = 1;

        #endregion

        #region Constructors

        private SimulatedTap(uint idCode, int irLength, int idCodeInstruction)
        {
            this.idCode = idCode;
            this.irLength = irLength;
            this.idCodeInstruction = idCodeInstruction;
            instruction = idCodeInstruction;
        }

        /// <summary>
        /// Creates the TAP of a board: XC3S250E, XC6SLX9, ECP2-12 or EP3C10 (case-insensitive).
        /// </summary>
        /// <returns>Null for an unknown board.</returns>
        internal static SimulatedTap ForBoard(string board)
        {
            switch (board.Trim().ToUpperInvariant())
            {
                case "XC3S250E":
                    return new SimulatedTap(0x41C1A093, 6, 0x09);
                case "XC6SLX9":
                    return new SimulatedTap(0x24001093, 6, 0x09);
                case "ECP2-12":
                    return new SimulatedTap(0x01271043, 8, 0x16);
                case "EP3C10":
                    return new SimulatedTap(0x020F10DD, 10, 0x006);
                default:
                    return null;
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Power-up: Test-Logic-Reset with the IDCODE instruction selected.
        /// </summary>
        internal void PowerUp()
        {
            state = TapState.TestLogicReset;
            instruction = idCodeInstruction;
            irShift = 0;
            drShift = 0;
            drLength = 1;
        }

        /// <summary>
        /// One TCK cycle.
        /// </summary>
        /// <param name="tms">TMS value.</param>
        /// <param name="tdi">TDI bit (0 or 1).</param>
        /// <returns>TDO bit (1 outside the shift states).</returns>
        internal int Clock(bool tms, int tdi)
        {
            int tdo = 1;

            switch (state)
            {
                case TapState.CaptureIR:
                    irShift = 1;
                    break;
                case TapState.CaptureDR:
                    if (instruction == idCodeInstruction)
                    {
                        drShift = idCode;
                        drLength = 32;
                    }
                    else
                    {
                        drShift = 0;
                        drLength = 1;
                    }
                    break;
                case TapState.ShiftIR:
                    tdo = irShift & 1;
                    irShift = (irShift >> 1) | (tdi << (irLength - 1));
                    break;
                case TapState.ShiftDR:
                    tdo = (int) (drShift & 1);
                    drShift = (drShift >> 1) | ((ulong) tdi << (drLength - 1));
                    break;
            }

            state = nextState[(int) state, tms ? 1 : 0];

            if (state == TapState.UpdateIR)
                instruction = irShift;
            else if (state == TapState.TestLogicReset)
                instruction = idCodeInstruction;

            return tdo;
        }

        #endregion
    }

    /// <summary>
    /// SPI FLASH: JEDEC ID, write-enable latch, read, page program, erase and (AT25DF321A) sector protection.
    /// Operations complete at once (the busy bit is always 0).
    /// </summary>
    internal class SimulatedFlash
    {
        #region Private Constants

        private const int SectorSize = 64 * 1024;

        #endregion

        #region Private Variables

        private byte[] jedecId;
        private byte[] memory;
        private bool[] sectorProtected;
        private bool hasSectorProtection;
        private bool writeEnabled = false;

        // State of the current chip-select frame
        private long position;
        private byte command;
        private int address;
        private byte[] pageBuffer = new byte[256];

        #endregion

        #region Constructors

        private SimulatedFlash(byte id0, byte id1, byte id2, int size, bool hasSectorProtection)
        {
            jedecId = new byte[] { id0, id1, id2 };
            memory = new byte[size];
            for (int i = 0; i < memory.Length; i++)
                memory[i] = 0xFF;
            sectorProtected = new bool[size / SectorSize];
            this.hasSectorProtection = hasSectorProtection;
            PowerUp();
        }

        /// <summary>
        /// Creates a FLASH: AT25DF321A, W25X40, W25P16, W25X16 or W25X64 (case-insensitive).
        /// </summary>
        /// <returns>Null for an unknown type.</returns>
        internal static SimulatedFlash ForType(string type)
        {
            switch (type.Trim().ToUpperInvariant())
            {
                case "AT25DF321A":
                    return new SimulatedFlash(0x1F, 0x47, 0x01, 4 * 1024 * 1024, true);
                case "W25X40":
                    return new SimulatedFlash(0xEF, 0x30, 0x13, 512 * 1024, false);
                case "W25P16":
                    return new SimulatedFlash(0xEF, 0x20, 0x15, 2 * 1024 * 1024, false);
                case "W25X16":
                    return new SimulatedFlash(0xEF, 0x30, 0x15, 2 * 1024 * 1024, false);
                case "W25X64":
                    return new SimulatedFlash(0xEF, 0x40, 0x17, 8 * 1024 * 1024, false);
                default:
                    return null;
            }
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// The memory array.
        /// </summary>
        internal byte[] Memory
        {
            get { return memory; }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// True if the 64 KB sector holding the address is protected.
        /// </summary>
        internal bool IsSectorProtected(int address)
        {
            if (address < 0 || address >= memory.Length)
                throw new ArgumentOutOfRangeException("address", "Address is outside the FLASH.");

            return sectorProtected[address / SectorSize];
        }

        /// <summary>
        /// Power-up: write-enable latch cleared, AT25DF321A sectors all protected.
        /// </summary>
        internal void PowerUp()
        {
            writeEnabled = false;
            for (int i = 0; i < sectorProtected.Length; i++)
                sectorProtected[i] = hasSectorProtection;
        }

        /// <summary>
        /// Chip select goes low.
        /// </summary>
        internal void BeginFrame()
        {
            position = 0;
            command = 0;
            address = 0;
        }

        /// <summary>
        /// Clocks one byte out to the FLASH.
        /// </summary>
        /// <param name="value">Byte sent.</param>
        /// <returns>Byte clocked in at the same time.</returns>
        internal byte Clock(byte value)
        {
            byte reply = 0xFF;

            if (position == 0)
            {
                command = value;
                if (command == 0x02)
                {
                    for (int i = 0; i < pageBuffer.Length; i++)
                        pageBuffer[i] = 0xFF;
                }
            }
            else if (position <= 3)
            {
                address = (address << 8) | value;
                if (command == 0x9F)
                    reply = jedecId[position - 1];
                else if (command == 0x05)
                    reply = Status;
            }
            else
            {
                long index = position - 4;
                switch (command)
                {
                    case 0x03:
                        reply = memory[(int) ((address + index) & (memory.Length - 1))];
                        break;
                    case 0x02:
                        pageBuffer[(int) ((address + index) & 0xFF)] = value;
                        break;
                    case 0x05:
                        reply = Status;
                        break;
                }
            }

            position++;
            return reply;
        }

        /// <summary>
        /// Chip select goes high: write-enable, program, erase and unprotect take effect.
        /// </summary>
        internal void EndFrame()
        {
            bool hasAddress = position >= 4;
            int start = address & (memory.Length - 1);

            switch (command)
            {
                case 0x06:
                    writeEnabled = true;
                    break;
                case 0x04:
                    writeEnabled = false;
                    break;
                case 0x02:
                    if (writeEnabled && hasAddress && !sectorProtected[start / SectorSize])
                    {
                        start &= ~0xFF;
                        for (int i = 0; i < pageBuffer.Length; i++)
                            memory[start + i] &= pageBuffer[i];
                    }
                    writeEnabled = false;
                    break;
                case 0x20:
                    if (writeEnabled && hasAddress)
                        Erase(start & ~0xFFF, 4 * 1024);
                    writeEnabled = false;
                    break;
                case 0xD8:
                    if (writeEnabled && hasAddress)
                        Erase(start & ~0xFFFF, SectorSize);
                    writeEnabled = false;
                    break;
                case 0xC7:
                    if (writeEnabled && Array.IndexOf(sectorProtected, true) < 0)
                        Erase(0, memory.Length);
                    writeEnabled = false;
                    break;
                case 0x39:
                    // Sector unprotect exists on the AT25DF321A only; the others ignore the opcode.
                    if (hasSectorProtection)
                    {
                        if (writeEnabled && hasAddress)
                            sectorProtected[start / SectorSize] = false;
                        writeEnabled = false;
                    }
                    break;
            }
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Status register: bit 0 busy (always 0), bit 1 write-enable latch.
        /// </summary>
        private byte Status
        {
            get { return (byte) (writeEnabled ? 0x02 : 0x00); }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Sets a block to 0xFF unless its sector is protected.
        /// </summary>
        private void Erase(int start, int length)
        {
            if (sectorProtected[start / SectorSize])
                return;

            for (int i = start; i < start + length; i++)
                memory[i] = 0xFF;
        }

        #endregion
    }
}
