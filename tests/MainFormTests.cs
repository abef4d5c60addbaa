/*
 * Drives the programmer's main form end to end against SimulatedCable. Each test sets
 * SimulatedCable.Current to a board and FLASH pair and builds the form through FormDriver inside
 * FormDriver.Run. It invokes button handlers by name, then checks the status text, the info rows,
 * the reported messages and the bytes the simulated FLASH holds. Connect, Program and Read are the
 * shared steps: Connect asserts the form reached Connected, Program fills the program tab and
 * clicks its button, and Read inspects the FLASH array directly. Files to program are written to
 * the temporary folder under random names.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BelroRo;
using LogsysUSB;
using Xunit;

namespace LogsysSPIFLASHprogrammer.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// The third argument true gives a powered board; the tests about unpowered boards build
        /// their cable with false instead.
        /// </summary>
        private static SimulatedCable Plug(string board, string flash)
        {
            SimulatedCable.Current = new SimulatedCable(board, flash, true);
            return SimulatedCable.Current;
        }

        /// <summary>
        /// Must run after Plug, because a new form finds the cable that is current when it is
        /// built. It fails the test at once if connecting did not reach Connected.
        /// </summary>
        private static FormDriver Connect()
        {
            FormDriver driver = new FormDriver();
            driver.Click("connectButton_Click");
            Assert.Equal("Connected", driver.Status);
            return driver;
        }

        private static string TempFile(string extension, byte[] data)
        {
            // A GUID name keeps files of different tests apart; the extension is what tells the
            // form the file type, as the .bit and .rbf tests show.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(path, data);
            return path;
        }

        private static byte[] Pattern(int length, int seed)
        {
            byte[] data = new byte[length];
            // A seeded Random gives the same bytes on every run, so the expected data is
            // reproducible, and different seeds keep new data distinct from old FLASH content.
            new Random(seed).NextBytes(data);
            return data;
        }

        private static void Program(FormDriver driver, string fileName, int startAddress, int eraseType)
        {
            driver.Get<TextBox>("fileNameBox").Text = fileName;
            // A negative startAddress means none is given: the check box is cleared and the box
            // gets Math.Max(-1, 0) = 0, leaving the address to the file, as in the .bit and HEX
            // tests.
            driver.Get<CheckBox>("startAddressCheckBox").Checked = startAddress >= 0;
            driver.Get<AddressUpDown>("programStartAddressBox").Value = Math.Max(startAddress, 0);
            // eraseType is an index into the erase type list as ordered on the form; the overwrite
            // test uses 2, the others 0 or 1.
            driver.Get<ComboBox>("eraseTypeBox").SelectedIndex = eraseType;
            driver.Click("programButton_Click");
        }

        private static byte[] Read(SimulatedCable cable, int address, int length)
        {
            // Takes the bytes straight from the simulated chip, so the checks see what was stored
            // rather than what the form's own verify reported.
            return cable.Flash.Skip(address).Take(length).ToArray();
        }

        [Fact]
        public void StartListsTheConnectedCables()
        {
            FormDriver.Run(() =>
            {
                Plug("XC3S250E", "W25X40");
                using (FormDriver driver = new FormDriver())
                {
                    // SIM001 is how the simulated cable appears in the list, and with one entry
                    // present connect is enabled.
                    Assert.Equal(new object[] { "SIM001" }, driver.Get<ToolStripComboBox>("devCableBox").Items.Cast<object>());
                    Assert.True(driver.Get<ToolStripButton>("connectButton").Enabled);
                }
                // With no cable current, a newly built form finds an empty list and keeps connect
                // disabled.
                SimulatedCable.Current = null;
                using (FormDriver driver = new FormDriver())
                {
                    Assert.Empty(driver.Get<ToolStripComboBox>("devCableBox").Items);
                    Assert.False(driver.Get<ToolStripButton>("connectButton").Enabled);
                }
            });
        }

        [Fact]
        public void ConnectShowsTheBoardAndTheFLASH()
        {
            FormDriver.Run(() =>
            {
                Plug("XC6SLX9", "AT25DF321A");
                using (FormDriver driver = Connect())
                {
                    Assert.Equal("LOGSYS-BLOXES Spartan-6 FPGA Board", driver.Info(0));
                    Assert.Equal("0x24001093", driver.Info(1));
                    Assert.Equal("Atmel AT25DF321A", driver.Info(3));
                    Assert.Equal("0x1F 0x47 0x01", driver.Info(4));
                    Assert.Equal("32 Mbit", driver.Info(5));
                    // The FLASH's 4096-byte erase block becomes the step of the low address box,
                    // and the high box shows the end of the first block, 0 + 0x1000 - 1 = 0xFFF.
                    Assert.Equal(4096L, driver.Get<AddressUpDown>("eraseLowAddressBox").Increment);
                    Assert.Equal(0xFFFL, driver.Get<AddressUpDown>("eraseHighAddressBox").Value);
                    Assert.True(driver.Get<Button>("unprotectButton").Enabled);
                    Assert.True(driver.Get<ToolStripButton>("disconnectButton").Enabled);
                    // No message was raised while connecting.
                    Assert.Empty(driver.Messages);
                }
            });
        }

        [Fact]
        public void ConnectToAnUnpoweredBoardWithoutSwitchingOnReportsAnUnknownBoard()
        {
            FormDriver.Run(() =>
            {
                SimulatedCable.Current = new SimulatedCable("EP3C10", "W25X40", false);
                using (FormDriver driver = new FormDriver())
                {
                    // Declines switching on the board's power, so the form cannot identify the
                    // board and reports the error checked below.
                    driver.Answer = DialogResult.No;
                    driver.Click("connectButton_Click");

                    Assert.Equal("Not connected", driver.Status);
                    Assert.Equal("Error: Unknown FPGA board or the power supply is off.", driver.Messages.Last());
                    // The form keeps no cable object after the failed connect, and connect stays
                    // enabled for another try.
                    Assert.Null(driver.Get<LogsysUSBDevice>("logsysDevCable"));
                    Assert.True(driver.Get<ToolStripButton>("connectButton").Enabled);
                }
            });
        }

        [Fact]
        public void DisconnectSwitchesOffThePowerItSwitchedOnAndCableRemovalCloses()
        {
            FormDriver.Run(() =>
            {
                SimulatedCable cable = new SimulatedCable("ECP2-12", "W25X16", false);
                SimulatedCable.Current = cable;
                using (FormDriver driver = new FormDriver())
                {
                    // Accepts switching on the power, which the cable then reports through
                    // PowerOutputOn.
                    driver.Answer = DialogResult.Yes;
                    driver.Click("connectButton_Click");
                    Assert.Equal("Connected", driver.Status);
                    Assert.Equal("LOGSYS-BLOXES ECP2-12 FPGA Board", driver.Info(0));
                    Assert.True(cable.PowerOutputOn);

                    // Because the form switched the power on, disconnecting is expected to switch
                    // it off again and clear the info rows.
                    driver.Click("disconnectButton_Click");
                    Assert.Equal("Not connected", driver.Status);
                    Assert.Equal("-", driver.Info(0));
                    Assert.False(cable.PowerOutputOn);
                    Assert.True(driver.Get<ToolStripButton>("connectButton").Enabled);

                    driver.Click("connectButton_Click");
                    Assert.Equal("Connected", driver.Status);
                    // Refreshing the device list while connected must keep the same cable
                    // selected.
                    driver.Get<LogsysUSBDeviceList>("logsysDevCableList").Refresh();
                    Assert.Equal("SIM001", driver.Get<ToolStripComboBox>("devCableBox").SelectedItem);
                    // Replug makes the cable leave and return; the test waits for the form's
                    // worker before checking that the form disconnected and cleared the FLASH
                    // info.
                    SimulatedCable.Replug();
                    driver.WaitForWorker();
                    Assert.Equal("Not connected", driver.Status);
                    Assert.Equal("-", driver.Info(3));
                    Assert.True(driver.Get<ToolStripButton>("connectButton").Enabled);
                }
            });
        }

        [Fact]
        public void ChipEraseAndBlockEraseOfAnAlignedRange()
        {
            FormDriver.Run(() =>
            {
                SimulatedCable cable = Plug("XC3S250E", "W25X40");
                // The FLASH is zeroed first, so every byte an erase touched reads 0xFF and every
                // untouched one stays 0.
                Array.Clear(cable.Flash, 0, cable.Flash.Length);
                using (FormDriver driver = Connect())
                {
                    driver.Get<RadioButton>("chipEraseButton").Checked = true;
                    driver.Click("eraseButton_Click");
                    Assert.All(cable.Flash, b => Assert.Equal(0xFF, b));

                    Array.Clear(cable.Flash, 0, cable.Flash.Length);
                    driver.Get<RadioButton>("blockEraseButton").Checked = true;
                    // 0x3123 snaps down to the 4 KB block start 0x3000, and a size of 5 rounds up
                    // to 8, the next multiple of 4. The size counts KB: 0x3000 + 8 * 1024 - 1 =
                    // 0x4FFF.
                    driver.Get<AddressUpDown>("eraseLowAddressBox").Value = 0x3123;
                    driver.Get<NumericUpDown>("eraseSizeBox").Value = 5;
                    Assert.Equal(0x3000L, driver.Get<AddressUpDown>("eraseLowAddressBox").Value);
                    Assert.Equal(8m, driver.Get<NumericUpDown>("eraseSizeBox").Value);
                    Assert.Equal(0x4FFFL, driver.Get<AddressUpDown>("eraseHighAddressBox").Value);
                    driver.Click("eraseButton_Click");

                    Assert.Equal("Connected", driver.Status);
                    // The bytes just below and just above the range stay 0, so the erase did not
                    // spill into neighbouring blocks.
                    Assert.Equal(0, cable.Flash[0x2FFF]);
                    Assert.All(Read(cable, 0x3000, 0x2000), b => Assert.Equal(0xFF, b));
                    Assert.Equal(0, cable.Flash[0x5000]);

                    // From 0x7F000 only 0x80000 - 0x7F000 = 0x1000 bytes, 4 KB, remain before this
                    // chip's end at 0x80000, so the size maximum drops to 4.
                    driver.Get<AddressUpDown>("eraseLowAddressBox").Value = 0x7F000;
                    Assert.Equal(4m, driver.Get<NumericUpDown>("eraseSizeBox").Maximum);
                }
            });
        }

        [Fact]
        public void ClearSectorProtectionUnprotectsEverySector()
        {
            FormDriver.Run(() =>
            {
                SimulatedCable cable = Plug("XC3S250E", "AT25DF321A");
                using (FormDriver driver = Connect())
                {
                    // The chip starts with the sector at 0x3F0000, its last 64 KB sector,
                    // protected.
                    Assert.True(cable.IsSectorProtected(0x3F0000));
                    driver.Click("unprotectButton_Click");

                    Assert.Equal("Connected", driver.Status);
                    // 64 sectors of 64 KB (sector << 16) cover the whole 4 MB, which matches the
                    // 32 Mbit the form reports for this chip.
                    Assert.All(Enumerable.Range(0, 64), sector => Assert.False(cable.IsSectorProtected(sector << 16)));
                }
            });
        }

        [Fact]
        public void ProgramARawFileAtAStartAddressAndVerify()
        {
            FormDriver.Run(() =>
            {
                SimulatedCable cable = Plug("EP3C10", "AT25DF321A");
                byte[] data = Pattern(1000, 1);
                using (FormDriver driver = Connect())
                {
                    // Erase type 1 with start address 0x1234; the byte at 0x1233 must still read
                    // 0xFF, so nothing was written below the start.
                    Program(driver, TempFile(".rbf", data), 0x1234, 1);

                    Assert.Empty(driver.Messages);
                    Assert.Equal(data, Read(cable, 0x1234, data.Length));
                    Assert.Equal(0xFF, cable.Flash[0x1233]);
                }

                cable = Plug("EP3C10", "W25X40");
                using (FormDriver driver = Connect())
                {
                    // Only 0x80000 - 0x7FF00 = 256 bytes fit before the end of this chip. Only
                    // those are compared, and no message is expected for the rest of the file.
                    Program(driver, TempFile(".rbf", data), 0x7FF00, 1);

                    Assert.Empty(driver.Messages);
                    Assert.Equal(data.Take(256), Read(cable, 0x7FF00, 256));
                }
            });
        }

        [Fact]
        public void ProgramABitFileFromTheDummyWordBeforeItsSyncWord()
        {
            FormDriver.Run(() =>
            {
                SimulatedCable cable = Plug("XC3S250E", "W25X16");
                // Programming is expected to start at offset 7, the four 0xFF bytes in front of
                // 0xAA 0x99 0x55 0x66. The seven bytes before them are not written, and the data
                // goes to address 0.
                byte[] header = { 0x00, 0x09, 0x0F, 0xF0, 0x61, 0x00, 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0xAA, 0x99, 0x55, 0x66 };
                byte[] data = header.Concat(Pattern(600, 2)).ToArray();
                using (FormDriver driver = Connect())
                {
                    Program(driver, TempFile(".bit", data), -1, 0);

                    Assert.Empty(driver.Messages);
                    Assert.Equal(data.Skip(7).ToArray(), Read(cable, 0, data.Length - 7));
                }
            });
        }

        [Fact]
        public void ProgramAnIntelHEXFile()
        {
            FormDriver.Run(() =>
            {
                SimulatedCable cable = Plug("XC3S250E", "W25X40");
                // Intel HEX records: 4 data bytes at 0x0100, then an extended linear address
                // record setting the upper address half to 0x0002. After that come 2 bytes at
                // 0xFFFE, which therefore land at 0x2FFFE, and finally the end-of-file record.
                string path = HEXFileTests.Write(
                    HEXFileTests.Record("04010000A1A2A3A4"),
                    HEXFileTests.Record("020000040002"),
                    HEXFileTests.Record("02FFFE00B1B2"),
                    HEXFileTests.Record("00000001"));
                using (FormDriver driver = Connect())
                {
                    Program(driver, path, -1, 1);

                    Assert.Empty(driver.Messages);
                    Assert.Equal(new byte[] { 0xA1, 0xA2, 0xA3, 0xA4 }, Read(cable, 0x100, 4));
                    Assert.Equal(new byte[] { 0xB1, 0xB2 }, Read(cable, 0x2FFFE, 2));

                    // Upper half 0x0007 puts offset 0xFFFE at 0x7FFFE. The record holds four bytes
                    // but only two fit before the chip's end at 0x80000, so only those are
                    // checked.
                    Program(driver, HEXFileTests.Write(
                        HEXFileTests.Record("020000040007"),
                        HEXFileTests.Record("04FFFE00C1C2C3C4"),
                        HEXFileTests.Record("00000001")), -1, 1);

                    Assert.Empty(driver.Messages);
                    Assert.Equal(new byte[] { 0xC1, 0xC2 }, Read(cable, 0x7FFFE, 2));
                }
            });
        }

        [Fact]
        public void OverwriteUsedBlocksKeepsTheBytesAroundTheFile()
        {
            FormDriver.Run(() =>
            {
                SimulatedCable cable = Plug("XC3S250E", "W25X40");
                // The old data fills 0x1000 to 0x3FFF, three 4 KB blocks.
                byte[] old = Pattern(0x3000, 3);
                Array.Copy(old, 0, cable.Flash, 0x1000, old.Length);
                byte[] data = Pattern(100, 4);
                using (FormDriver driver = Connect())
                {
                    // 100 bytes (0x64) at 0x1800 end at 0x1864. With erase type 2, the 0x800 old
                    // bytes before them and the old bytes after them must survive in the rewritten
                    // blocks.
                    Program(driver, TempFile(".bin", data), 0x1800, 2);

                    Assert.Empty(driver.Messages);
                    Assert.Equal(old.Take(0x800), Read(cable, 0x1000, 0x800));
                    Assert.Equal(data, Read(cable, 0x1800, 100));
                    Assert.Equal(old.Skip(0x864), Read(cable, 0x1864, 0x3000 - 0x864));
                }
            });
        }

        [Fact]
        public void SwapBitsReversesTheBitsOfEveryByte()
        {
            FormDriver.Run(() =>
            {
                SimulatedCable cable = Plug("EP3C10", "W25X40");
                using (FormDriver driver = Connect())
                {
                    // Each byte is reversed bit by bit: 0x01 and 0x80 swap, 0x12 (00010010)
                    // becomes 0x48 (01001000), and 0xF0 becomes 0x0F.
                    driver.Get<CheckBox>("swapBitsCheckBox").Checked = true;
                    Program(driver, TempFile(".rbf", new byte[] { 0x01, 0x80, 0x12, 0xF0 }), -1, 0);

                    Assert.Empty(driver.Messages);
                    Assert.Equal(new byte[] { 0x80, 0x01, 0x48, 0x0F }, Read(cable, 0, 4));
                }
            });
        }

        [Fact]
        public void ChooseAFileWithTheBoardsFilterTicksSwapBitsForItsBitSwappedFiles()
        {
            FormDriver.Run(() =>
            {
                Plug("EP3C10", "W25X40");
                using (FormDriver driver = Connect())
                {
                    driver.FileName = TempFile(".rbf", new byte[1]);
                    driver.Click("openFileButton_Click");

                    // For the EP3C10 board the dialog's filter starts with .rbf files, and
                    // choosing one of those ticks swap bits and copies the name into the file box.
                    Assert.StartsWith("Binary configuration files (*.rbf)|*.rbf|", driver.Get<OpenFileDialog>("openFileDialog1").Filter);
                    Assert.Equal(driver.FileName, driver.Get<TextBox>("fileNameBox").Text);
                    Assert.True(driver.Get<CheckBox>("swapBitsCheckBox").Checked);
                }
            });
        }

        [Fact]
        public void AMissingFileIsReported()
        {
            FormDriver.Run(() =>
            {
                Plug("XC3S250E", "W25X40");
                using (FormDriver driver = Connect())
                {
                    // The file does not exist, so exactly one error message is expected, and the
                    // form must stay connected with its tabs enabled again.
                    Program(driver, "/nonexistent/file.bin", -1, 1);

                    Assert.Equal(new[] { "Error: The specified configuration file doesn't exist." }, driver.Messages);
                    Assert.Equal("Connected", driver.Status);
                    Assert.True(driver.Get<TabControl>("tabControl1").Enabled);
                }
            });
        }

        [Fact]
        public void AddressUpDownTakesTypedHexAndClampsToItsRange()
        {
            FormDriver.Run(() =>
            {
                using (Form form = new Form())
                {
                    AddressUpDown box = new AddressUpDown();
                    form.Controls.Add(box);
                    form.Show();
                    // The text is zero-padded to six digits, as "001A2B" shows.
                    box.NumberOfDigits = 6;
                    box.Maximum = 0x7FFFF;
                    box.Minimum = 0x10;
                    box.Increment = 0x40000;
                    int changes = 0;
                    // Counts ValueChanged events; four are expected, one for each value change
                    // below.
                    box.ValueChanged += (s, e) => changes++;

                    box.Text = "1a2B";
                    // OnLeave is protected, so it is called through reflection to make the box
                    // parse the typed text, which is read as hex in either letter case.
                    typeof(Control).GetMethod("OnLeave", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
                    Assert.Equal(0x1A2BL, box.Value);
                    Assert.Equal("001A2B", box.Text);

                    // 0x1A2B + 0x40000 = 0x41A2B, then + 0x40000 = 0x81A2B, which is above 0x7FFFF
                    // and is clamped to it.
                    box.UpButton();
                    box.UpButton();
                    Assert.Equal(0x7FFFFL, box.Value);
                    // 0xF is below the minimum 0x10 and is clamped up to it.
                    box.Text = "F";
                    typeof(Control).GetMethod("OnLeave", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
                    Assert.Equal(0x10L, box.Value);
                    Assert.Equal(4, changes);
                }
            });
        }
    }
}
