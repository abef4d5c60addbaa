#region Using Directives

using JTAG.DeviceDatabase;

#endregion

namespace JTAG
{
    /// <summary>
    /// IJTAG is the interface of a JTAG chain driven through a cable. Bit vectors are byte
    /// arrays, least significant byte first; bit 0 of the first byte is shifted first.
    /// </summary>
    public interface IJTAG
    {
        #region Properties

        /// <summary>
        /// Sets the device database used to identify the devices of the chain when
        /// the chain is opened.
        /// </summary>
        JTAGDeviceDatabase DeviceDatabase
        {
            // This is write-only. It is only consulted by Open when DetectJTAGChain is set, so it
            // must be assigned before Open.
            set;
        }

        /// <summary>
        /// Gets or sets whether Open identifies the devices of the chain (by their IDCODEs).
        /// </summary>
        bool DetectJTAGChain
        {
            // Detection runs inside Open, so a change made after Open only affects the next Open.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether a scan first moves the TAP controller from the current
        /// stable state to Shift-IR / Shift-DR (otherwise the TAP controller must already be there).
        /// </summary>
        bool StateTransitionBeforeShift
        {
            // When false, the caller must first move the TAP controller to Shift-IR or Shift-DR,
            // for example with SetTAPControllerState.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether a scan moves the TAP controller to the IR / DR end state
        /// after shifting (otherwise it stays in Exit1-IR / Exit1-DR).
        /// </summary>
        bool StateTransitionAfterShift
        {
            // IREndState and DREndState only apply when this is true. Otherwise the next step
            // starts from Exit1-IR or Exit1-DR.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether the scans use the headers and trailers given by SetHIR,
        /// SetHDR, SetTIR and SetTDR instead of the ones computed from the detected chain.
        /// </summary>
        bool UseCustomHeadersAndTrailers
        {
            // When false, the values given by SetHIR, SetHDR, SetTIR and SetTDR are not used by
            // the scans.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether ScanIR checks the length against the instruction register
        /// length of the selected device.
        /// </summary>
        bool InstructionLengthCheck
        {
            // The length is compared with SelectedDeviceData.InstructionRegisterLength. With a
            // length of 6 and offset 0, the instruction is in bits 0-5 of the first tdi byte, and
            // bit 0 is shifted first.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether a state path must end in a stable state
        /// (Test-Logic-Reset, Run-Test/Idle, Pause-DR or Pause-IR).
        /// </summary>
        bool StableStateCheck
        {
            // Only four states qualify: Test-Logic-Reset, Run-Test/Idle, Pause-DR and Pause-IR.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets what happens with TDO during the scans.
        /// </summary>
        TDOMode TDOMode
        {
            // This decides whether the tdo array of ScanIR and ScanDR receives the bits read or
            // holds the bits expected.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the TCK frequency in Hz.
        /// </summary>
        double TCKFrequency
        {
            // The value is in Hz, so 1 MHz is 1000000.0. SetDefaultTCKFrequency returns the
            // cable's own default.
            get;
            set;
        }

        /// <summary>
        /// Gets the current state of the TAP controller.
        /// </summary>
        TAPControllerState CurrentState
        {
            // This is read-only. It changes only through scans, SetTAPControllerState,
            // ResetTAPController and RunTest.
            get;
        }

        /// <summary>
        /// Gets or sets the stable state the TAP controller goes to after an IR scan.
        /// </summary>
        TAPControllerState IREndState
        {
            // This must be a stable state. It is only used when StateTransitionAfterShift is true.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the stable state the TAP controller goes to after a DR scan.
        /// </summary>
        TAPControllerState DREndState
        {
            // This must be a stable state. It is only used when StateTransitionAfterShift is true.
            get;
            set;
        }

        /// <summary>
        /// Gets whether the JTAG chain is opened.
        /// </summary>
        bool IsOpened
        {
            get;
        }

        /// <summary>
        /// Gets or sets the time out of the operations in milliseconds (-1: infinite).
        /// </summary>
        int TimeOut
        {
            // -1 means the operations wait without limit.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the maximum number of devices searched for in the chain.
        /// </summary>
        int MaxJTAGDeviceNumber
        {
            // This limits how many devices detection looks for during Open.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the index of the selected device of the chain.
        /// </summary>
        int SelectedDevice
        {
            // ScanIR and ScanDR address the device at this index. The headers and trailers fill
            // the rest of the chain.
            get;
            set;
        }

        /// <summary>
        /// Gets the device data of the selected device of the chain.
        /// </summary>
        JTAGDeviceData SelectedDeviceData
        {
            get;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Opens the JTAG chain, identifies its devices if DetectJTAGChain is set and resets
        /// the TAP controller.
        /// </summary>
        void Open();

        /// <summary>
        /// Closes the JTAG chain.
        /// </summary>
        void Close();

        /// <summary>
        /// Shifts data through the instruction register of the selected device.
        /// </summary>
        /// <param name="tdi">TDI data.</param>
        /// <param name="tdiOffset">Offset of the TDI data.</param>
        /// <param name="tdo">TDO data: read TDO or expected TDO, depending on TDOMode (can be null).</param>
        /// <param name="tdoOffset">Offset of the TDO data.</param>
        /// <param name="mask">Bits of TDO to compare (null: all).</param>
        /// <param name="maskOffset">Offset of the mask.</param>
        /// <param name="smask">Bits of TDI that are used (null: all).</param>
        /// <param name="smaskOffset">Offset of the smask.</param>
        /// <param name="bitSize">Number of bits.</param>
        void ScanIR(byte[] tdi, int tdiOffset,
            byte[] tdo, int tdoOffset,
            byte[] mask, int maskOffset,
            byte[] smask, int smaskOffset,
            int bitSize);

        /// <summary>
        /// Shifts data through the data register of the selected device.
        /// </summary>
        /// <param name="tdi">TDI data.</param>
        /// <param name="tdiOffset">Offset of the TDI data.</param>
        /// <param name="tdo">TDO data: read TDO or expected TDO, depending on TDOMode (can be null).</param>
        /// <param name="tdoOffset">Offset of the TDO data.</param>
        /// <param name="mask">Bits of TDO to compare (null: all).</param>
        /// <param name="maskOffset">Offset of the mask.</param>
        /// <param name="smask">Bits of TDI that are used (null: all).</param>
        /// <param name="smaskOffset">Offset of the smask.</param>
        /// <param name="bitSize">Number of bits.</param>
        /// <param name="mode">Part of the scan to do.</param>
        void ScanDR(byte[] tdi, int tdiOffset,
            byte[] tdo, int tdoOffset,
            byte[] mask, int maskOffset,
            byte[] smask, int smaskOffset,
            int bitSize,
            ScanDRMode mode);

        /// <summary>
        /// Sets the header shifted before the data of the DR scans.
        /// </summary>
        /// <param name="tdi">TDI data (can be null if bitSize is 0).</param>
        /// <param name="tdo">Expected TDO data (can be null).</param>
        /// <param name="mask">TDO mask (can be null).</param>
        /// <param name="smask">TDI mask (can be null).</param>
        /// <param name="bitSize">Length of the header in bits.</param>
        void SetHDR(byte[] tdi, byte[] tdo, byte[] mask, byte[] smask, int bitSize);

        /// <summary>
        /// Sets the header shifted before the data of the IR scans.
        /// </summary>
        /// <param name="tdi">TDI data (can be null if bitSize is 0).</param>
        /// <param name="tdo">Expected TDO data (can be null).</param>
        /// <param name="mask">TDO mask (can be null).</param>
        /// <param name="smask">TDI mask (can be null).</param>
        /// <param name="bitSize">Length of the header in bits.</param>
        void SetHIR(byte[] tdi, byte[] tdo, byte[] mask, byte[] smask, int bitSize);

        /// <summary>
        /// Sets the trailer shifted after the data of the DR scans.
        /// </summary>
        /// <param name="tdi">TDI data (can be null if bitSize is 0).</param>
        /// <param name="tdo">Expected TDO data (can be null).</param>
        /// <param name="mask">TDO mask (can be null).</param>
        /// <param name="smask">TDI mask (can be null).</param>
        /// <param name="bitSize">Length of the trailer in bits.</param>
        void SetTDR(byte[] tdi, byte[] tdo, byte[] mask, byte[] smask, int bitSize);

        /// <summary>
        /// Sets the trailer shifted after the data of the IR scans.
        /// </summary>
        /// <param name="tdi">TDI data (can be null if bitSize is 0).</param>
        /// <param name="tdo">Expected TDO data (can be null).</param>
        /// <param name="mask">TDO mask (can be null).</param>
        /// <param name="smask">TDI mask (can be null).</param>
        /// <param name="bitSize">Length of the trailer in bits.</param>
        void SetTIR(byte[] tdi, byte[] tdo, byte[] mask, byte[] smask, int bitSize);

        /// <summary>
        /// Walks the TAP controller along a state path; the first element is one clock
        /// away from the current state.
        /// </summary>
        /// <param name="statePath">States (TAPControllerState values) to walk.</param>
        void SetTAPControllerState(int[] statePath);

        /// <summary>
        /// Moves the TAP controller to a state along the default state path.
        /// </summary>
        /// <param name="state">End state.</param>
        void SetTAPControllerState(TAPControllerState state);

        /// <summary>
        /// Resets the TAP controller (by TMS ones) to Test-Logic-Reset.
        /// </summary>
        void ResetTAPController();

        /// <summary>
        /// Goes to the run state, clocks TCK there and goes to the end state.
        /// </summary>
        /// <param name="runState">Stable state in which TCK is clocked.</param>
        /// <param name="clkCount">Number of TCK clocks.</param>
        /// <param name="endState">Stable state to go to afterwards.</param>
        void RunTest(TAPControllerState runState, long clkCount, TAPControllerState endState);

        /// <summary>
        /// Clocks TCK in the current state.
        /// </summary>
        /// <param name="clkCount">Number of TCK clocks.</param>
        void RunTest(long clkCount);

        /// <summary>
        /// Sets the default TCK frequency of the cable.
        /// </summary>
        /// <returns>The default TCK frequency in Hz.</returns>
        double SetDefaultTCKFrequency();

        /// <summary>
        /// Aborts the pending operation.
        /// </summary>
        void Abort();

        #endregion
    }
}
