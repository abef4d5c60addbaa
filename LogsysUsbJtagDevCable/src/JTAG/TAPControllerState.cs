namespace JTAG
{
    /// <summary>
    /// The 16 states of the IEEE 1149.1 TAP controller.
    /// </summary>
    public enum TAPControllerState
    {
        /// <summary>
        /// Test-Logic-Reset (stable state, SVF: RESET).
        /// </summary>
        TestLogicReset = 0,

        /// <summary>
        /// Run-Test/Idle (stable state, SVF: IDLE).
        /// </summary>
        RunTestIdle = 1,

        /// <summary>
        /// Select-DR-Scan (SVF: DRSELECT).
        /// </summary>
        SelectDRScan = 2,

        /// <summary>
        /// Capture-DR (SVF: DRCAPTURE).
        /// </summary>
        CaptureDR = 3,

        /// <summary>
        /// Shift-DR (SVF: DRSHIFT).
        /// </summary>
        ShiftDR = 4,

        /// <summary>
        /// Exit1-DR (SVF: DREXIT1).
        /// </summary>
        Exit1DR = 5,

        /// <summary>
        /// Pause-DR (stable state, SVF: DRPAUSE).
        /// </summary>
        PauseDR = 6,

        /// <summary>
        /// Exit2-DR (SVF: DREXIT2).
        /// </summary>
        Exit2DR = 7,

        /// <summary>
        /// Update-DR (SVF: DRUPDATE).
        /// </summary>
        UpdateDR = 8,

        /// <summary>
        /// Select-IR-Scan (SVF: IRSELECT).
        /// </summary>
        SelectIRScan = 9,

        /// <summary>
        /// Capture-IR (SVF: IRCAPTURE).
        /// </summary>
        CaptureIR = 10,

        /// <summary>
        /// Shift-IR (SVF: IRSHIFT).
        /// </summary>
        ShiftIR = 11,

        /// <summary>
        /// Exit1-IR (SVF: IREXIT1).
        /// </summary>
        Exit1IR = 12,

        /// <summary>
        /// Pause-IR (stable state, SVF: IRPAUSE).
        /// </summary>
        PauseIR = 13,

        /// <summary>
        /// Exit2-IR (SVF: IREXIT2).
        /// </summary>
        Exit2IR = 14,

        /// <summary>
        /// Update-IR (SVF: IRUPDATE).
        /// </summary>
        UpdateIR = 15
    }
}
