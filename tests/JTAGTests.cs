/*
 * Exercises the JTAG layer against a SimulatedCable holding an XC3S250E board. TAPController's
 * state matrix and default paths are checked against an IEEE 1149.1 transition table.
 * LogsysDevCable_JTAG is then opened, scanned and moved between states through the Chain helper.
 * Chain replaces SimulatedCable.Current for its own lifetime, so every test that uses it wraps it
 * in using to get the previous cable back. Tests that need a ready chain call OpenAsMainForm
 * first. ReadDR and ReadIdCode then shift ones through the data register and return what came out
 * on TDO.
 */
using System;
using System.Linq;
using JTAG;
using JTAG.DeviceDatabase;
using LogsysDevCable;
using LogsysUSB;
using Utils.PnPMessage;
using Xunit;
using S = JTAG.TAPControllerState;

namespace LogsysSPIFLASHprogrammer.Tests
{
    // The stand-in cable with the XC3S250E board, reached as the program reaches it.
    internal sealed class Chain : IDisposable
    {
        /// <summary>
        /// Full 32-bit IDCODE of the simulated board. Its low byte 0x93 masked to six bits, 0x93
        /// &amp; 0x3F, gives the 0x13 the scans below expect.
        /// </summary>
        public const uint IdCode = 0x41C1A093;
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the cable that was
        /// current before the constructor replaces it; Dispose puts it back.
        /// </summary>
        private readonly SimulatedCable previous = SimulatedCable.Current;
        private readonly LogsysUSBDevice device;
        public readonly LogsysDevCable_JTAG Jtag;

        public Chain()
        {
            // The third argument true gives a powered board, so no power-on step is needed before
            // the chain is opened.
            SimulatedCable.Current = new SimulatedCable("XC3S250E", "W25X40", true);
            PnPMessageHandler handler = new PnPMessageHandler();
            LogsysUSBDeviceList list = new LogsysUSBDeviceList(handler);
            list.AddGuid(new Guid("{5EC78E73-AFDC-465F-B4EC-301E00C42EE8}"), false);
            // The constructor takes entry 0 of the refreshed list, so it relies on the simulated
            // cable being listed after this refresh.
            list.Refresh();
            device = new LogsysUSBDevice(list[0], handler);
            Jtag = new LogsysDevCable_JTAG(device);
        }

        // As MainForm.OpenThreadProc: no detection, zero-length custom headers and trailers.
        public LogsysDevCable_JTAG OpenAsMainForm()
        {
            Jtag.DetectJTAGChain = false;
            Jtag.StableStateCheck = true;
            Jtag.StateTransitionBeforeShift = true;
            Jtag.StateTransitionAfterShift = true;
            Jtag.UseCustomHeadersAndTrailers = true;
            Jtag.TDOMode = TDOMode.Read;
            Jtag.TimeOut = -1;
            // Open runs only after every option above is set; the header and trailer lengths are
            // zeroed after it.
            Jtag.Open();
            Jtag.SetHDR(null, null, null, null, 0);
            Jtag.SetHIR(null, null, null, null, 0);
            Jtag.SetTDR(null, null, null, null, 0);
            Jtag.SetTIR(null, null, null, null, 0);
            // The reset leaves the TAP in Test-Logic-Reset, and callers read the IDCODE right
            // after this returns.
            Jtag.ResetTAPController();
            return Jtag;
        }

        // TDO of a DR scan of TDI ones (TDOMode.Read).
        public byte[] ReadDR(int bits)
        {
            // One byte per started group of eight bits: 6 bits give 1 byte, 32 bits give 4.
            byte[] tdo = new byte[(bits + 7) / 8];
            byte[] tdi = Enumerable.Repeat((byte) 0xFF, tdo.Length).ToArray();
            // The first bit shifted out lands in bit 0 of byte 0, which is why ReadDR(6)[0] holds
            // the register's low six bits.
            Jtag.ScanDR(tdi, 0, tdo, 0, null, 0, null, 0, bits, ScanDRMode.All);
            return tdo;
        }

        /// <summary>
        /// BitConverter reads the four bytes in machine byte order; on a little-endian host byte 0
        /// becomes the low byte, matching the ReadDR layout.
        /// </summary>
        public uint ReadIdCode() => BitConverter.ToUInt32(ReadDR(32), 0);

        public void Dispose()
        {
            // The JTAG object is disposed before the USB device it wraps is closed, and the
            // previous cable is restored last.
            Jtag.Dispose();
            device.Close();
            SimulatedCable.Current = previous;
        }
    }

    public class JTAGTests
    {
        // IEEE 1149.1: next state for TMS 0 and TMS 1, by state.
        private static readonly int[,] Next =
        {
            { 1, 0 }, { 1, 2 }, { 3, 9 }, { 4, 5 }, { 4, 5 }, { 6, 8 }, { 6, 7 }, { 4, 8 },
            { 1, 2 }, { 10, 0 }, { 11, 12 }, { 11, 12 }, { 13, 15 }, { 13, 14 }, { 11, 15 }, { 1, 2 }
        };

        /// <summary>
        /// Turns a state path into the TMS bit of each step, so n states give n-1 bits; for
        /// example, 0,1,2,3,4 gives 0,1,0,0.
        /// </summary>
        private static int[] Tms(int[] path) => Enumerable.Range(1, path.Length - 1)
            .Select(i => TAPController.GetStateMatrixElement(path[i - 1], path[i])).ToArray();

        [Fact]
        public void StateMatrixGivesTheTMSOfEachSingleStepAnd0xFFOtherwise()
        {
            // Mismatches are collected instead of asserted one by one, so a failure lists every
            // wrong pair at once, named through the S cast.
            string wrong = "";
            for (int from = 0; from < 16; from++)
                for (int to = 0; to < 16; to++)
                {
                    int tms = TAPController.GetStateMatrixElement(from, to);
                    // Expected value: 0 if to is the TMS-0 successor of from, 1 if it is the TMS-1
                    // successor, and 0xFF for every pair that no single TCK connects.
                    if (tms != (to == Next[from, 0] ? 0 : to == Next[from, 1] ? 1 : 0xFF))
                        wrong += (S) from + "->" + (S) to + ": " + tms + " ";
                }
            Assert.Equal("", wrong);
        }

        [Fact]
        public void DefaultPathsAreTheSVFPathsAndResetIsReachedByTMSOnes()
        {
            int[] toShiftDR = TAPController.GetDefaultStatePath(S.TestLogicReset, S.ShiftDR);
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, toShiftDR);
            Assert.Equal(new[] { 0, 1, 0, 0 }, Tms(toShiftDR));
            // From 13 the path takes TMS 1 to 14, 15 and 2, TMS 0 to 3, TMS 1 to 5 and TMS 0 to 6;
            // each step matches a row of Next.
            Assert.Equal(new[] { 13, 14, 15, 2, 3, 5, 6 }, TAPController.GetDefaultStatePath(S.PauseIR, S.PauseDR));
            // Every state other than Test-Logic-Reset must reach it in one to five TCKs, using TMS
            // 1 on every step.
            for (int s = 1; s < 16; s++)
            {
                int[] path = TAPController.GetDefaultStatePath((S) s, S.TestLogicReset);
                Assert.Equal(0, path.Last());
                Assert.InRange(path.Length - 1, 1, 5);
                Assert.All(Tms(path), tms => Assert.Equal(1, tms));
            }
        }

        [Fact]
        public void OpenWithDetectionFindsTheBoardsFPGAInTheDatabase()
        {
            using (Chain chain = new Chain())
            {
                // The stored IDCODE differs from the board's 0x41C1A093 only in its top four bits,
                // the IEEE 1149.1 version field, yet Open is expected to match it.
                JTAGDeviceData fpga = new JTAGDeviceData(0x01C1A093, "XC3S250E", 6);
                JTAGDeviceDatabase database = new JTAGDeviceDatabase();
                database.Add(fpga);
                chain.Jtag.DeviceDatabase = database;
                chain.Jtag.DetectJTAGChain = true;
                chain.Jtag.Open();
                Assert.Equal(1, chain.Jtag.DeviceCount);
                Assert.Same(fpga, chain.Jtag[0]);
                Assert.Same(fpga, chain.Jtag.SelectedDeviceData);
                Assert.Equal(0, chain.Jtag.SelectedDevice);
                // After detection the TAP sits in Test-Logic-Reset and the IDCODE register is
                // still selected, as the following read shows.
                Assert.Equal(S.TestLogicReset, chain.Jtag.CurrentState);
                Assert.Equal(Chain.IdCode, chain.ReadIdCode());
            }
        }

        [Fact]
        public void OpenWithAnIDCODEMissingFromTheDatabaseThrows()
        {
            using (Chain chain = new Chain())
            {
                JTAGDeviceDatabase database = new JTAGDeviceDatabase();
                // The only entry differs from the board's IDCODE below the top four bits too, so
                // Open must throw and leave IsOpened false.
                database.Add(new JTAGDeviceData(0x04001093, "XC6SLX9", 6));
                chain.Jtag.DeviceDatabase = database;
                Assert.Throws<JTAGException>(() => chain.Jtag.Open());
                Assert.False(chain.Jtag.IsOpened);
            }
        }

        [Fact]
        public void ScanIRSelectsTheInstructionAndScanDRReadsItsRegister()
        {
            using (Chain chain = new Chain())
            {
                LogsysDevCable_JTAG jtag = chain.OpenAsMainForm();
                byte[] ir = new byte[1];
                // 0x3F puts six ones into the 6-bit instruction register, the all-ones BYPASS
                // instruction of IEEE 1149.1.
                jtag.ScanIR(new byte[] { 0x3F }, 0, ir, 0, null, 0, null, 0, 6);
                Assert.Equal(0x01, ir[0]);                  // Capture-IR ...000001, 6 bits right-aligned
                Assert.Equal(0xFE, chain.ReadDR(8)[0]);     // BYPASS: its 0, then the TDI ones
                // After instruction 0x09 the data register returns the board's full IDCODE, and a
                // shorter scan returns its low bits.
                jtag.ScanIR(new byte[] { 0x09 }, 0, ir, 0, null, 0, null, 0, 6);
                Assert.Equal(Chain.IdCode, chain.ReadIdCode());
                Assert.Equal(0x13, chain.ReadDR(6)[0]);     // low 6 bits of the IDCODE
            }
        }

        [Fact]
        public void ReadWriteModeThrowsVerifyErrorOnlyOnAMaskedMismatch()
        {
            using (Chain chain = new Chain())
            {
                LogsysDevCable_JTAG jtag = chain.OpenAsMainForm();
                // In ReadWrite mode ScanDR compares the captured TDO with the expected bytes,
                // under the mask when one is given, and throws on a difference.
                jtag.TDOMode = TDOMode.ReadWrite;
                byte[] ones = { 0xFF, 0xFF, 0xFF, 0xFF };
                // Expected TDO comes from BitConverter.GetBytes, so its low byte is byte 0, the
                // same layout ReadDR uses; TDI is always all ones.
                Action<uint, byte[], int> scan = (tdo, mask, bits) =>
                    jtag.ScanDR(ones, 0, BitConverter.GetBytes(tdo), 0, mask, 0, null, 0, bits, ScanDRMode.All);

                scan(Chain.IdCode, null, 32);
                // Only 6 bits are compared, so 0x13 matches the IDCODE's low bits.
                scan(0x13, null, 6);
                // Bit 0 differs, but mask byte 0xFE leaves bit 0 out of the comparison, so no
                // exception is expected.
                scan(Chain.IdCode ^ 1, new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }, 32);
                Assert.Equal("Verify error.", Assert.Throws<JTAGException>(() => scan(Chain.IdCode ^ 1, null, 32)).Message);
                // 0x12 differs from 0x13 in bit 0, which lies inside the 6 compared bits.
                Assert.Equal("Verify error.", Assert.Throws<JTAGException>(() => scan(0x12, null, 6)).Message);
            }
        }

        [Fact]
        public void RunTestAndSetTAPControllerStateEndInTheAskedState()
        {
            using (Chain chain = new Chain())
            {
                LogsysDevCable_JTAG jtag = chain.OpenAsMainForm();
                // Checks the state CurrentState reports, then that a DR scan still returns the
                // IDCODE, so the moves left the selected instruction alone.
                Action<S> isThere = state =>
                {
                    Assert.Equal(state, jtag.CurrentState);
                    Assert.Equal(Chain.IdCode, chain.ReadIdCode());
                };
                // Each call is expected to end in the state given as its last argument.
                jtag.RunTest(S.PauseDR, 10000, S.RunTestIdle);
                isThere(S.RunTestIdle);
                jtag.RunTest(S.RunTestIdle, 100, S.PauseDR);
                isThere(S.PauseDR);
                jtag.SetTAPControllerState(S.PauseDR);
                isThere(S.PauseDR);
                // Per Next the steps 1 to 2, 2 to 3, 3 to 5 and 5 to 6 take TMS 1, 0, 1, 0; the
                // repeated 6 is one more TCK with TMS 0 that stays in Pause-DR.
                jtag.SetTAPControllerState(new[] { 1, 2, 3, 5, 6, 6 });
                isThere(S.PauseDR);
                // Reopening resets the TAP, so the state is Test-Logic-Reset again.
                jtag.Close();
                jtag.Open();
                isThere(S.TestLogicReset);
            }
        }
    }
}
