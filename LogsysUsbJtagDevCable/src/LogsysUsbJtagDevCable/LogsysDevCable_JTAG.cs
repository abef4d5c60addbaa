/*
 * Drives a USB JTAG cable. Vendor requests on the control endpoint enable the interface, switch
 * its function and report verify errors, while the bulk OUT and IN endpoints carry streams of
 * command-and-data byte groups that clock the TAP controller and shift bits. Open enables the
 * cable and can read the chain's IDs, look each one up in the device database and select device 0,
 * which sets the padding placed around every later scan. ScanIR and ScanDR each build one buffer
 * from an entry state path, header padding, user data, trailer padding and an exit path. The
 * recorded TAP state and the active cable function are shared fields that every operation reads
 * and updates.
 */
#region Using Directives

using System;
using System.Threading;
using System.Collections.Generic;

using JTAG;
using JTAG.DeviceDatabase;
using LogsysUSB;

#endregion

namespace LogsysDevCable
{
    /// <summary>
    /// LogsysDevCable_JTAG is an implementation of IJTAG interface specific to
    /// the LOGSYS USB JTAG devcable.
    /// </summary>
    public class LogsysDevCable_JTAG : IJTAG, IDisposable
    {
        #region Private Constants

        /// <summary>
        /// LogsysDevCable_JTAG function (mode) values.
        /// </summary>
        private enum JTAGFunction
        {
            /// <summary>
            /// JTAG read/write mode.
            /// </summary>
            ReadWrite = 1,

            /// <summary>
            /// JTAG verify mode.
            /// </summary>
            Verify = 2
        }

        #endregion

        #region Private Variables

        // Constructor variable(s)
        private LogsysUSBDevice usbDevice;

        // User property values
        private JTAGDeviceDatabase deviceDatabase;
        /// <summary>
        /// When true, Open reads and identifies the chain, and DeviceCount, SelectedDevice,
        /// SelectedDeviceData and the indexer become usable. When false, ScanIR and ScanDR demand
        /// user-set headers and trailers, because only SelectJTAGDevice fills the computed padding
        /// fields, and it runs only after detection.
        /// </summary>
        private bool detectJTAGChain = true;
        /// <summary>
        /// Makes ScanIR and ScanDR take their padding from SetHIR/SetTIR or SetHDR/SetTDR instead
        /// of the values SelectJTAGDevice computes. Both halves of the pair must then have been
        /// set, or the scan throws.
        /// </summary>
        private bool useCustomHeadersAndTrailers = false;
        /// <summary>
        /// ScanIR checks this only when detection is on, comparing bitSize with the selected
        /// device's instruction register length.
        /// </summary>
        private bool instructionLengthCheck = false;
        /// <summary>
        /// When true, a scan first sends a precomputed path from the recorded stable state into the
        /// shift state. When false, the recorded state must already be the shift state.
        /// </summary>
        private bool stateTransitionBeforeShift = true;
        /// <summary>
        /// When true, a scan ends with a path from the Exit1 state to the configured end state.
        /// When false, the state recorded after the scan is Exit1IR or Exit1DR.
        /// </summary>
        private bool stateTransitionAfterShift = true;
        /// <summary>
        /// When true, a state path given to SetTAPControllerState must end in TestLogicReset,
        /// RunTestIdle, PauseDR or PauseIR, or it is rejected before anything is sent.
        /// </summary>
        private bool stableStateCheck = true;
        /// <summary>
        /// In Read mode, each group is two bytes and TDO is copied back into the caller's array. In
        /// the other mode, the scans switch the cable to its verify function and send four bytes
        /// per group, which carry the expected TDO and its mask.
        /// </summary>
        private TDOMode tdoMode = TDOMode.Read;
        /// <summary>
        /// RunTest reads this to stretch its transfer timeout by the expected clocking time. It
        /// starts at 1e6, the same value SetDefaultTCKFrequency returns.
        /// </summary>
        private double tckFrequency = 1e6;
        /// <summary>
        /// Host-side record of the TAP state; nothing reads it back from the cable. Each method
        /// that clocks the TAP updates it only after its transfer succeeds, and the scans validate
        /// their start state against it.
        /// </summary>
        private TAPControllerState currentState = TAPControllerState.TestLogicReset;
        /// <summary>
        /// End state of ScanIR when StateTransitionAfterShift is set. The setter admits only the
        /// four stable states, so the trailer switch in ScanIR always finds a precomputed Exit1IR
        /// path.
        /// </summary>
        private TAPControllerState irEndState = TAPControllerState.RunTestIdle;
        /// <summary>
        /// End state of a finishing ScanDR call; the setter limits it to the same four stable
        /// states, each of which has a precomputed Exit1DR path.
        /// </summary>
        private TAPControllerState drEndState = TAPControllerState.RunTestIdle;
        /// <summary>
        /// Set only at the very end of Open. A failing Open therefore calls Close(false) to skip
        /// the opened check, and the object stays closed.
        /// </summary>
        private bool isOpened = false;
        /// <summary>
        /// Milliseconds passed to WaitHandle.WaitAny, where -1 means wait forever. The property
        /// rejects anything below -1.
        /// </summary>
        private int timeOut = -1;
        /// <summary>
        /// Upper bound on the devices accepted during detection. Open allows one extra read for the
        /// terminating ID, so with 16 the check fails on the 18th pass of the loop.
        /// </summary>
        private int maxJTAGDeviceNumber = 16;

        // Device list
        private List<JTAGDeviceData> deviceList = new List<JTAGDeviceData>();

        // Current selection and JTAG mode
        private int selectedDevice = 0;
        /// <summary>
        /// Set by SelectJTAGDevice; ScanIR reads its instruction register length when
        /// InstructionLengthCheck is on.
        /// </summary>
        private JTAGDeviceData selectedDeviceData = null;
        /// <summary>
        /// Records which cable function SetJTAGMode last confirmed. SetTAPControllerState,
        /// ResetTAPController and RunTest choose between the two-byte and four-byte group layouts
        /// from it, so they follow whichever function the last scan left active.
        /// </summary>
        private JTAGFunction currentJTAGFunction = JTAGFunction.ReadWrite;

        // The following variables are used for overriden methods and should be reused,
        // because every allocation wastes too much time

        // Tranfer objects
        private LogsysUSBControlEndpoint ep0;
        /// <summary>
        /// Shared by every control-endpoint request. Each request rewrites the address and all
        /// setup-packet fields before sending, so no field carries over from the previous request.
        /// </summary>
        private LogsysUSBTransfer ep0Transfer = new LogsysUSBTransfer();
        private LogsysUSBBulkEndpoint epOut;
        /// <summary>
        /// Wait arrays for WaitAny. Slot 0 is the abort event and slot 1 the transfer's completion
        /// event, so a WaitAny result of 0 means Abort won the race.
        /// </summary>
        private WaitHandle[] epOutEvents = new WaitHandle[2];
        private LogsysUSBTransfer epOutTransfer = new LogsysUSBTransfer();
        private LogsysUSBBulkEndpoint epIn;
        private WaitHandle[] epInEvents = new WaitHandle[2];
        private LogsysUSBTransfer epInTransfer = new LogsysUSBTransfer();
        /// <summary>
        /// Manual-reset event set by Abort. A waiting transfer that wakes on it resets it and
        /// throws. The event stays set until a wait consumes it, so an Abort issued between
        /// transfers makes the next transfer fail immediately.
        /// </summary>
        private ManualResetEvent abortTransferEvent = new ManualResetEvent(false);

        // Read/Write buffers
        private byte[] readData;
        /// <summary>
        /// writeData holds the command stream. In Read mode, readData receives exactly as many
        /// bytes back from the IN endpoint as writeData sends.
        /// </summary>
        private byte[] writeData;
        /// <summary>
        /// One-byte buffer filled by WasVerifyError; any nonzero value makes a verify-mode scan
        /// throw.
        /// </summary>
        private byte[] verifyErrorBit = new byte[1];

        // Dispose variable
        private int isDisposed = 0; // 0 - false, 1 - true

        #region HIR / HDR / TIR / TDR Variables

        /// <summary>
        /// Number of bits to reach the HIR.
        /// </summary>
        private int HIRLength;
        
        /// <summary>
        /// HIR TDI value.
        /// </summary>
        private byte[] HIRTdi;

        /// <summary>
        /// HIR TDO value.
        /// </summary>
        private byte[] HIRTdo;

        /// <summary>
        /// HIR MASK value.
        /// </summary>
        private byte[] HIRMask;

        /// <summary>
        /// HIR SMASK value.
        /// </summary>
        private byte[] HIRSmask;

        /// <summary>
        /// Number of bits to reach the HDR.
        /// </summary>
        private int HDRLength;

        /// <summary>
        /// HDR TDI value.
        /// </summary>
        private byte[] HDRTdi;

        /// <summary>
        /// HDR TDO value.
        /// </summary>
        private byte[] HDRTdo;

        /// <summary>
        /// HDR MASK value.
        /// </summary>
        private byte[] HDRMask;

        /// <summary>
        /// HDR SMASK value.
        /// </summary>
        private byte[] HDRSmask;

        /// <summary>
        /// Number of bits to reach the TIR.
        /// </summary>
        private int TIRLength;

        /// <summary>
        /// TIR TDI value.
        /// </summary>
        private byte[] TIRTdi;

        /// <summary>
        /// TIR TDO value.
        /// </summary>
        private byte[] TIRTdo;

        /// <summary>
        /// TIR MASK value.
        /// </summary>
        private byte[] TIRMask;

        /// <summary>
        /// TIR SMASK value.
        /// </summary>
        private byte[] TIRSmask;

        /// <summary>
        /// Number of bits to reach the TDR.
        /// </summary>
        private int TDRLength;

        /// <summary>
        /// TDR TDI value.
        /// </summary>
        private byte[] TDRTdi;

        /// <summary>
        /// TDR TDO value.
        /// </summary>
        private byte[] TDRTdo;

        /// <summary>
        /// TDR MASK value.
        /// </summary>
        private byte[] TDRMask;

        /// <summary>
        /// TDR SMASK value.
        /// </summary>
        private byte[] TDRSmask;

        /// <summary>
        /// User defined length of HIR portion.
        /// </summary>
        private int customHIRLength;

        /// <summary>
        /// User defined TDI value for HIR portion.
        /// </summary>
        private byte[] customHIRTdi;

        /// <summary>
        /// User defined TDO value for HIR portion.
        /// </summary>
        private byte[] customHIRTdo;

        /// <summary>
        /// User defined MASK value for HIR portion.
        /// </summary>
        private byte[] customHIRMask;

        /// <summary>
        /// User defined SMASK value for HIR portion.
        /// </summary>
        private byte[] customHIRSmask;

        /// <summary>
        /// User defined length of HDR portion.
        /// </summary>
        private int customHDRLength;

        /// <summary>
        /// User defined TDI value for HDR portion.
        /// </summary>
        private byte[] customHDRTdi;

        /// <summary>
        /// User defined TDO value for HDR portion.
        /// </summary>
        private byte[] customHDRTdo;

        /// <summary>
        /// User defined MASK value for HDR portion.
        /// </summary>
        private byte[] customHDRMask;

        /// <summary>
        /// User defined SMASK value for HDR portion.
        /// </summary>
        private byte[] customHDRSmask;

        /// <summary>
        /// User defined length of TIR portion.
        /// </summary>
        private int customTIRLength;

        /// <summary>
        /// User defined TDI value for TIR portion.
        /// </summary>
        private byte[] customTIRTdi;

        /// <summary>
        /// User defined TDO value for TIR portion.
        /// </summary>
        private byte[] customTIRTdo;

        /// <summary>
        /// User defined MASK value for TIR portion.
        /// </summary>
        private byte[] customTIRMask;

        /// <summary>
        /// User defined SMASK value for TIR portion.
        /// </summary>
        private byte[] customTIRSmask;

        /// <summary>
        /// User defined length of TDR portion.
        /// </summary>
        private int customTDRLength;

        /// <summary>
        /// User defined TDI value for TDR portion.
        /// </summary>
        private byte[] customTDRTdi;

        /// <summary>
        /// User defined TDO value for TDR portion.
        /// </summary>
        private byte[] customTDRTdo;

        /// <summary>
        /// User defined MASK value for TDR portion.
        /// </summary>
        private byte[] customTDRMask;

        /// <summary>
        /// User defined SMASK value for TDR portion.
        /// </summary>
        private byte[] customTDRSmask;

        #endregion

        // Flags for custom HIR/HDR/TIR/TDR values
        private bool customHDRSet = false;       // True if useCustomHeadersAndTrailers is true and the user called SetHDR method.
        /// <summary>
        /// These flags are never cleared, not even by Close or Open, so custom padding set once
        /// stays in force for later sessions. A zero bitSize still counts as set and means no
        /// padding.
        /// </summary>
        private bool customHIRSet = false;       // True if useCustomHeadersAndTrailers is true and the user called SetHIR method.
        private bool customTDRSet = false;       // True if useCustomHeadersAndTrailers is true and the user called SetTDR method.
        private bool customTIRSet = false;       // True if useCustomHeadersAndTrailers is true and the user called SetTIR method.
 
        // Precalculated state paths that are frequently used
        private byte[] resetToDRShift;
        /// <summary>
        /// Each array holds the packed two-byte command pairs for one default path, built once by
        /// CreateStatePathData. The scans copy them into writeData and, in the four-byte layout,
        /// follow each pair with two zero bytes.
        /// </summary>
        private byte[] resetToIRShift;
        private byte[] idleToDRShift;
        private byte[] idleToIRShift;
        private byte[] DRPauseToDRShift;
        private byte[] DRPauseToIRShift;
        private byte[] IRPauseToDRShift;
        private byte[] IRPauseToIRShift;
        /// <summary>
        /// Exit1 starts serve as scan trailers: the last group of every complete scan carries the
        /// exit flag, so the TAP sits in Exit1 when these paths begin.
        /// </summary>
        private byte[] DRExit1ToReset;
        private byte[] DRExit1ToIdle;
        private byte[] DRExit1ToDRPause;
        private byte[] DRExit1ToIRPause;
        private byte[] IRExit1ToReset;
        private byte[] IRExit1ToIdle;
        private byte[] IRExit1ToDRPause;
        private byte[] IRExit1ToIRPause;

        #endregion

        #region Public Properties

        #region IJTAG Properties

        /// <see cref="IJTAG.DeviceDatabase"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is already opened.</exception>
        /// <exception cref="ArgumentNullException">Value is null.</exception>
        public JTAGDeviceDatabase DeviceDatabase
        {
            // Write-only. The database is consulted only during Open's detection, so replacing it
            // while the chain is open is refused.
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (isOpened)
                    throw new InvalidOperationException("JTAG chain is opened.");

                // A null database would fail only later inside Open, so it is rejected here.
                if (value == null)
                    throw new ArgumentNullException();

                deviceDatabase = value;
            }
        }

        /// <see cref="IJTAG.DetectJTAGChain"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is already opened.</exception>
        public bool DetectJTAGChain
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                return detectJTAGChain;
            }
            // Locked while the chain is open, because it decides whether deviceList and the
            // computed padding exist for the current session.
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                // Changing detection mid-session would leave deviceList and the selected device
                // inconsistent with the padding already in use.
                if (isOpened)
                    throw new InvalidOperationException("JTAG chain is opened.");

                detectJTAGChain = value;
            }
        }

        /// <see cref="IJTAG.StateTransitionBeforeShift"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is already opened.</exception>
        public bool StateTransitionBeforeShift
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                return stateTransitionBeforeShift;
            }
            // Locked while open; each scan reads it to decide whether to prepend an entry path and
            // which start states are legal.
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                // Changing this after the chain is opened is refused, like the other options that
                // shape how a scan is built.
                if (isOpened)
                    throw new InvalidOperationException("JTAG chain is opened.");

                stateTransitionBeforeShift = value;
            }
        }

        /// <see cref="IJTAG.StateTransitionAfterShift"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is already opened.</exception>
        public bool StateTransitionAfterShift
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                return stateTransitionAfterShift;
            }
            // Locked while open; it decides whether scans append an exit path and therefore which
            // state they record afterwards.
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (isOpened)
                    throw new InvalidOperationException("JTAG chain is opened.");

                stateTransitionAfterShift = value;
            }
        }

        /// <see cref="IJTAG.UseCustomHeadersAndTrailers"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        public bool UseCustomHeadersAndTrailers
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                return useCustomHeadersAndTrailers;
            }
            // Allowed while open, because each scan reads it afresh when picking between computed
            // and custom padding.
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                useCustomHeadersAndTrailers = value;
            }
        }

        /// <see cref="IJTAG.InstructionLengthCheck"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        public bool InstructionLengthCheck
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                return instructionLengthCheck;
            }
            // Allowed while open; only the next ScanIR call reads it.
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                instructionLengthCheck = value;
            }
        }

        /// <see cref="IJTAG.StableStateCheck"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        public bool StableStateCheck
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                return stableStateCheck;
            }
            // Allowed while open; it affects only later calls to the private
            // SetTAPControllerState.
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                stableStateCheck = value;
            }
        }

        /// <see cref="IJTAG.TDOMode"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        public TDOMode TDOMode
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                return tdoMode;
            }
            // Allowed while open. Each scan reads it to pick the layout and calls SetJTAGMode,
            // which sends a request only when the function actually changes.
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                tdoMode = value;
            }
        }

        /// <see cref="IJTAG.TCKFrequency"/>
        /// <remarks>
        /// Note that any changes to TCK frequency can affect the values for TDR length
        /// and TDO expected values, and that may cause TDO errors in the rest of the
        /// JTAG commands. Therefore TCK frequency should not be changed once the
        /// JTAG communications begin.
        /// </remarks>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="ArgumentException">Invalid TCK frequency value.</exception>
        public double TCKFrequency
        {
            // Requires an open chain, unlike most option getters.
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (!isOpened)
                    throw new InvalidOperationException("JTAG chain is not opened.");

                return tckFrequency;
            }
            // Accepts only positive values and requires an open chain.
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (!isOpened)
                    throw new InvalidOperationException("JTAG chain is not opened.");
                if (value <= 0)
                    throw new ArgumentException("TCK frequency must be positive.");
            }
        }

        /// <see cref="IJTAG.CurrentState"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        public TAPControllerState CurrentState
        {
            // Returns the host-side record kept by the methods that clock the TAP; the cable is
            // not queried.
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (!isOpened)
                    throw new InvalidOperationException("JTAG chain is not opened.");

                return currentState;
            }
        }

        /// <see cref="IJTAG.IREndState"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="ArgumentException">Invalid end state.</exception>
        public TAPControllerState IREndState
        {
            // Readable only while the chain is open.
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (!isOpened)
                    throw new InvalidOperationException("JTAG chain is not opened.");

                return irEndState;
            }
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (!isOpened)
                    throw new InvalidOperationException("JTAG chain is not opened.");

                // Only the four stable states are accepted, which guarantees ScanIR a precomputed
                // Exit1IR path for the chosen end state.
                switch (value)
                {
                    case TAPControllerState.TestLogicReset:
                    case TAPControllerState.RunTestIdle:
                    case TAPControllerState.PauseDR:
                    case TAPControllerState.PauseIR:
                        irEndState = value;
                        break;
                    default:
                        throw new ArgumentException("Invalid end state.");
                }
            }
        }

        /// <see cref="IJTAG.DREndState"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="ArgumentException">Invalid end state.</exception>
        public TAPControllerState DREndState 
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (!isOpened)
                    throw new InvalidOperationException("JTAG chain is not opened.");

                return drEndState;
            }
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (!isOpened)
                    throw new InvalidOperationException("JTAG chain is not opened.");

                // Same stable-state restriction as IREndState, which guarantees ScanDR a
                // precomputed Exit1DR path.
                switch (value)
                {
                    case TAPControllerState.TestLogicReset:
                    case TAPControllerState.RunTestIdle:
                    case TAPControllerState.PauseDR:
                    case TAPControllerState.PauseIR:
                        drEndState = value;
                        break;
                    default:
                        throw new ArgumentException("Invalid end state.");
                }
            }
        }

        /// <see cref="IJTAG.IsOpened"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        public bool IsOpened
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                return isOpened;
            }
        }

        /// <see cref="IJTAG.TimeOut"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Invalid time out value.</exception>
        public int TimeOut
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                return timeOut;
            }
            // A negative value other than -1 would reach WaitHandle.WaitAny and make it throw, so
            // the range is checked here.
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                // -1 passes because WaitHandle.WaitAny treats it as an infinite wait.
                if (value < -1)
                    throw new ArgumentOutOfRangeException("Invalit timeout value.");

                timeOut = value;
            }
        }

        /// <see cref="IJTAG.MaxJTAGDeviceNumber"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="ArgumentException">Total number of devices must be positive.</exception>
        public int MaxJTAGDeviceNumber
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                return maxJTAGDeviceNumber;
            }
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                // Zero or negative would make the detection loop fail before its first ID read, so
                // only positive limits are accepted.
                if (value <= 0)
                    throw new ArgumentException("Number of devices must be positive.");

                maxJTAGDeviceNumber = value;
            }
        }

        /// <summary>
        /// Gets number of devices in the chain.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="InvalidOperationException">Devices in the JTAG chain is not identified.</exception>
        public int DeviceCount
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (!isOpened)
                    throw new InvalidOperationException("JTAG chain is not opened.");

                // Without detection deviceList stays empty, so the count is refused rather than
                // reported as zero.
                if (!detectJTAGChain)
                    throw new InvalidOperationException("Devices in the JTAG chain are not identified.");

                return deviceList.Count;
            }
        }

        /// <see cref="IJTAG.SelectedDevice"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain detection is not enabled.</exception>
        /// <exception cref="ArgumentException">Invalid device index.</exception>
        public int SelectedDevice
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (!isOpened)
                    throw new InvalidOperationException("JTAG chain is not opened.");

                if (!detectJTAGChain)
                    throw new InvalidOperationException("JTAG chain detection is not enabled.");

                return selectedDevice;
            }
            set
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (!isOpened)
                    throw new InvalidOperationException("JTAG chain is not opened.");

                if (!detectJTAGChain)
                    throw new InvalidOperationException("JTAG chain detection is not enabled.");

                // Indices refer to deviceList after Open reversed it, so index 0 is the last ID
                // read.
                if (value < 0 || value >= deviceList.Count)
                    throw new ArgumentException("Invalid device index.");

                // Returning here avoids an extra TAP reset when the index does not change.
                if (value == selectedDevice)
                    return;

                // SelectJTAGDevice recomputes all padding for the new position. The TAP is then
                // reset so the next scan starts from TestLogicReset, using the group layout of the
                // active cable function.
                SelectJTAGDevice(value);
                ResetTAPController();
            }
        }

        /// <see cref="IJTAG.SelectedDeviceData"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="InvalidOperationException">Devices in the JTAG chain is not identified.</exception>
        public JTAGDeviceData SelectedDeviceData
        {
            // Returns the entry SelectJTAGDevice stored, which is null until detection has run.
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (!isOpened)
                    throw new InvalidOperationException("JTAG chain is not opened.");

                if (!detectJTAGChain)
                    throw new InvalidOperationException("Devices in the JTAG chain are not identified.");

                return selectedDeviceData;
            }
        }

        /// <summary>
        /// Gets device data for a device in the chain.
        /// </summary>
        /// <param name="i">Device index.</param>
        /// <returns>JTAGDevice object.</returns>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="InvalidOperationException">Devices in the JTAG chain is not identified.</exception>
        /// <exception cref="IndexOutOfRangeException">Invalid device index.</exception>
        public JTAGDeviceData this[int i]
        {
            get
            {
                if (isDisposed == 1)
                    throw new ObjectDisposedException(ToString());

                if (!isOpened)
                    throw new InvalidOperationException("JTAG chain is not opened.");

                if (!detectJTAGChain)
                    throw new InvalidOperationException("Devices in the JTAG chain are not identified.");

                // The range is checked explicitly so callers get IndexOutOfRangeException rather
                // than the ArgumentOutOfRangeException the list indexer would throw.
                if (i < 0 || i >= deviceList.Count)
                    throw new IndexOutOfRangeException();

                return deviceList[i];
            }
        }

        #endregion
        
        #endregion
 
        #region Constructors and Destructor

        /// <summary>
        /// Creates a new LogsysDevCable_JTAG object using the specified LogsysUSBDevice object.
        /// </summary>
        /// <param name="usbDevice">LogsysUSBDevice object.</param>
        /// <exception cref="ArgumentNullException">usbDevice is null.</exception>
        public LogsysDevCable_JTAG(LogsysUSBDevice usbDevice)
        {
            // The device is required because every transfer goes through its endpoints.
            if (usbDevice == null)
                throw new ArgumentNullException("usbDevice");

            // Only stored here; the endpoints are fetched in Open.
            this.usbDevice = usbDevice;

            // Create state paths that are frequently used
            CreateStatePathData(TAPControllerState.TestLogicReset, TAPControllerState.ShiftDR, out resetToDRShift);
            // All sixteen paths depend only on the TAP state graph, not on the chain, so they are
            // built once. Each scan picks one entry path by its start state and one exit path by
            // its end state.
            CreateStatePathData(TAPControllerState.TestLogicReset, TAPControllerState.ShiftIR, out resetToIRShift );
            CreateStatePathData(TAPControllerState.RunTestIdle   , TAPControllerState.ShiftDR, out idleToDRShift  );
            CreateStatePathData(TAPControllerState.RunTestIdle   , TAPControllerState.ShiftIR, out idleToIRShift   );

            // Pause starts cover scans issued after an earlier scan ended in PauseDR or PauseIR.
            CreateStatePathData(TAPControllerState.PauseDR    , TAPControllerState.ShiftDR, out DRPauseToDRShift);
            CreateStatePathData(TAPControllerState.PauseDR    , TAPControllerState.ShiftIR, out DRPauseToIRShift );
            CreateStatePathData(TAPControllerState.PauseIR    , TAPControllerState.ShiftDR, out IRPauseToDRShift);
            CreateStatePathData(TAPControllerState.PauseIR    , TAPControllerState.ShiftIR, out IRPauseToIRShift );

            // Exit1DR to each of the four stable end states; ScanDR appends one of these when it
            // finishes with StateTransitionAfterShift set.
            CreateStatePathData(TAPControllerState.Exit1DR    , TAPControllerState.TestLogicReset , out DRExit1ToReset  );
            CreateStatePathData(TAPControllerState.Exit1DR    , TAPControllerState.RunTestIdle    , out DRExit1ToIdle   );
            CreateStatePathData(TAPControllerState.Exit1DR    , TAPControllerState.PauseDR        , out DRExit1ToDRPause);
            CreateStatePathData(TAPControllerState.Exit1DR    , TAPControllerState.PauseIR        , out DRExit1ToIRPause);

            // Exit1IR counterparts used by ScanIR.
            CreateStatePathData(TAPControllerState.Exit1IR    , TAPControllerState.TestLogicReset , out IRExit1ToReset  );
            CreateStatePathData(TAPControllerState.Exit1IR    , TAPControllerState.RunTestIdle    , out IRExit1ToIdle   );
            CreateStatePathData(TAPControllerState.Exit1IR    , TAPControllerState.PauseDR        , out IRExit1ToDRPause);
            CreateStatePathData(TAPControllerState.Exit1IR    , TAPControllerState.PauseIR        , out IRExit1ToIRPause);
        }

        #endregion

        #region Public Methods

        #region IJTAG Methods

        /// <see cref="IJTAG.Open"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is already opened.</exception>
        /// <exception cref="InvalidOperationException">JTAG device database object is not set.</exception>
        /// <exception cref="JTAGException">Failed to enable the JTAG interface.</exception>
        /// <exception cref="JTAGException">USB transfer failed.</exception>
        /// <exception cref="JTAGException">JTAG chain contains too many devices.</exception>
        /// <exception cref="JTAGException">Unknown device found in the JTAG chain.</exception>
        /// <exception cref="JTAGException">No device found in the JTAG chain.</exception>
        public void Open()
        {
            // Holds first the command sent before the ID reads, and later the TAP reset command.
            byte[] wrBuffer;

            // Open on a disposed object would reach endpoints whose transfer objects are already
            // disposed, so it throws first.
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            // Check opened flag...
            if (isOpened)
                throw new InvalidOperationException("JTAG chain is already opened.");

            // Check device databse...
            if (detectJTAGChain && deviceDatabase == null)
                throw new InvalidOperationException("JTAG device database object is not set.");

            // Clear opened flag and device list...
            isOpened = false;
            // Clearing here drops a previous session's devices so detection does not append to
            // them.
            deviceList.Clear();

            // Get endpoints...
            ep0 = usbDevice.ControlEndpoint;
            // OUT 1 and IN 0x82 are the same addresses LogsysUSBReadWrite stamps on its transfer
            // objects; the explicit casts throw if the device returns another endpoint type.
            epOut = (LogsysUSBBulkEndpoint) usbDevice[1, USBEndpointDirection.Out];
            epIn = (LogsysUSBBulkEndpoint) usbDevice[0x82, USBEndpointDirection.In];

            // Enable JTAG interface...
            if (!EnableJTAGInterface(JTAGFunction.ReadWrite))
                throw new JTAGException("Failed to enable the JTAG interface.");

            // Recorded so that SetJTAGMode can tell whether a later switch request is needed;
            // EnableJTAGInterface already asked the cable for this function.
            currentJTAGFunction = JTAGFunction.ReadWrite;

            // Pull TRST signal high
            wrBuffer = new byte[] { 0x87, 0xFF, 0x83, 0x02 };

            // Eight bytes fit both the four-byte command sent first and the eight-byte ID read,
            // because LogsysUSBReadWrite reads exactly as many bytes as it writes.
            readData = new byte[8];

            // Identify devices in the chain...
            if (detectJTAGChain)
            {
                // Prepare write buffer for reading JTAG IDs...
                writeData = new byte[] { 0x07, 0xFF, 0x07, 0xFF, 0x07, 0xFF, 0x07, 0xFF };
                
                // Send commands...
                try
                {
                    // Any failure closes the cable before rethrowing, so the interface is not left
                    // enabled while isOpened is false.
                    LogsysUSBReadWrite(wrBuffer, readData, 1000);
                }
                catch (JTAGException)
                {
                    Close(false);
                    throw;
                }

                // Read device IDs
                int loop = 0;
                // Each pass reads one 32-bit ID; the loop ends on the first all-ones or all-zero
                // value.
                uint id = 0;
                JTAGDeviceData deviceData = null;
                // Each pass sends four full-byte groups, all TDI bits set, which shifts 32 bits
                // through the chain. The ID is assembled from the first byte of every returned
                // pair.
                while (true)
                {
                    // Check JTAG chain length...
                    if (++loop > maxJTAGDeviceNumber + 1)
                    {
                        // loop counts reads including the terminating one; with the default 16,
                        // the 17th read must return the terminator, otherwise the 18th pass ends
                        // here.
                        Close(false);
                        throw new JTAGException("JTAG chain contains too many devices.");
                    }

                    // Get ID from read data...
                    try
                    {
                        // A fixed 1000 ms timeout is used during detection regardless of TimeOut.
                        LogsysUSBReadWrite(writeData, readData, 1000);
                    }
                    catch (JTAGException)
                    {
                        Close(false);
                        throw;
                    }
                    
                    // Least significant byte first: returned first bytes 0x11, 0x22, 0x33 and 0x44
                    // give 0x44332211. The int sum wraps for a top byte of 0x80 or more, but the
                    // cast to uint keeps the bit pattern.
                    id = (uint) (readData[0] + (readData[2] << 8) + (readData[4] << 16) + (readData[6] << 24));

                    // Check for last device...
                    if (id == 0xFFFFFFFF || id == 0x00000000)
                        break;

                    // Search database...
                    deviceData = deviceDatabase[id];

                    // If database search fails...
                    if (deviceData == null)
                    {
                        // Every device must be known, because its instruction register length
                        // feeds the padding computation.
                        Close(false);
                        throw new JTAGException("Unknown device found in the JTAG chain.");
                    }

                    // The order of deviceList is the read order until the loop ends.
                    deviceList.Add(deviceData);
                }

                // If chain is empty...
                if (deviceList.Count == 0)
                {
                    // A terminator on the very first read leaves the list empty, which is reported
                    // as no device.
                    Close(false);
                    throw new JTAGException("No device found in the JTAG chain.");
                }

                // If chain is not empty...
                deviceList.Reverse();
                // Device 0, the last ID read, is selected by default: it gets no trailer padding
                // and one header bit for each other device.
                SelectJTAGDevice(0);
            }

            // Reset TAP controller...
            wrBuffer = new byte[2];
            wrBuffer[0] = 0x87;
            wrBuffer[1] = 0xFF;
            try
            {
                // Failures here also close the cable, because the interface was enabled even when
                // detection was skipped.
                LogsysUSBReadWrite(wrBuffer, readData, 1000);
            }
            catch (JTAGException)
            {
                Close(false);
                throw;
            }

            // Save state...
            currentState = TAPControllerState.TestLogicReset;

            // Set opened flag...
            isOpened = true;
        }

        /// <see cref="IJTAG.Close"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        public void Close()
        {
            // Disposal is checked only on this public entry; Dispose itself calls the private
            // overload.
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            // checkOpened true makes Close on a closed chain a no-op.
            Close(true);
        }

        /// <summary>
        /// checkOpened false is used by Open's failure paths, where isOpened is still false but the
        /// interface has been enabled.
        /// </summary>
        private void Close(bool checkOpened)
        {
            if (checkOpened && !isOpened)
                return;

            // Pending bulk and control transfers are aborted and finished before the disable
            // request, so no transfer is left waiting on the disabled interface.
            epOut.AbortAndFinishPendingTransfers();
            epIn.AbortAndFinishPendingTransfers();
            ep0.AbortAndFinishPendingTransfers();

            // DisableJTAGInterface does not report failure, so Close always ends with isOpened
            // false.
            DisableJTAGInterface();

            isOpened = false;
        }

        /// <see cref="IJTAG.ScanIR"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="ArgumentNullException">tdi is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">bitSize is less than or equal to zero.</exception>
        /// <exception cref="ArgumentOutOfRangeException">tdiOffset is negative.</exception>
        /// <exception cref="ArgumentOutOfRangeException">tdoOffset is negative.</exception>
        /// <exception cref="ArgumentOutOfRangeException">maskOffset is negative.</exception>
        /// <exception cref="ArgumentOutOfRangeException">smaskOffset is negative.</exception>
        /// <exception cref="ArgumentException">tdi is too small.</exception>
        /// <exception cref="ArgumentException">tdo is too small.</exception>
        /// <exception cref="ArgumentException">mask is too small.</exception>
        /// <exception cref="ArgumentException">smask is too small.</exception>
        /// <exception cref="JTAGException">Instruction length doesn't match with the selected device.</exception>
        /// <exception cref="JTAGException">TAP controller state is not IR Shift or one of the stable states.</exception>
        /// <exception cref="JTAGException">USB transfer failed.</exception>
        /// <exception cref="JTAGException">Verify error.</exception>
        public void ScanIR(byte[] tdi, int tdiOffset,
            byte[] tdo, int tdoOffset,
            byte[] mask, int maskOffset,
            byte[] smask, int smaskOffset,
            int bitSize)
        {
            // Byte count of the user data, rounded up: bitSize 13 gives 2. It is computed before
            // validation, but only used after bitSize is known to be positive.
            int size = (bitSize + 7) >> 3;

            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            // Check opened flag...
            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            // Check user data...
            if (tdi == null)
                throw new ArgumentNullException("tdi");
            if (bitSize <= 0)
                throw new ArgumentOutOfRangeException("bitSize", "Length must be positive.");
            if (tdiOffset < 0)
                throw new ArgumentOutOfRangeException("tdiOffset", "Offset must be non-negative.");
            if (tdoOffset < 0)
                throw new ArgumentOutOfRangeException("tdoOffset", "Offset must be non-negative.");
            if (maskOffset < 0)
                throw new ArgumentOutOfRangeException("maskOffset", "Offset must be non-negative.");
            if (smaskOffset < 0)
                throw new ArgumentOutOfRangeException("smaskOffset", "Offset must be non-negative.");
            if (tdi.Length < tdiOffset + size)
                throw new ArgumentException("Invalid TDI array size.", "tdi");
            if (tdo != null && tdo.Length < tdoOffset + size)
                throw new ArgumentException("Invalid TDO array size.", "tdo");
            if (mask != null && mask.Length < maskOffset + size)
                throw new ArgumentException("Invalid MASK array size.", "mask");
            if (smask != null && smask.Length < smaskOffset + size)
                throw new ArgumentException("Invalid SMASK array size.", "smask");
            // Skipped without detection, because selectedDeviceData is set only by
            // SelectJTAGDevice.
            if (detectJTAGChain && instructionLengthCheck && bitSize != selectedDeviceData.InstructionRegisterLength)
                throw new JTAGException("Invalid instruction length.");

            // Defaults come from SelectJTAGDevice: HIR covers the instruction bits of devices with
            // higher indices, TIR those with lower indices.
            byte[] headerStatePath = null;
            byte[] trailerStatePath = null;
            int headerLength = HIRLength;
            byte[] headerTdi = HIRTdi;
            byte[] headerTdo = HIRTdo;
            byte[] headerMask = HIRMask;
            byte[] headerSmask = HIRSmask;
            int trailerLength = TIRLength;
            byte[] trailerTdi = TIRTdi;
            byte[] trailerTdo = TIRTdo;
            byte[] trailerMask = TIRMask;
            byte[] trailerSmask = TIRSmask;
            TAPControllerState state = currentState;

            int bufferLength = 0;
            int bufferIndex = 0;
            int outputIndex = 0;

            // Do state transition if necessary...
            if (stateTransitionBeforeShift)
            {
                // Picks the precomputed path by the recorded start state. Only the four stable
                // states have one, so a scan cannot start from Exit1IR or another transient state.
                switch (state)
                {
                    case TAPControllerState.TestLogicReset:
                        headerStatePath = resetToIRShift;
                        break;
                    case TAPControllerState.RunTestIdle:
                        headerStatePath = idleToIRShift;
                        break;
                    case TAPControllerState.PauseDR:
                        headerStatePath = DRPauseToIRShift;
                        break;
                    case TAPControllerState.PauseIR:
                        headerStatePath = IRPauseToIRShift;
                        break;
                    default:
                        throw new JTAGException("Invalid TAP controller state: " + state);
                }

                bufferLength += headerStatePath.Length;
            }
            else if (state != TAPControllerState.ShiftIR)
            {
                // Without an entry path nothing moves the TAP into ShiftIR, so the scan is
                // accepted only if the recorded state is already ShiftIR.
                throw new JTAGException("Invalid TAP controller state: " + state);
            }

            // irEndState was validated by its setter, so one of the four cases always matches and
            // trailerStatePath is never null here.
            state = irEndState;
            if (stateTransitionAfterShift)
            {
                switch (state)
                {
                    case TAPControllerState.TestLogicReset:
                        trailerStatePath = IRExit1ToReset;
                        break;
                    case TAPControllerState.RunTestIdle:
                        trailerStatePath = IRExit1ToIdle;
                        break;
                    case TAPControllerState.PauseDR:
                        trailerStatePath = IRExit1ToDRPause;
                        break;
                    case TAPControllerState.PauseIR:
                        trailerStatePath = IRExit1ToIRPause;
                        break;
                }
                bufferLength += trailerStatePath.Length;
            }

            // Use custom HIR and TIR if necessary...
            if (useCustomHeadersAndTrailers || !detectJTAGChain)
            { 
                // SetHIR and SetTIR must both have been called, even with zero length; otherwise
                // the scan throws. Without detection this check applies even though the computed
                // lengths are zero.
                if (customHIRSet && customTIRSet)
                {
                    headerLength = customHIRLength;
                    headerTdi = customHIRTdi;
                    headerTdo = customHIRTdo;
                    headerMask = customHIRMask;
                    headerSmask = customHIRSmask; 
                    trailerLength = customTIRLength;
                    trailerTdi = customTIRTdi;
                    trailerTdo = customTIRTdo;
                    trailerMask = customTIRMask;
                    trailerSmask = customTIRSmask;
                }
                else
                {
                    throw new JTAGException("Custom instruction header/trailer is not set.");
                }
            }

            // Calculate number of bytes to send...
            bufferLength += 2 * ((headerLength + 7) / 8 + size + (trailerLength + 7) / 8);
            // bufferLength now holds the path bytes plus two bytes per 8-bit group of header, data
            // and trailer. Example: HIR 10, bitSize 6, TIR 0, with 2-byte entry and exit paths: 4
            // + 2*(2+1+0) = 10. The verify layout doubles this to 20, including the path pairs
            // that get zero padding.
            if(this.tdoMode == TDOMode.ReadWrite)
                bufferLength *= 2;

            // Prepare the output buffer...
            writeData = new byte[bufferLength];

            // Fill the buffer...
            if (stateTransitionBeforeShift)
            {
                // Each two-byte path pair is copied. In the verify layout it is followed by zero
                // expected-TDO and mask bytes, the same values CopyToArray writes when nothing is
                // to be compared.
                for (int i = 0; i < (headerStatePath.Length / 2); i++)
                {
                    writeData[bufferIndex++] = headerStatePath[2 * i];
                    writeData[bufferIndex++] = headerStatePath[2 * i + 1];
                    if(this.tdoMode == TDOMode.ReadWrite)
                    {
                        writeData[bufferIndex++] = 0x00;
                        writeData[bufferIndex++] = 0x00;
                    }
                }
                // outputIndex counts returned bytes before the user data. It is used only in Read
                // mode, where read and write offsets coincide.
                outputIndex += headerStatePath.Length;
            }

            if (headerLength > 0)
            {
                // Header groups never exit the shift state. Their Read-mode replies are skipped by
                // advancing outputIndex.
                CopyToArray(headerTdi, 0, headerTdo, 0, headerMask, 0, headerSmask, 0, headerLength, false, writeData, bufferIndex);
                if (this.tdoMode == TDOMode.Read)
                {
                    bufferIndex += 2 * ((headerLength + 7) / 8);
                    outputIndex += 2 * ((headerLength + 7) / 8);
                }
                else
                {
                    bufferIndex += 4 * ((headerLength + 7) / 8);
                }
            }

            // The user data carries the exit flag only when no trailer follows it, so exactly one
            // group per scan leaves ShiftIR.
            CopyToArray(tdi, tdiOffset, tdo, tdoOffset, mask, maskOffset, smask, smaskOffset, bitSize, trailerLength == 0, writeData, bufferIndex);
            if (this.tdoMode == TDOMode.Read)
                bufferIndex += 2 * size;
            else
                bufferIndex += 4 * size;

            if (trailerLength > 0)
            {
                // A trailer is always the last data shifted, so it carries the exit flag on its
                // final group.
                CopyToArray(trailerTdi, 0, trailerTdo, 0, trailerMask, 0, trailerSmask, 0, trailerLength, true, writeData, bufferIndex);
                if (this.tdoMode == TDOMode.Read)
                    bufferIndex += 2 * ((trailerLength + 7) / 8);
                else
                    bufferIndex += 4 * ((trailerLength + 7) / 8);
            }

            if (stateTransitionAfterShift)
            {
                // The exit path moves the TAP from Exit1IR to irEndState, using the same pair
                // format as the entry path.
                for (int i = 0; i < (trailerStatePath.Length / 2); i++)
                {
                    writeData[bufferIndex++] = trailerStatePath[2 * i];
                    writeData[bufferIndex++] = trailerStatePath[2 * i + 1];
                    if (this.tdoMode == TDOMode.ReadWrite)
                    {
                        writeData[bufferIndex++] = 0x00;
                        writeData[bufferIndex++] = 0x00;
                    }
                }
            }

            // Read mode switches the cable to ReadWrite and reads the reply. The other mode
            // switches to Verify, writes only, and throws if WasVerifyError reports a mismatch.
            // Either way the recorded state afterwards is irEndState, or Exit1IR without an exit
            // path.
            bufferIndex = 0;

            // Send commands...
            if (this.tdoMode == TDOMode.Read)
            {
                // Sized like writeData because LogsysUSBReadWrite reads exactly as many bytes as
                // it sends.
                readData = new byte[bufferLength];

                // Set read/write mode
                SetJTAGMode(JTAGFunction.ReadWrite);

                // Uses the caller-set TimeOut, unlike the fixed 1000 ms of Open and
                // ResetTAPController.
                LogsysUSBReadWrite(writeData, readData, timeOut);

                // Process TDO
                if (tdo != null)
                {
                    // The first byte of each returned data pair holds that group's TDO bits.
                    // Example with outputIndex 4 and size 2: tdo receives readData[4] and
                    // readData[6].
                    for (int i = 0; i < size; i++)
                        tdo[tdoOffset + i] = readData[outputIndex + 2 * i];
                    // The last partial group is aligned down: bitSize 10 shifts the last byte
                    // right by 6, moving its top two bits to bits 0 and 1.
                    if (bitSize % 8 != 0)
                        tdo[tdoOffset + size - 1] = (byte) (tdo[tdoOffset + size - 1] >> (8 - bitSize % 8));
                }
            }
            else
            {
                // Set verify mode
                SetJTAGMode(JTAGFunction.Verify);

                // Send commands...
                LogsysUSBWrite(writeData, timeOut);

                // Check error...
                if (WasVerifyError())
                    throw new JTAGException("Verify error.");
            }

            // Update current state...
            if (stateTransitionAfterShift)
                currentState = irEndState;
            else
                currentState = TAPControllerState.Exit1IR;
        }

        /// <see cref="IJTAG.ScanDR"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="ArgumentNullException">tdi is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">bitSize is less than or equal to zero.</exception>
        /// <exception cref="ArgumentOutOfRangeException">tdiOffset is negative.</exception>
        /// <exception cref="ArgumentOutOfRangeException">tdoOffset is negative.</exception>
        /// <exception cref="ArgumentOutOfRangeException">maskOffset is negative.</exception>
        /// <exception cref="ArgumentOutOfRangeException">smaskOffset is negative.</exception>
        /// <exception cref="ArgumentException">tdi is too small.</exception>
        /// <exception cref="ArgumentException">tdo is too small.</exception>
        /// <exception cref="ArgumentException">mask is too small.</exception>
        /// <exception cref="ArgumentException">smask is too small.</exception>
        /// <exception cref="JTAGException">TAP controller state is invalid in given mode.</exception>
        /// <exception cref="JTAGException">USB transfer failed.</exception>
        /// <exception cref="JTAGException">Verify error.</exception>
        public void ScanDR(byte[] tdi, int tdiOffset,
            byte[] tdo, int tdoOffset,
            byte[] mask, int maskOffset,
            byte[] smask, int smaskOffset,
            int bitSize,
            ScanDRMode mode)
        {
            // Byte count of the user data chunk passed in this call, rounded up.
            int size = (bitSize + 7) >> 3;

            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            // Check opened flag...
            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            // Check user data...
            if (tdi == null)
                throw new ArgumentNullException("tdi");
            if (bitSize <= 0)
                throw new ArgumentOutOfRangeException("bitSize", "Length must be positive.");
            if (tdiOffset < 0)
                throw new ArgumentOutOfRangeException("tdiOffset", "Offset must be non-negative.");
            if (tdoOffset < 0)
                throw new ArgumentOutOfRangeException("tdoOffset", "Offset must be non-negative.");
            if (maskOffset < 0)
                throw new ArgumentOutOfRangeException("maskOffset", "Offset must be non-negative.");
            if (smaskOffset < 0)
                throw new ArgumentOutOfRangeException("smaskOffset", "Offset must be non-negative.");
            if (tdi.Length < tdiOffset + size)
                throw new ArgumentException("Invalid TDI array size.", "tdi");
            if (tdo != null && tdo.Length < tdoOffset + size)
                throw new ArgumentException("Invalid TDO array size.", "tdo");
            if (mask != null && mask.Length < maskOffset + size)
                throw new ArgumentException("Invalid MASK array size.", "mask");
            if (smask != null && smask.Length < smaskOffset + size)
                throw new ArgumentException("Invalid SMASK array size.", "smask");

            byte[] headerStatePath = null;
            byte[] trailerStatePath = null;
            int headerLength = HDRLength;
            byte[] headerTdi = HDRTdi;
            byte[] headerTdo = HDRTdo;
            byte[] headerMask = HDRMask;
            byte[] headerSmask = HDRSmask;
            int trailerLength = TDRLength;
            byte[] trailerTdi = TDRTdi;
            byte[] trailerTdo = TDRTdo;
            byte[] trailerMask = TDRMask;
            byte[] trailerSmask = TDRSmask;
            TAPControllerState state = currentState;

            int bufferLength = 0;
            int bufferIndex = 0;
            int outputIndex = 0;

            // Check TAPController state...
            switch (mode)
            {
                // All and Header start a new shift, so they need a stable start state when an
                // entry path is used, or ShiftDR already when it is not.
                case ScanDRMode.All:
                case ScanDRMode.Header:
                    if (!stateTransitionBeforeShift)
                    {
                        if (state != TAPControllerState.ShiftDR)
                        {
                            throw new JTAGException("Invalid TAP controller state: " + state);
                        }
                    }
                    else if (state != TAPControllerState.TestLogicReset && 
                        state != TAPControllerState.RunTestIdle &&
                        state != TAPControllerState.PauseDR &&
                        state != TAPControllerState.PauseIR)
                    {
                        throw new JTAGException("Invalid TAP controller state: " + state);
                    }
                    break;
                // Data and Trailer continue a shift that an earlier Header or Data call left in
                // ShiftDR, so no other state is accepted.
                case ScanDRMode.Data:
                case ScanDRMode.Trailer:
                    if (state != TAPControllerState.ShiftDR)
                    {
                        throw new JTAGException("Invalid TAP controller state: " + state);
                    }
                    break;
            }

            // Do state transition if necessary...
            if(stateTransitionBeforeShift)
            {
                // Only a call that starts the register gets an entry path; in Data and Trailer
                // modes headerStatePath stays null and nothing is copied.
                if (mode == ScanDRMode.All || mode == ScanDRMode.Header)
                {
                    switch (state)
                    {
                        case TAPControllerState.TestLogicReset:
                            headerStatePath = resetToDRShift;
                            break;
                        case TAPControllerState.RunTestIdle:
                            headerStatePath = idleToDRShift;
                            break;
                        case TAPControllerState.PauseDR:
                            headerStatePath = DRPauseToDRShift;
                            break;
                        case TAPControllerState.PauseIR:
                            headerStatePath = IRPauseToDRShift;
                            break;
                    }

                    bufferLength += headerStatePath.Length;
                }
            }

            // drEndState was validated by its setter, so in All or Trailer mode the switch below
            // always sets trailerStatePath.
            state = drEndState;
            if(stateTransitionAfterShift)
            {
                // Only a call that finishes the register gets an exit path.
                if(mode == ScanDRMode.All || mode == ScanDRMode.Trailer)
                {
                    switch (state)
                    {
                        case TAPControllerState.TestLogicReset:
                            trailerStatePath = DRExit1ToReset;
                            break;
                        case TAPControllerState.RunTestIdle:
                            trailerStatePath = DRExit1ToIdle;
                            break;
                        case TAPControllerState.PauseDR:
                            trailerStatePath = DRExit1ToDRPause;
                            break;
                        case TAPControllerState.PauseIR:
                            trailerStatePath = DRExit1ToIRPause;
                            break;
                    }

                    bufferLength += trailerStatePath.Length;
                }
            }

            // Use custom HDR and TDR if necessary...
            if (useCustomHeadersAndTrailers || !detectJTAGChain)
            {
                // SetHDR and SetTDR must both have been called, even with zero length; otherwise
                // the scan throws.
                if (customHDRSet && customTDRSet)
                {
                    headerLength = customHDRLength;
                    headerTdi = customHDRTdi;
                    headerTdo = customHDRTdo;
                    headerMask = customHDRMask;
                    headerSmask = customHDRSmask;
                    trailerLength = customTDRLength;
                    trailerTdi = customTDRTdi;
                    trailerTdo = customTDRTdo;
                    trailerMask = customTDRMask;
                    trailerSmask = customTDRSmask;
                }
                else
                {
                    throw new JTAGException("Custom data header/trailer is not set.");
                }
            }

            // Check if bypass logic can be activated...
            bool isBypass = (trailerLength == 0 && (mode == ScanDRMode.All || mode == ScanDRMode.Trailer));

            // Calculate number of bytes to send...
            switch (mode)
            {
                // Each mode counts only the parts it sends. Example: Header mode with HDR 2 bits
                // and bitSize 16 adds 2*(1+2) = 6 bytes to the entry path. Data mode with bitSize
                // 16 adds only 4.
                case ScanDRMode.All:
                    bufferLength += 2 * ((headerLength + 7) / 8 + size + (trailerLength + 7) / 8);
                    break;
                case ScanDRMode.Header:
                    bufferLength += 2 * ((headerLength + 7) / 8 + size);
                    break;
                case ScanDRMode.Data:
                    bufferLength += 2 * size;
                    break;
                case ScanDRMode.Trailer:
                    bufferLength += 2 * (size + (trailerLength + 7) / 8);
                    break;
            }

            // The verify layout doubles every group, path pairs included. Example: All mode with
            // HDR 1, bitSize 32, TDR 0 and 2-byte entry and exit paths needs 4 + 2*(1+4+0) = 14
            // bytes, or 28 in the verify layout.
            if (this.tdoMode == TDOMode.ReadWrite)
                bufferLength *= 2;

            // Prepare the output buffer...
            writeData = new byte[bufferLength];

            // Fill the buffer...
            if (headerStatePath != null)
            {
                // Path pairs are copied as in ScanIR. In the verify layout, zero expected-TDO and
                // mask bytes follow each pair.
                for (int i = 0; i < (headerStatePath.Length / 2); i++)
                {
                    writeData[bufferIndex++] = headerStatePath[2 * i];
                    writeData[bufferIndex++] = headerStatePath[2 * i + 1];
                    if (this.tdoMode == TDOMode.ReadWrite)
                    {
                        writeData[bufferIndex++] = 0x00;
                        writeData[bufferIndex++] = 0x00;
                    }
                }
                // outputIndex starts past the entry path so the TDO read back lines up with the
                // user data.
                outputIndex += headerStatePath.Length;
            }

            if (headerLength > 0)
            {
                // Header padding belongs only to the call that starts the register; Data and
                // Trailer calls skip it even when headerLength is positive.
                if (mode == ScanDRMode.All || mode == ScanDRMode.Header)
                {
                    CopyToArray(headerTdi, 0, headerTdo, 0, headerMask, 0, headerSmask, 0, headerLength, false, writeData, bufferIndex);
                    if (this.tdoMode == TDOMode.Read)
                    {
                        bufferIndex += 2 * ((headerLength + 7) / 8);
                        outputIndex += 2 * ((headerLength + 7) / 8);
                    }
                    else
                    {
                        bufferIndex += 4 * ((headerLength + 7) / 8);
                    }
                }
            }

            // isBypass is the exit flag for the user data. It is true only in All or Trailer mode
            // with no trailer padding, that is, when this chunk is the last thing shifted.
            CopyToArray(tdi, tdiOffset, tdo, tdoOffset, mask, maskOffset, smask, smaskOffset, bitSize, isBypass, writeData, bufferIndex);
            if (this.tdoMode == TDOMode.Read)
                bufferIndex += 2 * size;
            else
                bufferIndex += 4 * size;

            if (trailerLength > 0)
            {
                // Trailer padding is sent only by the call that finishes the register, and always
                // with the exit flag.
                if (mode == ScanDRMode.All || mode == ScanDRMode.Trailer)
                {
                    CopyToArray(trailerTdi, 0, trailerTdo, 0, trailerMask, 0, trailerSmask, 0, trailerLength, true, writeData, bufferIndex);
                    if (this.tdoMode == TDOMode.Read)
                        bufferIndex += 2 * ((trailerLength + 7) / 8);
                    else
                        bufferIndex += 4 * ((trailerLength + 7) / 8);
                }
            }

            if (trailerStatePath != null)
            {
                // The exit path takes the TAP from Exit1DR to drEndState.
                for (int i = 0; i < (trailerStatePath.Length / 2); i++)
                {
                    writeData[bufferIndex++] = trailerStatePath[2 * i];
                    writeData[bufferIndex++] = trailerStatePath[2 * i + 1];
                    if (this.tdoMode == TDOMode.ReadWrite)
                    {
                        writeData[bufferIndex++] = 0x00;
                        writeData[bufferIndex++] = 0x00;
                    }
                }
            }

            // In Read mode, TDO is copied from the first byte of each returned data pair starting
            // at outputIndex. In the other mode the cable compares TDO, and a mismatch throws
            // before currentState is updated.
            bufferIndex = 0;

            // Send commands...
            if (this.tdoMode == TDOMode.Read)
            {
                // Sized like writeData because the IN transfer length follows the write length.
                readData = new byte[bufferLength];

                // Set read/write mode
                SetJTAGMode(JTAGFunction.ReadWrite);
                
                LogsysUSBReadWrite(writeData, readData, timeOut);

                // Process TDO
                if (tdo != null)
                {
                    // In Header mode the TDO returned is that of the user chunk, since the chunk
                    // follows the header in the same buffer.
                    for (int i = 0; i < size; i++)
                        tdo[tdoOffset + i] = readData[outputIndex + 2 * i];
                    if (bitSize % 8 != 0)
                        tdo[tdoOffset + size - 1] = (byte) (tdo[tdoOffset + size - 1] >> (8 - bitSize % 8));
                }
            }
            else
            {
                // Set verify mode
                SetJTAGMode(JTAGFunction.Verify);

                // Send commands...
                LogsysUSBWrite(writeData, timeOut);

                // Check error...
                if (WasVerifyError())
                    throw new JTAGException("Verify error.");
            }
            
            // Update current state...
            if (mode == ScanDRMode.All || mode == ScanDRMode.Trailer) 
            {
                // All and Trailer finish the scan: the TAP ends in drEndState through the exit
                // path, or in Exit1DR because the last group carried the exit flag.
                if(stateTransitionAfterShift)
                    currentState = drEndState;
                else
                    currentState = TAPControllerState.Exit1DR;
            }
            else
            {
                // Header and Data leave the TAP shifting, so the next ScanDR call in Data or
                // Trailer mode continues the same register.
                currentState = TAPControllerState.ShiftDR;
            }
        }

        /// <see cref="IJTAG.SetHDR"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Length must be non-negative.</exception>
        /// <exception cref="ArgumentNullException">tdi is null.</exception>
        /// <exception cref="ArgumentException">Invalid tdi array size.</exception>
        /// <exception cref="ArgumentException">Invalid tdo array size.</exception>
        /// <exception cref="ArgumentException">Invalid mask array size.</exception>
        /// <exception cref="ArgumentException">Invalid smask array size.</exception>
        public void SetHDR(byte[] tdi, byte[] tdo, byte[] mask, byte[] smask, int bitSize)
        {
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            // Zero is allowed and means no header; negative lengths are refused.
            if (bitSize < 0)
                throw new ArgumentOutOfRangeException("bitSize", "Length must be non-negative.");

            // Example: bitSize 9 needs 2 bytes, bitSize 0 needs none.
            int size = (bitSize + 7) / 8;

            // A zero length clears the stored arrays but still marks HDR as set, so ScanDR then
            // sends no header.
            if (size == 0)
            {
                customHDRTdi = null;
                customHDRTdo = null;
                customHDRMask = null;
                customHDRSmask = null;
            }
            else
            {
                // Once any bits are requested, TDI is mandatory, because CopyToArray shifts it
                // out.
                if (tdi == null)
                    throw new ArgumentNullException("tdi");
                // Arrays must be exactly ceil(bitSize/8) bytes long, not merely large enough.
                if (tdi.Length != size)
                    throw new ArgumentException("Invalid TDI array size.", "tdi");
                // Copied, so later changes to the caller's array do not change what is shifted.
                customHDRTdi = new byte[size];
                Array.Copy(tdi, customHDRTdi, tdi.Length);

                // A null TDO is stored as null. CopyToArray then writes zero expected-TDO and mask
                // bytes, so nothing is compared.
                if (tdo != null)
                {
                    if (tdo.Length != size)
                        throw new ArgumentException("Invalid TDO array size.", "tdo");
                    customHDRTdo = new byte[size];
                    Array.Copy(tdo, customHDRTdo, tdo.Length);
                }
                else
                {
                    customHDRTdo = null;
                }

                // A null MASK makes CopyToArray compare every bit of full bytes and only the valid
                // low bits of the last byte.
                if (mask != null)
                {
                    if (mask.Length != size)
                        throw new ArgumentException("Invalid MASK array size.", "mask");
                    customHDRMask = new byte[size];
                    Array.Copy(mask, customHDRMask, mask.Length);
                }
                else
                {
                    customHDRMask = null;
                }

                // A null SMASK lets every TDI bit through unchanged.
                if (smask != null)
                {
                    if (smask.Length != size)
                        throw new ArgumentException("Invalid SMASK array size.", "smask");
                    customHDRSmask = new byte[size];
                    Array.Copy(smask, customHDRSmask, smask.Length);
                }
                else
                {
                    customHDRSmask = null;
                }
            }
            // Length and flag are stored last, so an argument error leaves the previous length and
            // flag in place, although the arrays may already be replaced.
            customHDRLength = bitSize;
            customHDRSet = true;
        }

        /// <see cref="IJTAG.SetHIR"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Length must be non-negative.</exception>
        /// <exception cref="ArgumentNullException">tdi is null.</exception>
        /// <exception cref="ArgumentException">Invalid tdi array size.</exception>
        /// <exception cref="ArgumentException">Invalid tdo array size.</exception>
        /// <exception cref="ArgumentException">Invalid mask array size.</exception>
        /// <exception cref="ArgumentException">Invalid smask array size.</exception>
        public void SetHIR(byte[] tdi, byte[] tdo, byte[] mask, byte[] smask, int bitSize)
        {
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            if (bitSize < 0)
                throw new ArgumentOutOfRangeException("bitSize", "Length must be non-negative.");

            // Same size rule as SetHDR; the values are used by ScanIR as the instruction header
            // when custom padding is active.
            int size = (bitSize + 7) / 8;

            if (size == 0)
            {
                customHIRTdi = null;
                customHIRTdo = null;
                customHIRMask = null;
                customHIRSmask = null;
            }
            else
            {
                if (tdi == null)
                    throw new ArgumentNullException("tdi");
                if (tdi.Length != size)
                    throw new ArgumentException("Invalid TDI array size.", "tdi");
                customHIRTdi = new byte[size];
                // Copied for the same reason as in SetHDR, so the caller may reuse its array.
                Array.Copy(tdi, customHIRTdi, tdi.Length);

                if (tdo != null)
                {
                    if (tdo.Length != size)
                        throw new ArgumentException("Invalid TDO array size.", "tdo");
                    customHIRTdo = new byte[size];
                    Array.Copy(tdo, customHIRTdo, tdo.Length);
                }
                else
                {
                    customHIRTdo = null;
                }

                if (mask != null)
                {
                    if (mask.Length != size)
                        throw new ArgumentException("Invalid MASK array size.", "mask");
                    customHIRMask = new byte[size];
                    Array.Copy(mask, customHIRMask, mask.Length);
                }
                else
                {
                    customHIRMask = null;
                }

                if (smask != null)
                {
                    if (smask.Length != size)
                        throw new ArgumentException("Invalid SMASK array size.", "smask");
                    customHIRSmask = new byte[size];
                    Array.Copy(smask, customHIRSmask, smask.Length);
                }
                else
                {
                    customHIRSmask = null;
                }
            }

            // Marks HIR as set; ScanIR still throws unless TIR is set too.
            customHIRLength = bitSize;
            customHIRSet = true;
        }

        /// <see cref="IJTAG.SetTDR"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Length must be non-negative.</exception>
        /// <exception cref="ArgumentNullException">tdi is null.</exception>
        /// <exception cref="ArgumentException">Invalid tdi array size.</exception>
        /// <exception cref="ArgumentException">Invalid tdo array size.</exception>
        /// <exception cref="ArgumentException">Invalid mask array size.</exception>
        /// <exception cref="ArgumentException">Invalid smask array size.</exception>
        public void SetTDR(byte[] tdi, byte[] tdo, byte[] mask, byte[] smask, int bitSize)
        {
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            if (bitSize < 0)
                throw new ArgumentOutOfRangeException("bitSize", "Length must be non-negative.");

            int size = (bitSize + 7) / 8;

            if (size == 0)
            {
                customTDRTdi = null;
                customTDRTdo = null;
                customTDRMask = null;
                customTDRSmask = null;
            }
            else
            {
                if (tdi == null)
                    throw new ArgumentNullException("tdi");
                if (tdi.Length != size)
                    throw new ArgumentException("Invalid TDI array size.", "tdi");
                customTDRTdi = new byte[size];
                // Copied so later changes by the caller do not alter the trailer shifted by
                // ScanDR.
                Array.Copy(tdi, customTDRTdi, tdi.Length);

                if (tdo != null)
                {
                    if (tdo.Length != size)
                        throw new ArgumentException("Invalid TDO array size.", "tdo");
                    customTDRTdo = new byte[size];
                    Array.Copy(tdo, customTDRTdo, tdo.Length);
                }
                else
                {
                    customTDRTdo = null;
                }

                if (mask != null)
                {
                    if (mask.Length != size)
                        throw new ArgumentException("Invalid MASK array size.", "mask");
                    customTDRMask = new byte[size];
                    Array.Copy(mask, customTDRMask, mask.Length);
                }
                else
                {
                    customTDRMask = null;
                }

                if (smask != null)
                {
                    if (smask.Length != size)
                        throw new ArgumentException("Invalid SMASK array size.", "smask");
                    customTDRSmask = new byte[size];
                    Array.Copy(smask, customTDRSmask, smask.Length);
                }
                else
                {
                    customTDRSmask = null;
                }
            }
            // Marks TDR as set; ScanDR needs HDR as well before custom padding is used.
            customTDRLength = bitSize;
            customTDRSet = true;
        }

        /// <see cref="IJTAG.SetTIR"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Length must be non-negative.</exception>
        /// <exception cref="ArgumentNullException">tdi is null.</exception>
        /// <exception cref="ArgumentException">Invalid tdi array size.</exception>
        /// <exception cref="ArgumentException">Invalid tdo array size.</exception>
        /// <exception cref="ArgumentException">Invalid mask array size.</exception>
        /// <exception cref="ArgumentException">Invalid smask array size.</exception>
        public void SetTIR(byte[] tdi, byte[] tdo, byte[] mask, byte[] smask, int bitSize)
        {
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            if (bitSize < 0)
                throw new ArgumentOutOfRangeException("bitSize", "Length must be non-negative.");

            int size = (bitSize + 7) / 8;

            if (size == 0)
            {
                customTIRTdi = null;
                customTIRTdo = null;
                customTIRMask = null;
                customTIRSmask = null;
            }
            else
            {
                if (tdi == null)
                    throw new ArgumentNullException("tdi");
                if (tdi.Length != size)
                    throw new ArgumentException("Invalid TDI array size.", "tdi");
                customTIRTdi = new byte[size];
                // Copied; ScanIR uses this as the instruction trailer, whose last group always
                // exits ShiftIR.
                Array.Copy(tdi, customTIRTdi, tdi.Length);

                if (tdo != null)
                {
                    if (tdo.Length != size)
                        throw new ArgumentException("Invalid TDO array size.", "tdo");
                    customTIRTdo = new byte[size];
                    Array.Copy(tdo, customTIRTdo, tdo.Length);
                }
                else
                {
                    customTIRTdo = null;
                }

                if (mask != null)
                {
                    if (mask.Length != size)
                        throw new ArgumentException("Invalid MASK array size.", "mask");
                    customTIRMask = new byte[size];
                    Array.Copy(mask, customTIRMask, mask.Length);
                }
                else
                {
                    customTIRMask = null;
                }

                if (smask != null)
                {
                    if (smask.Length != size)
                        throw new ArgumentException("Invalid SMASK array size.", "smask");
                    customTIRSmask = new byte[size];
                    Array.Copy(smask, customTIRSmask, smask.Length);
                }
                else
                {
                    customTIRSmask = null;
                }
            }
            // Marks TIR as set; with HIR also set, ScanIR switches to the custom values.
            customTIRLength = bitSize;
            customTIRSet = true;
        }

        /// <see cref="IJTAG.SetTAPControllerState(int[])"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="ArgumentNullException">statePath is null.</exception>
        /// <exception cref="ArgumentException">Invalid state path length.</exception>
        public void SetTAPControllerState(int[] statePath)
        {
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            // Check opened flag...
            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            // Check user data...
            if (statePath == null)
                throw new ArgumentNullException("statePath");
            // An empty path is refused here; the private overload repeats the check for the offset
            // it receives.
            if (statePath.Length == 0)
                throw new ArgumentException("Invalid state path length.", "statePath");

            // Offset 0 treats the first element as the first state after currentState, not as
            // currentState itself.
            SetTAPControllerState(statePath, 0);
        }

        /// <remarks>
        /// <exception cref="JTAGException">Invalid state transition.</exception>
        /// <exception cref="JTAGException">USB transfer failed.</exception>
        /// </remarks>
        private void SetTAPControllerState(int[] statePath, int offset)
        {
            // The public state overloads pass offset 1, skipping the first element of the path
            // returned by GetDefaultStatePath. A path with nothing past the offset would send
            // nothing and is refused.
            if (offset >= statePath.Length)
                throw new ArgumentException("Invalid state path length.", "statePath");

            // Check stable state check flag...
            if (stableStateCheck)
            {
                // Only the final state is checked; intermediate states may be transient.
                switch (statePath[statePath.Length - 1])
                {
                    case (int) TAPControllerState.TestLogicReset:
                    case (int) TAPControllerState.RunTestIdle:
                    case (int) TAPControllerState.PauseDR:
                    case (int) TAPControllerState.PauseIR:
                        break;
                    default:
                        throw new ArgumentException("Last state must be a stable state.", "statePath");
                }
            }

            // Calculate total size of the buffer...
            int size = ((statePath.Length - offset) + 7) >> 3;
            // One group per eight transitions, two bytes each for ReadWrite and four for Verify.
            // Example: 11 transitions in Verify make 2 groups, 8 bytes.
            switch (currentJTAGFunction)
            {
                case JTAGFunction.ReadWrite:
                    size *= 2;
                    break;
                case JTAGFunction.Verify:
                    size *= 4;
                    break;
                default:
                    throw new JTAGException("Invalid JTAG mode.");
            }

            // Create buffer...
            byte[] buffer = new byte[size];

            // General variables...
            int bitMask = 1;
            // bitSize counts transitions in the current group and resets to zero after every
            // eighth.
            int bits = 0;
            int bitSize = 0;
            int state = 0;
            int bufferIndex = 0;

            // Create state path data...
            for (int i = offset; i < statePath.Length; i++)
            {
                // Increment bit counter...
                bitSize++;

                // Get TCK bit value from state transition matrix...
                if (i == offset)
                {
                    // The first transition starts from the recorded currentState; each later one
                    // from the previous path element.
                    state = JTAG.TAPController.GetStateMatrixElement((int) currentState, statePath[i]);
                }
                else
                {
                    state = JTAG.TAPController.GetStateMatrixElement(statePath[i - 1], statePath[i]);
                }

                // 0xFF from the matrix marks two states with no direct transition, so the whole
                // path is refused before anything is sent.
                if (state == 0xFF)
                    throw new JTAGException("Invalid state transition.");

                // Bits are packed least significant first: the k-th transition of a group sets bit
                // k.
                bits |= bitMask * state;
                bitMask <<= 1;

                // If buffer is full, save to array...
                if (bitSize == 8)
                {
                    // 0x87 equals the partial-group formula below for eight bits: (8-1)|0x80.
                    buffer[bufferIndex++] = 0x87;
                    buffer[bufferIndex++] = (byte) bits;
                    if(currentJTAGFunction == JTAGFunction.Verify)
                    {
                        buffer[bufferIndex++] = 0x00;
                        buffer[bufferIndex++] = 0x00;
                    }

                    bitSize = 0;
                    bitMask = 1;
                    bits = 0;
                }
            }

            // Check remaining bits...
            if (bitSize > 0)
            {
                // Example: 3 leftover transitions give (3-1)|0x80 = 0x82, followed by their packed
                // bits.
                buffer[bufferIndex++] = (byte) (((bitSize - 1) & 0x07) | 0x80);
                buffer[bufferIndex++] = (byte) bits;
                if(currentJTAGFunction == JTAGFunction.Verify)
                {
                    buffer[bufferIndex++] = 0x00;
                    buffer[bufferIndex++] = 0x00;
                }
            }

            // Transform TAP controller state
            if(currentJTAGFunction == JTAGFunction.ReadWrite)
            {
                // In the ReadWrite function, the cable returns a byte for every byte sent, so the
                // reply is read into a scratch buffer and dropped. The new state is recorded only
                // after the transfer succeeds.
                byte[] returnBuffer = new byte[buffer.Length];
                LogsysUSBReadWrite(buffer, returnBuffer, timeOut);
            }
            else
            {
                // In Verify the cable sends no reply, so only the OUT transfer runs.
                LogsysUSBWrite(buffer, timeOut);
            }

            // Save state...
            currentState = (TAPControllerState) statePath[statePath.Length - 1];
        }

        /// <see cref="IJTAG.SetTAPControllerState(TAPControllerState)"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="JTAGException">USB transfer failed.</exception>
        public void SetTAPControllerState(TAPControllerState state)
        {
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            // Check opened flag...
            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            // Check current state...
            if (state == currentState)
                return;

            // Get state path from TAPController...
            int[] statePath = JTAG.TAPController.GetDefaultStatePath(currentState, state);
            // Offset 1 skips element 0 of the default path; the early return above means it always
            // has further steps.
            SetTAPControllerState(statePath, 1);
        }

        /// <summary>
        /// Sets the TAP controller to a specified state.
        /// </summary>
        /// <param name="state">End state.</param>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="JTAGException">USB transfer failed.</exception>
        public void SetTAPControllerState(int state)
        {
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            // Check opened flag...
            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            // Check current state...
            if (state == (int) currentState)
                return;

            // Get state path from TAPController...
            int[] statePath = JTAG.TAPController.GetDefaultStatePath(currentState, (TAPControllerState) state);
            // Same steps as the enum overload, taking the target state as its integer value.
            SetTAPControllerState(statePath, 1);
        }

        /// <see cref="IJTAG.ResetTAPController"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="JTAGException">USB transfer failed.</exception>
        public void ResetTAPController()
        {
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            // Check opened flag...
            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            // Reset the TAP controller...
            switch (currentJTAGFunction)
            {
                // The layout follows the active cable function: a pair with every bit set and a
                // read-back in ReadWrite, the same pair plus two zero bytes with no read-back in
                // Verify. Both use a fixed 1000 ms timeout.
                case JTAGFunction.ReadWrite:
                    writeData = new byte[] { 0x87, 0xFF };
                    readData = new byte[2];
                    LogsysUSBReadWrite(writeData, readData, 1000);
                    break;
                case JTAGFunction.Verify:
                    writeData = new byte[] { 0x87, 0xFF, 0x00, 0x00 };
                    LogsysUSBWrite(writeData, 1000);
                    break;
                default:
                    throw new JTAGException("Invalid JTAG mode.");
            }

            // Save state...
            currentState = TAPControllerState.TestLogicReset;
        }

        /// <see cref="IJTAG.RunTest(TAPControllerState,long,TAPControllerState)"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="ArgumentOutOfRangeException">TCK pulse count must be positive.</exception>
        /// <exception cref="ArgumentException">Invalid run state.</exception>
        /// <exception cref="ArgumentException">Invalid end state.</exception>
        /// <exception cref="JTAGException">USB transfer failed.</exception>
        public void RunTest(TAPControllerState runState, long clkCount, TAPControllerState endState)
        {
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            // Check opened flag...
            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            // Check user data...
            if (clkCount <= 0)
                throw new ArgumentOutOfRangeException("clkCount", "Number of TCK pulses must be positive.");
            // Both run and end states must be stable, because the clocking commands are sent while
            // the TAP rests in the run state.
            if (runState != TAPControllerState.TestLogicReset && runState != TAPControllerState.RunTestIdle &&
                runState != TAPControllerState.PauseDR && runState != TAPControllerState.PauseIR)
                throw new ArgumentException("Invalid RUN state.", "runState");
            if (endState != TAPControllerState.TestLogicReset && endState != TAPControllerState.RunTestIdle &&
                endState != TAPControllerState.PauseDR && endState != TAPControllerState.PauseIR)           
                throw new ArgumentException("Invalid END state.", "endState");

            // Check current state...
            if (currentState != runState)
                SetTAPControllerState(runState);

            // currentState now equals runState, either already or after SetTAPControllerState,
            // which also applied stableStateCheck.
            int bufferLength;
            int bitSize = 0;
            int bits = 0;
            int index = 0;
            // The largest clock count one command carries: 65536 in the four-byte Verify layout
            // with its 16-bit count, lowered to 8192 below for the two-byte layout's 13-bit count.
            int maxCycles = 65536;
            int commTimeOut = -1;

            // Adds the expected clocking time in milliseconds to TimeOut: 2,000,000 clocks at 1e6
            // Hz add 2000 ms. An infinite TimeOut stays infinite.
            if (timeOut > -1)
                commTimeOut = timeOut + (int) (clkCount / tckFrequency * 1e3);

            // When the TAP rests in TestLogicReset, this flag is ORed into the first byte of every
            // command.
            if (currentState == TAPControllerState.TestLogicReset)
                bits = 0x40;

            switch (currentJTAGFunction)
            {
                case JTAGFunction.ReadWrite:
                    maxCycles = 8192;
                    // One command per maxCycles clocks, rounded up: 10000 clocks need 2 commands,
                    // 4 bytes, with a same-sized reply buffer.
                    bufferLength = 2 * (int) ((clkCount + maxCycles - 1) / maxCycles);
                    writeData = new byte[bufferLength];
                    readData = new byte[bufferLength];
                    break;
                case JTAGFunction.Verify:
                    // Here maxCycles keeps 65536, so 10000 clocks fit one four-byte command.
                    bufferLength = 4 * (int) ((clkCount + maxCycles - 1) / maxCycles);
                    writeData = new byte[bufferLength];
                    break;
                default:
                    throw new JTAGException("Invalid JTAG mode.");
            }

            // Fill write buffer...
            while (clkCount > 0)
            {
                // Each command stores its count minus one: a full chunk stores 8191, or 65535 in
                // Verify, and the last chunk the rest minus one. Example: 10000 in ReadWrite gives
                // 8191, then 1807.
                if (clkCount > maxCycles)
                {
                    bitSize = maxCycles - 1;
                    clkCount -= maxCycles;
                }
                else
                {
                    bitSize = (int) clkCount - 1;
                    clkCount = 0;
                }

                if (currentJTAGFunction == JTAGFunction.ReadWrite)
                {
                    // 13-bit count: the upper 5 bits share byte 0 with 0x20 and the flag, the low
                    // 8 go in byte 1. Example: 1807 = 0x70F gives 0x27 and 0x0F.
                    writeData[index++] = (byte) (((bitSize >> 8) & 0x1f) | 0x20 | bits);
                    writeData[index++] = (byte) (bitSize & 0xff);
                }
                else
                {
                    // Verify layout: byte 1 is zero and bytes 2-3 hold the 16-bit count, high byte
                    // first.
                    writeData[index++] = (byte) (0x20 | bits);
                    writeData[index++] = 0x00;
                    writeData[index++] = (byte) ((bitSize >> 8) & 0xff);
                    writeData[index++] = (byte) (bitSize & 0xff);
                }
            }

            // Send command...
            if (currentJTAGFunction == JTAGFunction.ReadWrite)
            {
                // Uses the stretched timeout, since the reply arrives only after all clocks have
                // run.
                LogsysUSBReadWrite(writeData, readData, commTimeOut);
            }
            else
            {
                LogsysUSBWrite(writeData, commTimeOut);
            }

            // State transition...
            if (currentState != endState)
            {
                // SetTAPControllerState records the new state; when endState equals runState,
                // nothing more is sent.
                SetTAPControllerState(endState);
            }
        }

        /// <see cref="IJTAG.RunTest(long)"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        /// <exception cref="ArgumentOutOfRangeException">TCK pulse count must be positive.</exception>
        /// <exception cref="JTAGException">USB transfer failed.</exception>
        public void RunTest(long clkCount)
        {
            // Runs and ends in the current state, so it throws ArgumentException unless the TAP
            // rests in one of the four stable states.
            RunTest(currentState, clkCount, currentState);
        }

        /// <see cref="IJTAG.SetDefaultTCKFrequency"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        public double SetDefaultTCKFrequency()
        {
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            // Check opened flag...
            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            // Only reports 1e6; nothing is sent to the cable and tckFrequency is left as it is.
            return 1e6;
        }

        /// <see cref="IJTAG.Abort"/>
        /// <exception cref="ObjectDisposedException">Thrown if Dispose has been called.</exception>
        /// <exception cref="InvalidOperationException">JTAG chain is not opened.</exception>
        public void Abort()
        {
            if (isDisposed == 1)
                throw new ObjectDisposedException(ToString());

            // Check opened flag...
            if (!isOpened)
                throw new InvalidOperationException("JTAG chain is not opened.");

            // Only signals the event; the thread waiting in LogsysUSBReadWrite or LogsysUSBWrite
            // wakes, resets it and throws JTAGException.
            abortTransferEvent.Set();
        }

        #endregion

        #region IDisposable Methods

        /// <see cref="IDisposable.Dispose"/>
        public void Dispose()
        {
            // Interlocked.Exchange lets only the first call clean up, even if two threads dispose
            // at once.
            if (Interlocked.Exchange(ref isDisposed, 1) == 0)
            {
                // Closing first aborts transfers that still use the transfer objects disposed
                // next. If the chain was never opened, Close returns before touching the unset
                // endpoints.
                Close(true);

                // The transfer objects are class fields created at construction, so they are
                // released here rather than in Close.
                epOutTransfer.Dispose();
                epInTransfer.Dispose();
                ep0Transfer.Dispose();

                // Released last, after no transfer can wait on it any more.
                abortTransferEvent.Close();
            }
        }

        #endregion

        #endregion

        #region Private Methods

        #region Communication Methods

        /// <summary>
        /// Sends wrData on bulk OUT and reads the same number of bytes from bulk IN, starting both
        /// before either wait, so rdData must hold at least wrData.Length bytes. Each wait gets the
        /// full timeOut, so the total can reach twice that.
        /// </summary>
        private void LogsysUSBReadWrite(byte[] wrData, byte[] rdData, int timeOut)
        {
            // Reset transfer completion events (completion events are reused)
            epOutEvents[0] = abortTransferEvent;
            epOutEvents[1] = epOutTransfer.CompletionEvent;
            epInEvents[0] = abortTransferEvent;
            epInEvents[1] = epInTransfer.CompletionEvent;

            // Set endpoint addresses (allocations in loops should be prevented)
            epOutTransfer.EndpointAddress = 1;
            // Addresses are set on every call because the transfer objects are shared with
            // LogsysUSBWrite.
            epInTransfer.EndpointAddress = 0x82;
                         
            // Start asynchronous transfer
            bool successOut = epOut.BeginTransfer(wrData, 0, wrData.Length, epOutTransfer);
            if (!successOut)
                throw new JTAGException("USB transfer failed.");

            // The read length follows wrData, not rdData, so the reply matches the command stream
            // byte for byte.
            bool successIn = epIn.BeginTransfer(rdData, 0, wrData.Length, epInTransfer);
            if (!successIn)
                throw new JTAGException("USB transfer failed.");
            
            // Wait...
            int waitResult;

            // Index 0 is the abort event. Abort and timeout both reset the event and throw; Close
            // later aborts whatever transfer is still pending.
            waitResult = WaitHandle.WaitAny(epOutEvents, timeOut, false);
            if (waitResult == 0 || waitResult == WaitHandle.WaitTimeout)
            {
                abortTransferEvent.Reset();
                throw new JTAGException("USB transfer failed.");
            }

            // The IN wait begins only after OUT has completed, with its own full timeout.
            waitResult = WaitHandle.WaitAny(epInEvents, timeOut, false);
            if (waitResult == 0 || waitResult == WaitHandle.WaitTimeout)
            {
                abortTransferEvent.Reset();
                throw new JTAGException("USB transfer failed.");
            }

            // Finish transfer and get transfer status...
            epOut.FinishTransfer(epOutTransfer);
            // Both transfers are finished before their states are checked, so each is completed
            // even when the other failed.
            epIn.FinishTransfer(epInTransfer);
            
            // Either transfer failing makes the whole exchange fail; the caller records no new TAP
            // state.
            if (epOutTransfer.TransferState != USBTransferState.Success
                || epInTransfer.TransferState != USBTransferState.Success)
            {
                throw new JTAGException("USB transfer failed.");
            }
        }

        /// <summary>
        /// Write-only counterpart used for the Verify function, where the cable returns no bytes;
        /// abort and timeout are handled the same way.
        /// </summary>
        private void LogsysUSBWrite(byte[] wrData, int timeOut)
        {
            // Reset transfer completion events (completion events are reused)
            epOutEvents[0] = abortTransferEvent;
            epOutEvents[1] = epOutTransfer.CompletionEvent;

            // Set endpoint addresses (allocations in loops should be prevented)
            epOutTransfer.EndpointAddress = 1;
 
            // Start asynchronous transfer
            bool successOut = epOut.BeginTransfer(wrData, 0, wrData.Length, epOutTransfer);
            if (!successOut)
                throw new JTAGException("USB transfer failed.");

            // Wait...
            int waitResult;

            // Same abort and timeout handling as the OUT wait in LogsysUSBReadWrite.
            waitResult = WaitHandle.WaitAny(epOutEvents, timeOut, false);
            if (waitResult == 0 || waitResult == WaitHandle.WaitTimeout)
            {
                abortTransferEvent.Reset();
                throw new JTAGException("USB transfer failed.");
            }

            // Finish transfer and get transfer status...
            epOut.FinishTransfer(epOutTransfer);

            if (epOutTransfer.TransferState != USBTransferState.Success)
            {
                throw new JTAGException("USB transfer failed.");
            }
        }

        /// <summary>
        /// Reads one byte with a vendor request on the control endpoint after a verify-mode write.
        /// A failed transfer throws rather than returning false.
        /// </summary>
        private bool WasVerifyError()
        {
            ep0Transfer.EndpointAddress = 0;
            ep0Transfer.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
            ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
            ep0Transfer.SetupPacket.Recipient = Recipient.Device;
            ep0Transfer.SetupPacket.bRequest = 0x14;
            ep0Transfer.SetupPacket.wValue = 0;
            ep0Transfer.SetupPacket.wIndex = 0;

            // Fixed 1000 ms timeout, independent of TimeOut.
            ep0.TransferData(verifyErrorBit, 0, verifyErrorBit.Length, ep0Transfer, 1000);
            
            if (ep0Transfer.TransferState != USBTransferState.Success)
                throw new JTAGException("USB transfer failed.");
            
            // Any nonzero byte counts as a mismatch; only 0x00 passes.
            if(verifyErrorBit[0] != 0x00)
                return true;

            return false;
        }

        #endregion

        #region LogsysUSB Methods

        /// <summary>
        /// Sends three control requests in order. Any failed status or unexpected reply returns
        /// false, and Open then throws. The bulk endpoints are reset between the first and second
        /// request.
        /// </summary>
        private bool EnableJTAGInterface(JTAGFunction mode)
        {
            byte[] buffer = new byte[2];

            ep0Transfer.EndpointAddress = 0;
            ep0Transfer.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
            ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
            ep0Transfer.SetupPacket.Recipient = Recipient.Device;
            ep0Transfer.SetupPacket.bRequest = 0x10;
            ep0Transfer.SetupPacket.wValue = (ushort) mode;
            ep0Transfer.SetupPacket.wIndex = 0;

            // Only one byte of the two-byte buffer is requested here; it must come back nonzero.
            ep0.TransferData(buffer, 0, 1, ep0Transfer, 1000);

            if (ep0Transfer.USBDStatus != 0)
                return false;

            if (buffer[0] == 0)
                return false;

            // A 1 ms pause separates the function request from the endpoint resets.
            Thread.Sleep(1);

            // Both bulk endpoints are reset before any command stream is sent.
            epOut.Reset();
            epIn.Reset();

            ep0Transfer.EndpointAddress = 0;
            ep0Transfer.SetupPacket.Direction = USBTransferDirection.HostToDevice;
            ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
            ep0Transfer.SetupPacket.Recipient = Recipient.Device;
            ep0Transfer.SetupPacket.bRequest = 0x12;
            ep0Transfer.SetupPacket.wValue = 0;
            ep0Transfer.SetupPacket.wIndex = 0;

            // A request with no data stage; only its status is checked.
            ep0.TransferData(null, 0, 0, ep0Transfer, 1000);

            if (ep0Transfer.USBDStatus != 0)
                return false;

            ep0Transfer.EndpointAddress = 0;
            ep0Transfer.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
            ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
            ep0Transfer.SetupPacket.Recipient = Recipient.Device;
            ep0Transfer.SetupPacket.bRequest = 0x03;
            ep0Transfer.SetupPacket.wValue = 0;
            ep0Transfer.SetupPacket.wIndex = 0;

            // Both returned bytes are checked: the first must be 1 and the second nonzero.
            ep0.TransferData(buffer, 0, buffer.Length, ep0Transfer, 1000);

            if (ep0Transfer.USBDStatus != 0)
                return false;

            if (buffer[0] != 1)
                return false;

            if (buffer[1] == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Sends a single no-data vendor request and does not inspect its status, so Close
        /// completes regardless.
        /// </summary>
        private void DisableJTAGInterface()
        {
            ep0Transfer.EndpointAddress = 0;
            ep0Transfer.SetupPacket.Direction = USBTransferDirection.HostToDevice;
            ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
            ep0Transfer.SetupPacket.Recipient = Recipient.Device;
            ep0Transfer.SetupPacket.bRequest = 0x11;
            ep0Transfer.SetupPacket.wValue = 0;
            ep0Transfer.SetupPacket.wIndex = 0;

            // Uses the same fixed 1000 ms timeout as the other control requests.
            ep0.TransferData(null, 0, 0, ep0Transfer, 1000);

            // Pauses 1 ms after the request, as EnableJTAGInterface does after switching the
            // function.
            Thread.Sleep(1);
        }

        /// <summary>
        /// Returns false on a failed transfer or a mismatched echo, leaving currentJTAGFunction
        /// unchanged.
        /// </summary>
        private bool SetJTAGMode(JTAGFunction function)
        {
            // No request is sent when the function is already active, so repeated scans in one TDO
            // mode add no control traffic.
            if (function != currentJTAGFunction)
            {
                byte[] buffer = new byte[1];

                ep0Transfer.EndpointAddress = 0;
                ep0Transfer.SetupPacket.Direction = USBTransferDirection.HostToDevice;
                ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
                ep0Transfer.SetupPacket.Recipient = Recipient.Device;
                ep0Transfer.SetupPacket.bRequest = 0x13;
                ep0Transfer.SetupPacket.wValue = (ushort) function;
                ep0Transfer.SetupPacket.wIndex = 0;

                // Writes the wanted function value with request 0x13 and no data stage.
                ep0.TransferData(null, 0, 0, ep0Transfer, 1000);

                if (ep0Transfer.TransferState != USBTransferState.Success)
                    return false;

                Thread.Sleep(1);

                ep0Transfer.EndpointAddress = 0;
                ep0Transfer.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
                ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
                ep0Transfer.SetupPacket.Recipient = Recipient.Device;
                ep0Transfer.SetupPacket.bRequest = 0x13;
                ep0Transfer.SetupPacket.wValue = 0;
                ep0Transfer.SetupPacket.wIndex = 0;

                // Reads the function back with the same request number.
                ep0.TransferData(buffer, 0, buffer.Length, ep0Transfer, 1000);

                if (ep0Transfer.TransferState != USBTransferState.Success)
                    return false;

                // The switch counts only if the echoed byte equals the requested function value.
                if (buffer[0] != (byte) function)
                    return false;

                // Updated only after the echo matches, so later layouts follow what the cable
                // confirmed.
                currentJTAGFunction = function;
            }

            return true;
        }

        /// <summary>
        /// Recomputes the four padding sets for the device at index. Every other device contributes
        /// one data bit and its full instruction length; devices above index form the headers and
        /// those below the trailers.
        /// </summary>
        private void SelectJTAGDevice(int index)
        {
            // Calculate DR/IR lengths...
            HDRLength = deviceList.Count - index - 1;
            // Example: 3 devices with IR lengths 6, 8 and 10 at indices 0-2, selecting 1: HDR 1,
            // TDR 1, HIR 10, TIR 6.
            TDRLength = index;
            HIRLength = 0;
            TIRLength = 0;

            // The loops are empty at the ends of the list: index 0 gets no TIR and the last index
            // gets no HIR.
            for(int i = index + 1; i < deviceList.Count; i++)
            {
                HIRLength += deviceList[i].InstructionRegisterLength;
            }

            for (int i = 0; i < index; i++)
            {
                TIRLength += deviceList[i].InstructionRegisterLength;
            }
            
            // Create DR/IR masks...
            int size = 0;

            // Data padding shifts zeros with a zero mask, so those bits are never compared. For a
            // zero-length part, the old arrays remain but are not used, because the scans skip
            // zero lengths.
            if (HDRLength > 0)
            {
                size = (HDRLength + 7) / 8;
                HDRTdi = new byte[size];
                HDRTdo = new byte[size];
                HDRMask = new byte[size];
                HDRSmask = new byte[size];
                // An all-ones SMASK lets the padding TDI pass CopyToArray unmasked.
                FillMaskWithAllCares(HDRSmask, 0, HDRLength);

                for (int i = 0; i < size; i++)
                {
                    HDRTdi[i] = 0x00;
                    HDRTdo[i] = 0x00;
                    HDRMask[i] = 0x00;
                }
            }

            if (TDRLength > 0)
            {
                size = (TDRLength + 7) / 8;
                TDRTdi = new byte[size];
                TDRTdo = new byte[size];
                TDRMask = new byte[size];
                TDRSmask = new byte[size];
                FillMaskWithAllCares(TDRSmask, 0, TDRLength);

                for (int i = 0; i < size; i++)
                {
                    TDRTdi[i] = 0x00;
                    TDRTdo[i] = 0x00;
                    TDRMask[i] = 0x00;
                }
            }

            // Instruction padding sends all ones, which IEEE 1149.1 reserves for BYPASS. Every
            // other device then has the one-bit data path that HDRLength and TDRLength count.
            if (HIRLength > 0)
            {
                size = (HIRLength + 7) / 8;
                HIRTdi = new byte[size];
                HIRTdo = new byte[size];
                HIRMask = new byte[size];
                HIRSmask = new byte[size];
                
                // TDI is all ones over exactly HIRLength bits; unused high bits of the last byte
                // stay zero.
                FillMaskWithAllCares(HIRTdi, 0, HIRLength);
                FillMaskWithAllCares(HIRSmask, 0, HIRLength);

                for (int i = 0; i < size; i++)
                {
                    HIRTdo[i] = 0x00;
                    HIRMask[i] = 0x00;
                }
            }

            if (TIRLength > 0)
            {
                size = (TIRLength + 7) / 8;
                TIRTdi = new byte[size];
                TIRTdo = new byte[size];
                TIRMask = new byte[size];
                TIRSmask = new byte[size];

                FillMaskWithAllCares(TIRTdi, 0, TIRLength);
                FillMaskWithAllCares(TIRSmask, 0, TIRLength);

                for (int i = 0; i < size; i++)
                {
                    TIRTdo[i] = 0x00;
                    TIRMask[i] = 0x00;
                }
            }
            
            // Save index...
            selectedDevice = index;
            selectedDeviceData = deviceList[index];
        }

        #endregion

        /// <summary>
        /// Sets the low bitLength bits from offset on, whole bytes first. Example: bitLength 11
        /// gives 0xFF, then 0x07.
        /// </summary>
        private void FillMaskWithAllCares(byte[] data, int offset, int bitLength)
        {
            // Computed before the checks but only used after bitLength is known to be positive.
            int size = (bitLength + 7) >> 3;

            // Check parameters...
            if (bitLength <= 0)
                throw new ArgumentOutOfRangeException("bitLength", "Length must be positive.");
            if (data == null)
                throw new ArgumentNullException("data");
            if (data.Length < offset + size)
                throw new ArgumentException("Invalid array size.", "data");

            // Fill mask...
            for (int i = 0; i < (bitLength / 8); i++)
                data[offset + i] = 0xFF;

            // Fill remaining bits...
            if (bitLength % 8 != 0)
            {
                // A partial byte occurs only when bitLength is not a multiple of eight.
                int bits = 0;

                // Builds 2^r - 1 for the r leftover bits, one bit at a time: r = 3 gives 0x07.
                for (int i = 0; i < (bitLength % 8); i++)
                {
                    bits <<= 1;
                    bits |= 1;
                }

                // Written to the last byte, replacing anything that was there.
                data[offset + size - 1] = (byte) bits;
            }
        }

        /// <summary>
        /// Encodes bitSize bits as groups of up to eight. Each full byte becomes 0x07 plus TDI, and
        /// the last group gets command bitSize-1 with 0x40 added when exitFromShift. In the other
        /// TDO mode each group also carries masked expected TDO and the mask. Example: bitSize 10
        /// in Read mode gives 0x07, tdi[0], 0x01 (or 0x41), tdi[1]&amp;0x03.
        /// </summary>
        private void CopyToArray(byte[] tdi, int tdiOffset,
            byte[] tdo, int tdoOffset,
            byte[] mask, int maskOffset,
            byte[] smask, int smaskOffset,
            int bitSize, bool exitFromShift, byte[] dest, int destOffset)
        {
            // Get length in bytes...
            int length = (bitSize + 7) >> 3;

            // Check parameters...
            if (dest == null)
                throw new ArgumentNullException("dest");
            // The callers already validated their arguments; the checks are repeated because the
            // padding arrays reach this method directly.
            if (tdi == null)
                throw new ArgumentNullException("tdi");
            if (bitSize <= 0)
                throw new ArgumentOutOfRangeException("bitSize", "Size must be greater than zero.");
            if (destOffset < 0)
                throw new ArgumentOutOfRangeException("destOffset", "Offset value must be non-negative.");
            if (tdiOffset < 0)
                throw new ArgumentOutOfRangeException("tdiOffset", "Offset value must be non-negative.");
            if (tdoOffset < 0)
                throw new ArgumentOutOfRangeException("tdoOffset", "Offset value must be non-negative.");
            if (maskOffset < 0)
                throw new ArgumentOutOfRangeException("maskOffset", "Offset value must be non-negative.");
            if (smaskOffset < 0)
                throw new ArgumentOutOfRangeException("smaskOffset", "Offset value must be non-negative.");

            // dest is checked only for the packed data length, so the caller must have sized it
            // for the two- or four-byte layout.
            if (dest.Length < destOffset + length)
                throw new ArgumentException("Invalid destination array size.");
            if (tdi.Length < tdiOffset + length)
                throw new ArgumentException("Invalid TDI array size.");
            if (tdo != null && tdo.Length < tdoOffset + length)
                throw new ArgumentException("Invalid TDO array size.");
            if (mask != null && mask.Length < maskOffset + length)
                throw new ArgumentException("Invalid MASK array size.");
            if (smask != null && smask.Length < smaskOffset + length)
                throw new ArgumentException("Invalid SMASK array size.");

            // The 0xFF defaults leave full bytes unmasked when MASK or SMASK is null.
            byte bitMask = 0xFF;
            byte sBitMask = 0xFF;
            int bits = 0;

            // Copy data...
            if (tdo != null)
            {
                // Full groups only; the last byte, complete or partial, is handled after the loop.
                for (int i = 0; i < length - 1; i++)
                {
                    if (mask != null)
                        bitMask = mask[maskOffset++];
                    if (smask != null)
                        sBitMask = smask[smaskOffset++];
                    // 0x07 equals the last-group command for eight bits without the exit flag, so
                    // full groups never leave the shift state.
                    dest[destOffset++] = 0x07;
                    dest[destOffset++] = (byte)(tdi[tdiOffset++] & sBitMask);
                    if (this.tdoMode == TDOMode.ReadWrite)
                    {
                        dest[destOffset++] = (byte)(tdo[tdoOffset++] & bitMask);
                        dest[destOffset++] = (byte)bitMask;
                    }

                    // After the loop, bitSize holds the 1 to 8 bits of the last group.
                    bitSize -= 8;
                }

                // Calculate bitmask of remaining data...
                for (int i = 0; i < bitSize; i++)
                {
                    // Builds a mask of the low bitSize bits; eight bits give 0xFF.
                    bits <<= 1;
                    bits |= 1;
                }
                // The default masks cover only the valid bits; a caller's MASK or SMASK byte
                // replaces them as stored.
                bitMask = (byte) bits;
                sBitMask = (byte) bits;

                // Fill destination array with remaining bits...
                if (mask != null)
                    bitMask = mask[maskOffset];

                if (smask != null)
                    sBitMask = smask[smaskOffset];

                // The flag is set only on the last group, so a scan leaves the shift state on its
                // final bit.
                if (exitFromShift)
                    dest[destOffset++] = (byte) ((bitSize - 1) | 0x40);
                else
                    dest[destOffset++] = (byte) (bitSize - 1);

                // SMASK zeroes TDI bits it does not cover before they are sent.
                dest[destOffset++] = (byte)(tdi[tdiOffset] & sBitMask);

                if (this.tdoMode == TDOMode.ReadWrite)
                {
                    // Expected TDO and mask move to the top of the byte, the same place Read mode
                    // takes partial bits from. With 2 bits left, both shift left by 6.
                    dest[destOffset++] = (byte)((tdo[tdoOffset] & bitMask) << (8 - bitSize));
                    dest[destOffset++] = (byte)(bitMask << (8 - bitSize));
                }
            }
            else
            {
                // Without expected TDO, the compare slots are zero, so in the verify layout these
                // bits are sent but not compared.
                for (int i = 0; i < length - 1; i++)
                {
                    if (smask != null)
                        sBitMask = smask[smaskOffset++];
                    dest[destOffset++] = 0x07;
                    dest[destOffset++] = (byte)(tdi[tdiOffset++] & sBitMask);
                    if (this.tdoMode == TDOMode.ReadWrite)
                    {
                        // Zero expected TDO with a zero mask means these bits are never compared.
                        dest[destOffset++] = 0;
                        dest[destOffset++] = 0;
                    }

                    bitSize -= 8;
                }

                // Calculate bitmask of remaining data...
                for (int i = 0; i < bitSize; i++)
                {
                    bits <<= 1;
                    bits |= 1;
                }
                // The default SMASK covers only the valid low bits of the last byte.
                sBitMask = (byte) bits;

                // Fill destination array with remaining bits...
                if (smask != null)
                    sBitMask = smask[smaskOffset];

                // Same exit-flag rule as the TDO branch.
                if (exitFromShift)
                    dest[destOffset++] = (byte) ((bitSize - 1) | 0x40);
                else
                    dest[destOffset++] = (byte) (bitSize - 1);

                dest[destOffset++] = (byte)(tdi[tdiOffset] & sBitMask);

                if (this.tdoMode == TDOMode.ReadWrite)
                {
                    dest[destOffset++] = 0;
                    dest[destOffset++] = 0;
                }

            }
        }

        /// <summary>
        /// Packs the transitions of a default path into two-byte pairs in the same format
        /// SetTAPControllerState uses. statePath[0] is the start state, so n states give n-1 bits.
        /// Example: 5 states give one pair with command (4-1)|0x80 = 0x83.
        /// </summary>
        private void CreateStatePathData(TAPControllerState first, TAPControllerState last, out byte[] data)
        {
            // The result always starts at first, so the loop below reads transitions from element
            // 0 onward.
            int[] statePath = TAPController.GetDefaultStatePath(first, last);

            // One pair per eight transitions, rounded up; the verify padding is added later by the
            // scans.
            int size = ((statePath.Length - 1) + 7) / 8;
            data = new byte[2 * size];

            int bits = 0;
            int bitMask = 1;
            int state = 0;
            int bitCount = 0;
            int index = 0;

            // Create state path data...
            for (int i = 0; i < statePath.Length - 1; i++)
            {
                // Increment bit counter...
                bitCount++;

                // Find out current state...
                state = JTAG.TAPController.GetStateMatrixElement(statePath[i], statePath[i + 1]);

                // A path through non-adjacent states fails here, inside the constructor.
                if (state == 0xFF)
                    throw new JTAGException("Invalid state transition.");

                // Least significant bit first, as in SetTAPControllerState.
                bits |= (bitMask * state);
                bitMask <<= 1;

                // If buffer is full, save to array...
                if (bitCount == 8)
                {
                    // A full group uses the same 0x87 command as SetTAPControllerState.
                    data[index++] = 0x87;
                    data[index++] = (byte) bits;

                    bitCount = 0;
                    bitMask = 1;
                    bits = 0;
                }
            }

            // Check remaining bits...
            if (bitCount > 0)
            {
                // Leftover transitions get count-minus-one in the low three bits with 0x80 set.
                data[index++] = (byte) (((bitCount - 1) & 0x07) | 0x80);
                data[index++] = (byte) bits;
            }
        }

        #endregion
    }
}
