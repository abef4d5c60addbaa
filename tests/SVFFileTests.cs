/*
 * Runs SVF text through SVFFile against the simulated XC3S250E chain. It checks the reported
 * progress and the SVFException thrown for a wrong TDO and for a malformed statement. Play opens
 * the chain as the form does and sets TDOMode to ReadWrite, so every TDO in the file is compared.
 * It returns the percentages raised by ProgressChanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using JTAG;
using JTAG.SVF;
using Xunit;

namespace LogsysSPIFLASHprogrammer.Tests
{
    public class SVFFileTests
    {
        // Reads the XC3S250E IDCODE twice: once through a STATE path, once after RUNTEST.
        private const string Svf =
            "! IDCODE of the XC3S250E\n" +
            "// header and trailer: none\n" +
            "HIR 0; HDR 0; TIR 0; TDR 0;\n" +
            "ENDIR IDLE; enddr idle; // end states\n" +
            "STATE RESET IDLE DRSELECT DRCAPTURE DREXIT1 DRPAUSE;\n" +
            "SDR 32 TDI (00000000) TDO (01C1A093) MASK (0FFFFFFF);\n" +
            "SIR 6 TDI (09) TDO (01) MASK (03);\n" +
            "runtest idle 100 tck endstate drpause;\n" +
            "sdr 32 tdi (00000000) tdo (41C1\n" +
            "    a093);\n" +
            "RUNTEST 0.001 SEC;\n" +
            "STATE IDLE;\n";

        // Loads the text and plays it as MainForm.OpenThreadProc does; returns the reported percentages.
        private static List<int> Play(string text)
        {
            List<int> percents = new List<int>();
            using (Chain chain = new Chain())
            {
                chain.OpenAsMainForm();
                Assert.Equal(Chain.IdCode, chain.ReadIdCode());
                chain.Jtag.TDOMode = TDOMode.ReadWrite;
                SVFFile svf = new SVFFile();
                svf.ProgressChanged += (sender, e) => percents.Add(e.Percent);
                svf.Load(new MemoryStream(Encoding.ASCII.GetBytes(text)));
                svf.Process(chain.Jtag);
                // The last statement, STATE IDLE, must leave the TAP in Run-Test/Idle.
                Assert.Equal(TAPControllerState.RunTestIdle, chain.Jtag.CurrentState);
            }
            return percents;
        }

        [Fact]
        public void ProcessPlaysTheFileAndReportsRisingProgressTo100()
        {
            List<int> percents = Play(Svf);
            Assert.True(percents.Count > 3);
            for (int i = 1; i < percents.Count; i++)
                Assert.True(percents[i] > percents[i - 1], string.Join(",", percents));
            Assert.Equal(100, percents[percents.Count - 1]);
        }

        [Fact]
        public void ProcessThrowsOnAWrongTDONamingTheStatement()
        {
            SVFException e = Assert.Throws<SVFException>(() => Play(Svf.Replace("(01C1A093)", "(01C1A092)")));
            Assert.IsType<JTAGException>(e.InnerException);
            Assert.Contains("(line 6) \"SDR 32 TDI (00000000) TDO (01C1A092) MASK (0FFFFFFF);\"", e.Message);
        }

        [Fact]
        public void ProcessThrowsOnAMalformedStatementNamingIt()
        {
            SVFException e = Assert.Throws<SVFException>(() => Play("ENDIR IDLE;\nSIR 6 TDI (09) TDO;\n"));
            // TDO without a value is malformed; statement and line numbers both count from 1.
            Assert.Contains("statement 2 (line 2) \"SIR 6 TDI (09) TDO;\"", e.Message);
        }
    }
}
