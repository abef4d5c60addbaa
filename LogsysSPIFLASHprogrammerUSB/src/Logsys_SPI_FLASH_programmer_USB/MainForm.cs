/*
 * Configures the FPGA on a board attached to a USB development cable over JTAG, then erases,
 * unprotects, programs and verifies the SPI FLASH behind it. UI event handlers only copy settings
 * into fields and start a background thread for each long operation: OpenThreadProc,
 * EraseThreadProc, UnprotectThreadProc or ProgrammerThreadProc. Those threads reach controls only
 * through the Set/Enable/Show helpers, which marshal to the UI thread with Invoke. Connecting must
 * come first, because OpenThreadProc ends in CheckFLASH, which fills the size, timing and
 * block-size fields that every later operation reads. All SPI traffic goes through
 * SendSPIFlashCommand on the shared endpoints and transfer objects.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;

using LogsysUSB;
using Utils.PnPMessage;
using Utils.HEXFile;
using JTAG;
using JTAG.SVF;
using LogsysDevCable;

namespace BelroRo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Passed to both the device list and each opened LogsysUSBDevice; the constructor
        /// registers the cable interface GUID on it before the list is built.
        /// </summary>
        private PnPMessageHandler pnpMsgHandler;
        private LogsysUSBDeviceList logsysDevCableList;
        private Guid logsysDevCableGuid = new Guid("{5EC78E73-AFDC-465F-B4EC-301E00C42EE8}");
        /// <summary>
        /// Null whenever no cable is open. CloseDevice and the OpenThreadProc error path reset it,
        /// and UpdateLogsysDevCableList uses it to decide between selecting the first entry and
        /// reselecting the open cable.
        /// </summary>
        private LogsysUSBDevice logsysDevCable;
        /// <summary>
        /// Set in connectButton_Click from the opened cable. ep0 carries the vendor control
        /// requests, ep1 (address 0x01, OUT) the SPI header and command bytes, and ep2 (address
        /// 0x82, IN) the bytes read back.
        /// </summary>
        private LogsysUSBControlEndpoint ep0;
        private LogsysUSBBulkEndpoint ep1;
        private LogsysUSBBulkEndpoint ep2;
        /// <summary>
        /// Reusable transfer descriptors. Both SendSPIFlashCommand overloads use ep1Transfer and
        /// ep2Transfer, so two SPI commands must never be in flight at the same time.
        /// </summary>
        private LogsysUSBTransfer ep0Transfer = new LogsysUSBTransfer();
        private LogsysUSBTransfer ep1Transfer = new LogsysUSBTransfer();
        private LogsysUSBTransfer ep2Transfer = new LogsysUSBTransfer();
        /// <summary>
        /// Short cable name that was selected in devCableBox when the connection was made. Used to
        /// reselect that entry after the device list changes while connected.
        /// </summary>
        private string openedDevCableName = "";
        /// <summary>
        /// Last worker thread started. CloseDevice aborts it if it is still alive before it tears
        /// down the connection.
        /// </summary>
        private Thread currentThread;

        /// <summary>
        /// FLASH capacity in KByte as set by CheckFLASH, for example 512 for the 4 Mbit part. Byte
        /// addresses therefore run from 0 to spiFLASHSize * 1024 - 1.
        /// </summary>
        private int spiFLASHSize;
        private int writeStatusRegisterTime;
        /// <summary>
        /// Page program time in milliseconds. The programming loop sleeps pageProgramTime / 2
        /// between status reads, so 2 ms gives 1 ms polls and 4 ms gives 2 ms polls.
        /// </summary>
        private int pageProgramTime;
        
        /// <summary>
        /// Erase times in milliseconds used as polling budgets by BlockErase and ChipErase. Each
        /// poll sleeps a quarter of the time and at most 12 sleeps happen, which allows three times
        /// the listed time.
        /// </summary>
        private int erase4KByteTime;
        private int erase64KByteTime;
        private int chipEraseTime;
        
        /// <summary>
        /// Status-register bit that reads 1 while the FLASH is busy. Every polling loop presets its
        /// status byte with this mask so that it sleeps and reads at least once.
        /// </summary>
        private int busyBitMask;

        /// <summary>
        /// 0 is chip erase, 1 is block erase (of the chosen range or of the used blocks), and 2 is
        /// overwrite of the used blocks (read back, erase, rewrite). It is set from the UI before a
        /// worker starts.
        /// </summary>
        private int eraseMode;
        /// <summary>
        /// Inclusive byte range for EraseThreadProc, copied from the address boxes by
        /// eraseButton_Click.
        /// </summary>
        private int eraseLowAddress;
        private int eraseHighAddress;

        /// <summary>
        /// Programming parameters captured by programButton_Click, so ProgrammerThreadProc never
        /// reads the controls from its own thread.
        /// </summary>
        private string configurationFileName;
        private int configurationStartAddress;
        private bool swapBitsInBytes;
        /// <summary>
        /// Set only in the CheckFLASH branch for the part that needs sector unprotection.
        /// UnprotectSectors returns at once while this flag is false.
        /// </summary>
        private bool unprotectSectors;

        /// <summary>
        /// Records whether OpenSPI succeeded, so CloseSPI sends its close request only after a
        /// successful open.
        /// </summary>
        private bool isSPIOpened;
        /// <summary>
        /// True when the user agreed in connectButton_Click to switch on power. Each disconnect
        /// path then calls PowerOff.
        /// </summary>
        private bool switchPowerOn;
        /// <summary>
        /// Holds the clkFrequencyBox index, not a frequency. OpenThreadProc turns it into the
        /// divider value sent to the cable.
        /// </summary>
        private int spiClkFrequency;
        
        /// <summary>
        /// Smallest erase unit in bytes. It stays 64 KByte until CheckFLASH sets it per device. It
        /// must be a power of two, because addresses are aligned with &amp; ~(size - 1) and | (size
        /// - 1).
        /// </summary>
        private int minErasableBlockSize = 64 * 1024;
        /// <summary>
        /// Defaults only until programButton_Click copies the checkbox states.
        /// </summary>
        private bool eraseFLASH = true;
        private bool verifyFLASH = true;

        /// <summary>
        /// Delegate types that match the helper methods below, so each helper can pass itself to
        /// Invoke when called off the UI thread.
        /// </summary>
        private delegate void SetControlTextDelegate(Control item, string text);
        private delegate void EnableControlDelegate(Control item, bool enable);
        private delegate void EnableToolStripItemDelegate(ToolStripItem item, bool enable);
        private delegate void ShowToolStripItemDelegate(ToolStripItem item, bool visible);
        private delegate void SetToolStripItemTextDelegate(ToolStripItem item, string text);
        private delegate void SetProgressBarStyleDelegate(ToolStripProgressBar item, ProgressBarStyle style);
        private delegate void SetProgressBarValueDelegate(ToolStripProgressBar item, int value);
        private delegate void SetInformationTextDelegate(int index, string text);
        private delegate void ShowMessageBoxDelegate(string msg, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);
        private delegate void SetNumericUpDownDelegate(NumericUpDown item, decimal value);
        private delegate void SetAddressUpDownDelegate(AddressUpDown item, long value);
        private delegate void SetComboBoxItemDelegate(ComboBox comboBox, int index, string text);

        /// <summary>
        /// Open-file dialog filter for the detected board, built by CheckFPGABoard. It stays null
        /// until a board has been recognised.
        /// </summary>
        private string filter;
        /// <summary>
        /// Lowercase extensions whose bytes need bit reversal on the connected board.
        /// openFileButton_Click ticks swapBitsCheckBox when the chosen file matches one of them.
        /// </summary>
        private List<string> bitSwapRequiredList = new List<string>();

        /// <summary>
        /// Sets the default selections, then registers the cable interface with the plug-and-play
        /// handler and builds the device list that feeds devCableBox.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            // Index 0 is 8 MHz and Chip erase. eraseTypeBox needs a selection, because
            // programButton_Click uses its index directly as eraseMode.
            clkFrequencyBox.SelectedIndex = 0;
            eraseTypeBox.SelectedIndex = 0;

            pnpMsgHandler = new PnPMessageHandler();
            pnpMsgHandler.RegisterInterface(logsysDevCableGuid);

            logsysDevCableList = new LogsysUSBDeviceList(pnpMsgHandler);
            logsysDevCableList.AddGuid(logsysDevCableGuid, false);
            // The handler is attached before Refresh, so a list change raised by the first refresh
            // already reaches UpdateLogsysDevCableList.
            logsysDevCableList.DeviceListChanged += new DeviceListChangedDelegate(LogsysDevCableListChangedEventHandler);
            logsysDevCableList.Refresh();
        }

        /// <summary>
        /// The address and size boxes only matter for block erase, so they are enabled exactly when
        /// Chip erase is not selected. The two radio buttons share a group box, so this single
        /// handler follows both of them.
        /// </summary>
        private void chipEraseButton_CheckedChanged(object sender, EventArgs e)
        {
            if (chipEraseButton.Checked)
            {
                eraseLowAddressBox.Enabled = false;
                eraseHighAddressBox.Enabled = false;
                eraseSizeBox.Enabled = false;
            }
            else
            {
                eraseLowAddressBox.Enabled = true;
                eraseHighAddressBox.Enabled = true;
                eraseSizeBox.Enabled = true;
            }
        }

        /// <summary>
        /// programButton_Click reads the start address box only when this box is checked, so the
        /// box is editable only then.
        /// </summary>
        private void startAddressCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            programStartAddressBox.Enabled = startAddressCheckBox.Checked;
        }

        /// <summary>
        /// ProgrammerThreadProc ignores eraseMode when erasing is off, so the erase type is
        /// disabled to match.
        /// </summary>
        private void eraseCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            eraseTypeBox.Enabled = eraseCheckBox.Checked;
        }

        /// <summary>
        /// Worker threads must not touch controls directly. Off the UI thread, this helper calls
        /// itself again through the control's Invoke, which runs synchronously on the UI thread,
        /// and that second call takes the else branch. The other Set, Show and Enable helpers
        /// follow the same pattern.
        /// </summary>
        private void EnableControl(Control item, bool enable)
        {
            if (item.InvokeRequired)
            {
                item.Invoke(new EnableControlDelegate(EnableControl), new object[] { item, enable });
            }
            else
            {
                item.Enabled = enable;
            }
        }

        private void SetControlText(Control item, string text)
        {
            if (item.InvokeRequired)
            {
                item.Invoke(new SetControlTextDelegate(SetControlText), new object[] { item, text });
            }
            else
            {
                item.Text = text;
            }
        }

        /// <summary>
        /// ToolStripItem is not a Control and has no InvokeRequired, so the owning ToolStrip or
        /// StatusStrip decides whether marshalling is needed.
        /// </summary>
        private void EnableToolStripItem(ToolStripItem item, bool enable)
        {
            if (item.Owner.InvokeRequired)
            {
                item.Owner.Invoke(new EnableToolStripItemDelegate(EnableToolStripItem), new object[] { item, enable });
            }
            else
            {
                item.Enabled = enable;
            }
        }

        private void ShowToolStripItem(ToolStripItem item, bool visible)
        {
            if (item.Owner.InvokeRequired)
            {
                item.Owner.Invoke(new ShowToolStripItemDelegate(ShowToolStripItem), new object[] { item, visible });
            }
            else
            {
                item.Visible = visible;
            }
        }

        private void SetToolStripItemText(ToolStripItem item, string text)
        {
            if (item.Owner.InvokeRequired)
            {
                item.Owner.Invoke(new SetToolStripItemTextDelegate(SetToolStripItemText), new object[] { item, text });
            }
            else
            {
                item.Text = text;
            }
        }

        private void SetProgressBarStyle(ToolStripProgressBar item, ProgressBarStyle style)
        {
            if (item.Owner.InvokeRequired)
            {
                item.Owner.Invoke(new SetProgressBarStyleDelegate(SetProgressBarStyle), new object[] { item, style });
            }
            else
            {
                item.Style = style;
            }
        }

        private void SetProgressBarValue(ToolStripProgressBar item, int value)
        {
            if (item.Owner.InvokeRequired)
            {
                item.Owner.Invoke(new SetProgressBarValueDelegate(SetProgressBarValue), new object[] { item, value });
            }
            else
            {
                item.Value = value;
            }
        }

        /// <summary>
        /// Writes the Value column of one informationView row. Rows 0 and 1 describe the board, row
        /// 2 is an empty spacer, and rows 3 to 5 describe the FLASH.
        /// </summary>
        private void SetInformationText(int index, string text)
        {
            if (informationView.InvokeRequired)
            {
                informationView.Invoke(new SetInformationTextDelegate(SetInformationText), new object[] { index, text });
            }
            else
            {
                informationView.Items[index].SubItems[1].Text = text;
            }
        }

        /// <summary>
        /// The box is owned by the form and shown on the UI thread. Because Invoke waits, the
        /// calling worker stays blocked until the user closes the box.
        /// </summary>
        private void ShowMessageBox(string msg, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ShowMessageBoxDelegate(ShowMessageBox), new object[] { msg, caption, buttons, icon });
            }
            else
            {
                MessageBox.Show(this, msg, caption, buttons, icon);
            }
        }

        /// <summary>
        /// Setting Value on a NumericUpDown raises ValueChanged when the value differs, so calls
        /// from CheckFLASH also run the erase-range handlers on the UI thread.
        /// </summary>
        private void SetNumericUpDownValue(NumericUpDown item, decimal value)
        {
            if (item.InvokeRequired)
            {
                item.Invoke(new SetNumericUpDownDelegate(SetNumericUpDownValue), new object[] { item, value });
            }
            else
            {
                item.Value = value;
            }
        }

        private void SetNumericUpDownMinimum(NumericUpDown item, decimal minimum)
        {
            if (item.InvokeRequired)
            {
                item.Invoke(new SetNumericUpDownDelegate(SetNumericUpDownMinimum), new object[] { item, minimum });
            }
            else
            {
                item.Minimum = minimum;
            }
        }

        private void SetNumericUpDownMaximum(NumericUpDown item, decimal maximum)
        {
            if (item.InvokeRequired)
            {
                item.Invoke(new SetNumericUpDownDelegate(SetNumericUpDownMaximum), new object[] { item, maximum });
            }
            else
            {
                item.Maximum = maximum;
            }
        }

        private void SetNumericUpDownIncrement(NumericUpDown item, decimal increment)
        {
            if (item.InvokeRequired)
            {
                item.Invoke(new SetNumericUpDownDelegate(SetNumericUpDownIncrement), new object[] { item, increment });
            }
            else
            {
                item.Increment = increment;
            }
        }

        private void SetAddressUpDownValue(AddressUpDown item, long value)
        {
            if (item.InvokeRequired)
            {
                item.Invoke(new SetAddressUpDownDelegate(SetAddressUpDownValue), new object[] { item, value });
            }
            else
            {
                item.Value = value;
            }
        }

        private void SetAddressUpDownMinimum(AddressUpDown item, long minimum)
        {
            if (item.InvokeRequired)
            {
                item.Invoke(new SetAddressUpDownDelegate(SetAddressUpDownMinimum), new object[] { item, minimum });
            }
            else
            {
                item.Minimum = minimum;
            }
        }

        private void SetAddressUpDownMaximum(AddressUpDown item, long maximum)
        {
            if (item.InvokeRequired)
            {
                item.Invoke(new SetAddressUpDownDelegate(SetAddressUpDownMaximum), new object[] { item, maximum });
            }
            else
            {
                item.Maximum = maximum;
            }
        }

        private void SetAddressUpDownIncrement(AddressUpDown item, long increment)
        {
            if (item.InvokeRequired)
            {
                item.Invoke(new SetAddressUpDownDelegate(SetAddressUpDownIncrement), new object[] { item, increment });
            }
            else
            {
                item.Increment = increment;
            }
        }

        /// <summary>
        /// Changes an item's text by removing and reinserting it. It then selects index 0 so
        /// eraseTypeBox always has a valid selection, for example after 'Erase used 64-KByte
        /// blocks' becomes 'Erase used 4-KByte blocks'.
        /// </summary>
        private void SetComboBoxItem(ComboBox comboBox, int index, string text)
        {
            if (comboBox.InvokeRequired)
            {
                comboBox.Invoke(new SetComboBoxItemDelegate(SetComboBoxItem), new object[] { comboBox, index, text });
            }
            else
            {
                comboBox.Items.RemoveAt(index);
                comboBox.Items.Insert(index, text);
                comboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Keeps the low address on a block boundary. With 4 KByte blocks, 0x1234 is masked to
        /// 0x1000 and written back. An already aligned value instead updates the high-address
        /// minimum, the size maximum and the size.
        /// </summary>
        private void eraseLowAddressBox_ValueChanged(object sender, EventArgs e)
        {
            int address = (int)eraseLowAddressBox.Value;

            // An address starts a block only when its bits below the block size are zero.
            if ((address & (minErasableBlockSize - 1)) != 0)
            {
                // Align to the start of an erasable block
                address &= ~(minErasableBlockSize - 1);
                if (address > (int)eraseLowAddressBox.Maximum)
                {
                    address = (int)eraseLowAddressBox.Maximum;
                }
                eraseLowAddressBox.Value = address;
            }
            else
            {
                // The end must lie at least one block after the start. For example, low 0x10000
                // with 4 KByte blocks gives a minimum end of 0x10FFF.
                eraseHighAddressBox.Minimum = eraseLowAddressBox.Value + (minErasableBlockSize - 1);
                // Largest size in KByte that fits between the low address and the chip end. A 512
                // KByte part with low 0x10000 allows (524288 - 65536) / 1024 = 448.
                eraseSizeBox.Maximum = (spiFLASHSize * 1024L - eraseLowAddressBox.Value) / 1024;
                // Range length in KByte; the high address is inclusive, hence the + 1. Assigning a
                // different size raises eraseSizeBox_ValueChanged, which then rechecks the high
                // address.
                decimal size = (eraseHighAddressBox.Value - eraseLowAddressBox.Value + 1) / 1024;
                if (eraseSizeBox.Value != size)
                {
                    eraseSizeBox.Value = size;
                }
            }
        }

        /// <summary>
        /// Keeps the high address on the last byte of a block. With 4 KByte blocks, 0x12000 becomes
        /// 0x12FFF by setting the low 12 bits, capped at the box maximum. An aligned value only
        /// recomputes the size in KByte.
        /// </summary>
        private void eraseHighAddressBox_ValueChanged(object sender, EventArgs e)
        {
            int address = (int)eraseHighAddressBox.Value;

            if ((address & (minErasableBlockSize - 1)) != (minErasableBlockSize - 1))
            {
                // Align to the end of an erasable block
                address |= minErasableBlockSize - 1;
                if (address > (int)eraseHighAddressBox.Maximum)
                {
                    address = (int)eraseHighAddressBox.Maximum;
                }
                eraseHighAddressBox.Value = address;
            }
            else
            {
                decimal size = (eraseHighAddressBox.Value - eraseLowAddressBox.Value + 1) / 1024;
                if (eraseSizeBox.Value != size)
                {
                    eraseSizeBox.Value = size;
                }
            }
        }

        /// <summary>
        /// Keeps the size a whole number of blocks and moves the high address to match. With 64
        /// KByte blocks, a size of 100 rounds up to (100 + 63) / 64 * 64 = 128, capped at the box
        /// maximum. An aligned size sets the high address to low + size * 1024 - 1.
        /// </summary>
        private void eraseSizeBox_ValueChanged(object sender, EventArgs e)
        {
            long size = (long)eraseSizeBox.Value;
            // Computed from the unrounded size, but only the aligned branch uses it.
            long highAddress = eraseLowAddressBox.Value + size * 1024 - 1;

            // The size is in KByte, so the block size is converted to KByte before masking.
            if ((size & (minErasableBlockSize / 1024 - 1)) != 0)
            {
                // Round up to a multiple of the erasable block size
                size = (size + (minErasableBlockSize / 1024 - 1)) / (minErasableBlockSize / 1024);
                size *= minErasableBlockSize / 1024;
                if (size > (long)eraseSizeBox.Maximum)
                {
                    size = (long)eraseSizeBox.Maximum;
                }
                eraseSizeBox.Value = size;
            }
            else
            {
                if (eraseHighAddressBox.Value != highAddress)
                {
                    eraseHighAddressBox.Value = highAddress;
                }
            }
        }

        /// <summary>
        /// Reads the three-byte JEDEC ID and compares it exactly with each supported part. A match
        /// fills the information rows and the size, timing, block-size and busy-mask fields. An
        /// unmatched ID throws, which makes OpenThreadProc disconnect. Afterwards the erase labels
        /// are rewritten and the address and size boxes are re-ranged for the detected chip.
        /// </summary>
        private void CheckFLASH()
        {
            byte[] wrData;
            byte[] rdData;
            string deviceID;

            wrData = new byte[3];
            rdData = new byte[3];
            // The three zero write bytes only clock the ID out; rdData receives the three bytes
            // that follow the command byte.
            SendSPIFlashCommand(SpiFLASHCommand.ReadJedecID, wrData, rdData);
            deviceID = "0x" + rdData[0].ToString("X2") + " 0x" + rdData[1].ToString("X2") + " 0x" + rdData[2].ToString("X2");

            if ((rdData[0] == 0xEF) && (rdData[1] == 0x30) && (rdData[2] == 0x13))
            {
                SetInformationText(3, "Winbond W25X40");
                SetInformationText(4, deviceID);
                SetInformationText(5, "4 Mbit");
                EnableControl(unprotectButton, false);

                spiFLASHSize = 512;
                writeStatusRegisterTime = 10;
                pageProgramTime = 2;
                erase4KByteTime = 150;
                erase64KByteTime = 1000;
                chipEraseTime = 15000;
                // This part can erase 4 KByte sectors, so block erase and the address boxes step
                // by 4 KByte.
                minErasableBlockSize = 4 * 1024;
                busyBitMask = 0x01;
            }
            else if ((rdData[0] == 0xEF) && (rdData[1] == 0x20) && (rdData[2] == 0x15))
            {
                SetInformationText(3, "Winbond W25P16");
                SetInformationText(4, deviceID);
                SetInformationText(5, "16 Mbit");
                EnableControl(unprotectButton, false);

                spiFLASHSize = 2048;
                writeStatusRegisterTime = 10;
                pageProgramTime = 2;
                erase4KByteTime = 150;
                erase64KByteTime = 1000;
                chipEraseTime = 15000;
                // This part is set up with 64 KByte erase units only, so BlockErase always issues
                // 64 KByte erases for it.
                minErasableBlockSize = 64 * 1024;
                busyBitMask = 0x01;
            }
            else if ((rdData[0] == 0xEF) && (rdData[1] == 0x30) && (rdData[2] == 0x15))
            {
                SetInformationText(3, "Winbond W25X16");
                SetInformationText(4, deviceID);
                SetInformationText(5, "16 Mbit");
                EnableControl(unprotectButton, false);

                spiFLASHSize = 2048;
                writeStatusRegisterTime = 10;
                pageProgramTime = 2;
                erase4KByteTime = 150;
                erase64KByteTime = 1000;
                chipEraseTime = 15000;
                minErasableBlockSize = 4 * 1024;
                busyBitMask = 0x01;
            }
            else if ((rdData[0] == 0xEF) && (rdData[1] == 0x40) && (rdData[2] == 0x17))
            {
                SetInformationText(3, "Winbond W25X64");
                SetInformationText(4, deviceID);
                SetInformationText(5, "64 Mbit");
                EnableControl(unprotectButton, false);

                spiFLASHSize = 8192;
                writeStatusRegisterTime = 15;
                pageProgramTime = 4;
                erase4KByteTime = 150;
                erase64KByteTime = 1000;
                chipEraseTime = 30000;
                minErasableBlockSize = 4 * 1024;
                busyBitMask = 0x01;
            }
            else if ((rdData[0] == 0x1F) && (rdData[1] == 0x47) && (rdData[2] == 0x01))
            {
                SetInformationText(3, "Atmel AT25DF321A");
                SetInformationText(4, deviceID);
                SetInformationText(5, "32 Mbit");
                // This is the only branch that enables the unprotect button and sets
                // unprotectSectors, so erase and program runs unprotect first on this part.
                EnableControl(unprotectButton, true);
                unprotectSectors = true;

                spiFLASHSize = 4096;
                writeStatusRegisterTime = 15;
                pageProgramTime = 4;
                erase4KByteTime = 200;
                erase64KByteTime = 1000;
                chipEraseTime = 40000;
                minErasableBlockSize = 4 * 1024;
                busyBitMask = 0x01;
            }
            else
            {
                throw new Exception("Unknown SPI FLASH device.\r\nDevice ID: " + deviceID);
            }

            SetControlText(blockEraseButton, "Block erase (multiple of " + (minErasableBlockSize / 1024) + "-KByte sectors)");
            SetComboBoxItem(eraseTypeBox, 1, "Erase used " + (minErasableBlockSize / 1024) + "-KByte blocks");
            SetComboBoxItem(eraseTypeBox, 2, "Overwrite used " + (minErasableBlockSize / 1024) + "-KByte blocks");

            // Limits are set before values, because assigning a NumericUpDown Value outside
            // Minimum..Maximum throws. For a 512 KByte chip with 4 KByte blocks, the boxes become
            // 0..0x7FFFF with low 0, high 0xFFF and size 4.
            SetAddressUpDownMinimum(eraseLowAddressBox, 0);
            SetAddressUpDownMinimum(eraseHighAddressBox, minErasableBlockSize - 1);
            SetNumericUpDownMinimum(eraseSizeBox, minErasableBlockSize / 1024);
            SetAddressUpDownMinimum(programStartAddressBox, 0);
            SetAddressUpDownMaximum(eraseLowAddressBox, spiFLASHSize * 1024 - 1);
            SetAddressUpDownMaximum(eraseHighAddressBox, spiFLASHSize * 1024 - 1);
            SetNumericUpDownMaximum(eraseSizeBox, spiFLASHSize);
            SetAddressUpDownMaximum(programStartAddressBox, spiFLASHSize * 1024 - 1);
            SetAddressUpDownValue(eraseLowAddressBox, 0);
            SetAddressUpDownValue(eraseHighAddressBox, minErasableBlockSize - 1);
            SetNumericUpDownValue(eraseSizeBox, minErasableBlockSize / 1024);
            SetAddressUpDownValue(programStartAddressBox, 0);
            // Increments are set last, so each arrow click moves by a whole block, for example
            // 0x1000 with 4 KByte blocks.
            SetAddressUpDownIncrement(eraseLowAddressBox, minErasableBlockSize);
            SetAddressUpDownIncrement(eraseHighAddressBox, minErasableBlockSize);
            SetNumericUpDownIncrement(eraseSizeBox, minErasableBlockSize / 1024);
        }

        /// <summary>
        /// Opens the cable's SPI function with ubrr in wValue and mode in wIndex, using a one-byte
        /// vendor read. A failed transfer or a zero reply byte counts as refusal. On success it
        /// resets both bulk endpoints and sends a second vendor request before marking SPI as open.
        /// Any exception is reported as false.
        /// </summary>
        private bool OpenSPI(int ubrr, int mode, LogsysUSBTransfer transfer)
        {
            byte[] control;

            try
            {
                control = new byte[1];
                transfer.EndpointAddress = 0;
                transfer.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
                transfer.SetupPacket.RequestType = USBRequestType.Vendor;
                transfer.SetupPacket.Recipient = Recipient.Device;
                transfer.SetupPacket.bRequest = 0x20;
                transfer.SetupPacket.wValue = (ushort)(ubrr);
                transfer.SetupPacket.wIndex = (ushort)(mode);
                ep0.TransferData(control, 0, control.Length, transfer, 1000);
                if ((transfer.TransferState != USBTransferState.Success) || (control[0] == 0))
                {
                    isSPIOpened = false;
                    return (false);
                }
                Thread.Sleep(1);

                ep1.Reset();
                ep2.Reset();

                transfer.EndpointAddress = 0;
                transfer.SetupPacket.Direction = USBTransferDirection.HostToDevice;
                transfer.SetupPacket.RequestType = USBRequestType.Vendor;
                transfer.SetupPacket.Recipient = Recipient.Device;
                transfer.SetupPacket.bRequest = 0x22;
                transfer.SetupPacket.wValue = 0;
                transfer.SetupPacket.wIndex = 0;

                ep0.TransferData(null, 0, 0, transfer, 1000);
                isSPIOpened = true;

                return (true);
            }
            catch (Exception)
            {
                isSPIOpened = false;
                return (false);
            }
        }

        /// <summary>
        /// Does nothing unless OpenSPI succeeded. Errors are swallowed so that the disconnect paths
        /// continue to power-off and close.
        /// </summary>
        private void CloseSPI(LogsysUSBTransfer transfer)
        {
            if (!isSPIOpened)
            {
                return;
            }
            try
            {
                transfer.EndpointAddress = 0;
                transfer.SetupPacket.Direction = USBTransferDirection.HostToDevice;
                transfer.SetupPacket.RequestType = USBRequestType.Vendor;
                transfer.SetupPacket.Recipient = Recipient.Device;
                transfer.SetupPacket.bRequest = 0x21;
                transfer.SetupPacket.wValue = 0;
                transfer.SetupPacket.wIndex = 0;
                ep0.TransferData(null, 0, 0, transfer, 1000);

                isSPIOpened = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs one SPI transaction. A five-byte header on ep1 holds the little-endian count of
        /// command plus data bytes and a trailing 0x01. The command and wrData then go out on ep1
        /// while the same number of bytes is read on ep2. The first byte read, clocked during the
        /// command, is dropped and the rest fills rdData, so both arrays should have the same
        /// length. For ReadJedecID with three bytes each, the header is 04 00 00 00 01.
        /// </summary>
        private void SendSPIFlashCommand(SpiFLASHCommand command, byte[] wrData, byte[] rdData)
        {
            byte[] head;
            byte[] wrDataBuf;
            byte[] rdDataBuf;
            int transferSize;

            head = new byte[5];
            wrDataBuf = new byte[wrData.Length + 1];
            rdDataBuf = new byte[rdData.Length + 1];
            transferSize = wrDataBuf.Length;
            head[0] = (byte)((transferSize >> 0) & 0xFF);
            head[1] = (byte)((transferSize >> 8) & 0xFF);
            head[2] = (byte)((transferSize >> 16) & 0xFF);
            head[3] = (byte)((transferSize >> 24) & 0xFF);
            head[4] = 0x01;
            wrDataBuf[0] = (byte)command;
            // wrData is copied before any transfer starts, so a caller may pass one array as both
            // wrData and rdData, as the FLASH read-back and status polls do.
            Array.Copy(wrData, 0, wrDataBuf, 1, wrData.Length);

            ep1Transfer.EndpointAddress = 1;
            ep1.BeginTransfer(head, 0, head.Length, ep1Transfer);
            ep1Transfer.CompletionEvent.WaitOne();
            ep1.FinishTransfer(ep1Transfer);

            ep1Transfer.EndpointAddress = 1;
            ep2Transfer.EndpointAddress = 0x82;
            // Both transfers start before either is waited on, so the IN side can collect bytes
            // while the OUT side is still sending.
            ep1.BeginTransfer(wrDataBuf, 0, wrDataBuf.Length, ep1Transfer);
            ep2.BeginTransfer(rdDataBuf, 0, rdDataBuf.Length, ep2Transfer);
            ep1Transfer.CompletionEvent.WaitOne();
            ep2Transfer.CompletionEvent.WaitOne();
            ep1.FinishTransfer(ep1Transfer);
            ep2.FinishTransfer(ep2Transfer);

            Array.Copy(rdDataBuf, 1, rdData, 0, rdData.Length);
        }

        /// <summary>
        /// Sends a single command byte with no data, such as WriteEnable or ChipErase. The header
        /// announces one byte, and the one byte read back is discarded.
        /// </summary>
        private void SendSPIFlashCommand(SpiFLASHCommand command)
        {
            byte[] head;
            byte[] rdDataBuf;

            head = new byte[5];
            rdDataBuf = new byte[1];
            head[0] = 0x01;
            head[1] = 0x00;
            head[2] = 0x00;
            head[3] = 0x00;
            head[4] = 0x01;

            ep1Transfer.EndpointAddress = 1;
            ep1.BeginTransfer(head, 0, head.Length, ep1Transfer);
            ep1Transfer.CompletionEvent.WaitOne();
            ep1.FinishTransfer(ep1Transfer);

            // head is reused as the payload. Only its first byte is sent, because the length
            // passed is rdDataBuf.Length, which is 1.
            head[0] = (byte)command;
            ep1Transfer.EndpointAddress = 1;
            ep2Transfer.EndpointAddress = 0x82;
            ep1.BeginTransfer(head, 0, rdDataBuf.Length, ep1Transfer);
            ep2.BeginTransfer(rdDataBuf, 0, rdDataBuf.Length, ep2Transfer);
            ep1Transfer.CompletionEvent.WaitOne();
            ep2Transfer.CompletionEvent.WaitOne();
            ep1.FinishTransfer(ep1Transfer);
            ep2.FinishTransfer(ep2Transfer);
        }

        /// <summary>
        /// Worker for the unprotect button. The finally block restores the status bar and
        /// re-enables the tabs whether the run finished, failed or was aborted.
        /// </summary>
        private void UnprotectThreadProc()
        {
            try
            {
                UnprotectSectors();
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                ShowMessageBox("Error: " + e.Message, "LOGSYS SPI FLASH programmer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetProgressBarValue(progressBar, 0);
                SetProgressBarStyle(progressBar, ProgressBarStyle.Blocks);
                ShowToolStripItem(progressBar, false);
                SetToolStripItemText(msgLabel, "Connected");
                EnableControl(tabControl1, true);
            }
        }

        /// <summary>
        /// Sends WriteEnable and a sector-unprotect command for each 64 KByte sector address, for
        /// example 64 pairs for a 4096 KByte part, and updates the progress after each pair. The
        /// last update shows (sectorCount - 1) * 100 / sectorCount, which is 98 for 64 sectors,
        /// before the caller resets the bar.
        /// </summary>
        private void UnprotectSectors()
        {
            byte[] wrData, rdData;
            int sectorCount;
            int unprotectedSectors;
            int address;

            if (!unprotectSectors)
            {
                return;
            }

            SetToolStripItemText(msgLabel, "Unprotecting sectors...");
            ShowToolStripItem(progressBar, true);
            SetProgressBarValue(progressBar, 0);
            wrData = new byte[3];
            rdData = new byte[3];
            sectorCount = spiFLASHSize / 64;
            for (unprotectedSectors = 0; unprotectedSectors < sectorCount; unprotectedSectors++)
            {
                SendSPIFlashCommand(SpiFLASHCommand.WriteEnable);

                address = unprotectedSectors * 64 * 1024;
                // The address goes out as three bytes, most significant first, so 0x030000 is sent
                // as 03 00 00.
                wrData[0] = (byte)(address >> 16);
                wrData[1] = (byte)(address >> 8);
                wrData[2] = (byte)(address);
                SendSPIFlashCommand(SpiFLASHCommand.SectorUnprotect, wrData, rdData);

                Thread.Sleep(1);

                SetProgressBarValue(progressBar, unprotectedSectors * 100 / sectorCount);
            }
        }

        /// <summary>
        /// Worker for the erase button, using the eraseMode and address fields captured by
        /// eraseButton_Click. Chip erase shows a marquee because it has no measurable progress.
        /// Block erase reports bytes erased against the range length.
        /// </summary>
        private void EraseThreadProc()
        {
            try
            {
                // Unprotect sectors
                if (unprotectSectors)
                {
                    UnprotectSectors();
                }

                SetToolStripItemText(msgLabel, "Erasing FLASH...");
                ShowToolStripItem(progressBar, true);
                SetProgressBarValue(progressBar, 0);

                if (eraseMode == 0)
                {
                    // Chip erase
                    SetProgressBarStyle(progressBar, ProgressBarStyle.Marquee);
                    ChipErase();
                }
                else
                {
                    // Block erase
                    int bytesErased;
                    int eraseSize;

                    bytesErased = 0;
                    // The range is inclusive, so 0x0000..0x0FFF gives 4096 bytes.
                    eraseSize = eraseHighAddress - eraseLowAddress + 1;

                    SetProgressBarStyle(progressBar, ProgressBarStyle.Blocks);
                    BlockErase(eraseLowAddress, eraseHighAddress, ref bytesErased, eraseSize);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                ShowMessageBox("Error: " + e.Message, "LOGSYS SPI FLASH programmer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetProgressBarValue(progressBar, 0);
                SetProgressBarStyle(progressBar, ProgressBarStyle.Blocks);
                ShowToolStripItem(progressBar, false);
                SetToolStripItemText(msgLabel, "Connected");
                EnableControl(tabControl1, true);
            }
        }

        /// <summary>
        /// Starts a chip erase and polls the status register until the busy bit clears. Each poll
        /// sleeps chipEraseTime / 4, and the thirteenth attempt throws. With 15000 ms that allows
        /// 12 sleeps of 3750 ms, 45 s in total.
        /// </summary>
        private void ChipErase()
        {
            int eraseTimeout;
            byte[] rdData;
            byte[] statusRegister;

            eraseTimeout = 0;
            rdData = new byte[1];
            statusRegister = new byte[1];
            // Preset to the busy mask so that the loop always sleeps and reads the status at least
            // once.
            statusRegister[0] = (byte)busyBitMask;

            SendSPIFlashCommand(SpiFLASHCommand.WriteEnable);
            SendSPIFlashCommand(SpiFLASHCommand.ChipErase);
            while ((statusRegister[0] & busyBitMask) != 0)
            {
                eraseTimeout++;
                if (eraseTimeout > 12)
                {
                    throw new Exception("Erase timeout.");
                }
                Thread.Sleep(chipEraseTime / 4);
                SendSPIFlashCommand(SpiFLASHCommand.ReadStatusRegister, rdData, statusRegister);
            }
        }

        /// <summary>
        /// Erases every block touched by startAddress..endAddress after widening the range to block
        /// boundaries. Each erased size is added to bytesErased and reported against length. On
        /// parts with 4 KByte sectors, a 64 KByte erase is used whenever the address is 64 KByte
        /// aligned and the whole block fits. For 0xF000..0x21FFF this gives a 4 KByte erase at
        /// 0xF000, a 64 KByte erase at 0x10000, and 4 KByte erases at 0x20000 and 0x21000.
        /// </summary>
        private void BlockErase(int startAddress, int endAddress, ref int bytesErased, int length)
        {
            byte[] wrData;
            byte[] rdData;
            int address;
            int progress;
            int eraseTimeout;
            int delay;

            progress = 0;
            eraseTimeout = 0;
            delay = 0;
            wrData = new byte[3];
            rdData = new byte[3];

            address = startAddress & ~(minErasableBlockSize - 1);
            endAddress |= minErasableBlockSize - 1;
            // endAddress is now the last byte of a block, so the loop ends once address has
            // stepped past it.
            while (address < endAddress)
            {
                wrData[0] = (byte)(address >> 16);
                wrData[1] = (byte)(address >> 8);
                wrData[2] = (byte)(address);

                SendSPIFlashCommand(SpiFLASHCommand.WriteEnable);
                if (minErasableBlockSize == 64 * 1024)
                {
                    // Erase 64-KByte blocks
                    SendSPIFlashCommand(SpiFLASHCommand.Erase64KByte, wrData, rdData);
                    address += 65536;
                    bytesErased += 65536;
                    delay = erase64KByteTime;
                }
                else
                {
                    if (((address & 65535) == 0) && (address + 65535) <= endAddress)
                    {
                        // Erase 64-KByte blocks
                        SendSPIFlashCommand(SpiFLASHCommand.Erase64KByte, wrData, rdData);
                        address += 65536;
                        bytesErased += 65536;
                        delay = erase64KByteTime;
                    }
                    else
                    {
                        // Erase 4-KByte sectors
                        SendSPIFlashCommand(SpiFLASHCommand.Erase4Kbyte, wrData, rdData);
                        address += 4096;
                        bytesErased += 4096;
                        delay = erase4KByteTime;
                    }
                }

                // After widening, bytesErased can exceed length, so the percentage is capped at
                // 100.
                progress = bytesErased * 100 / length;
                if (progress > 100)
                {
                    progress = 100;
                }
                SetProgressBarValue(progressBar, progress);

                // Each erase gets its own polling budget of 12 sleeps of delay / 4, for example
                // 250 ms each for a 1000 ms 64 KByte erase.
                rdData[0] = (byte)busyBitMask;
                eraseTimeout = 0;
                while ((rdData[0] & busyBitMask) != 0)
                {
                    eraseTimeout++;
                    if (eraseTimeout > 12)
                    {
                        throw new Exception("Erase timeout.");
                    }
                    Thread.Sleep(delay / 4);
                    SendSPIFlashCommand(SpiFLASHCommand.ReadStatusRegister, wrData, rdData);
                }
            }
        }

        /// <summary>
        /// Reverses the bit order of each byte in the range in place, so 0x01 becomes 0x80 and 0xB0
        /// becomes 0x0D. It throws for a null buffer, a negative offset, a length below 1, or a
        /// range past the end of the buffer.
        /// </summary>
        private void SwapBits(byte[] data, int offset, int length)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (length < 1)
            {
                throw new ArgumentOutOfRangeException("length");
            }
            if (data.Length < (offset + length))
            {
                throw new ArgumentException("Data buffer is too small.");
            }

            for (int i = offset; i < offset + length; i++)
            {
                int b;
                int s;
                int bit;

                b = data[i]; // Reverse bits in bytes
                s = 0;
                bit = 1;
                // Takes bits from the top of b and places them into s from the bottom upwards.
                for (int j = 0; j < 8; j++)
                {
                    if ((b & 0x80) != 0)
                    {
                        s |= bit;
                    }
                    bit <<= 1;
                    b <<= 1;
                }
                data[i] = (byte)s;
            }
        }

        /// <summary>
        /// Programs the configuration file into the FLASH. It builds an image of the whole chip
        /// filled with 0xFF and flags the erase blocks and 256-byte pages that the file covers. In
        /// overwrite mode it reads the flagged blocks back first. It then loads the file into the
        /// image, unprotects and erases, writes each flagged page, and optionally verifies them.
        /// Data at or beyond the chip size is dropped.
        /// </summary>
        private void ProgrammerThreadProc()
        {
            byte[] fpgaDeviceData;
            // spiFLASHSize is in KByte, which holds four 256-byte pages each, so a 512 KByte part
            // has 2048 entries.
            bool[] pages = new bool[spiFLASHSize * 4]; // Page = 256 bytes
            // One flag per erase block, for example 512 / 4 = 128 flags for a 512 KByte part with
            // 4 KByte blocks.
            bool[] erasableBlocks = new bool[spiFLASHSize / (minErasableBlockSize / 1024)];
            bool isHEXFile = false;
            List<HEXRecord> hexRecords = null;
            int progress;
            byte[] statusRegister;
            byte[] wrDataBuf;
            byte[] rdData;
            int bytesErased;
            int writeTimeout;
            int bytesWritten;
            FileStream stream = null;
            int fileLen = 0;
            int userMemoryFLASHSize = spiFLASHSize * 1024;

            try
            {
                // Bytes the file does not supply stay 0xFF, and only pages flagged in pages are
                // ever written.
                fpgaDeviceData = new byte[spiFLASHSize * 1024];
                for (int i = 0; i < fpgaDeviceData.Length; i++)
                {
                    fpgaDeviceData[i] = 0xFF;
                }
                for (int i = 0; i < pages.Length; i++)
                {
                    pages[i] = false;
                }
                for (int i = 0; i < erasableBlocks.Length; i++)
                {
                    erasableBlocks[i] = false;
                }

                statusRegister = new byte[1];
                // Three address bytes plus one 256-byte page.
                wrDataBuf = new byte[259];
                rdData = new byte[259];

                FileInfo fileInfo = new FileInfo(configurationFileName);
                if (!fileInfo.Exists)
                {
                    throw new Exception("The specified configuration file doesn't exist.");
                }

                string ext = fileInfo.Extension;
                // Extensions are compared exactly as written, so only lowercase .hex, .hexout and
                // .mcs are parsed as HEX records. Any other file is read as raw bytes.
                if ((ext == ".hex") || (ext == ".hexout") || (ext == ".mcs"))
                {
                    isHEXFile = true;
                    hexRecords = HEXFile.Load(configurationFileName);
                    foreach (HEXRecord record in hexRecords)
                    {
                        // Mask for erasable blocks
                        int startPage = (configurationStartAddress + (int)record.startAddress) & ~(minErasableBlockSize - 1);
                        // Each record, shifted by the chosen start address, flags every block from
                        // its aligned start to its aligned end, stopping at the chip end.
                        int endPage = ((configurationStartAddress + (int)record.startAddress + record.dataSize - 1) | (minErasableBlockSize - 1));
                        if (startPage < userMemoryFLASHSize)
                        {
                            while ((startPage <= endPage) && (startPage < userMemoryFLASHSize))
                            {
                                erasableBlocks[startPage / minErasableBlockSize] = true;
                                startPage += minErasableBlockSize;
                            }
                        }

                        // Mask for programmable pages
                        startPage = (configurationStartAddress + (int)record.startAddress) & 0xFFFF00;
                        // The same for 256-byte pages. & 0xFFFF00 clears the low byte, so a record
                        // at 0x1F0 with 0x20 bytes flags the pages at 0x100 and 0x200.
                        endPage = ((configurationStartAddress + (int)record.startAddress + record.dataSize - 1) | 0xFF);
                        if (startPage < userMemoryFLASHSize)
                        {
                            while ((startPage <= endPage) && (startPage < userMemoryFLASHSize))
                            {
                                pages[startPage / 256] = true;
                                startPage += 256;
                            }
                        }
                    }
                }
                else
                {
                    stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
                    fileLen = (int)stream.Length;

                    // For .bit files the leading header is skipped. Bytes are shifted into
                    // readBuffer until the last four read equal the sync pattern, searching only
                    // the first 1024 bytes.
                    if (ext == ".bit")
                    {
                        uint readBuffer = 0;
                        for (int i = 0; i < 1024; i++)
                        {
                            readBuffer <<= 8;
                            // At end of file ReadByte returns -1, which shifts in 0xFF.
                            readBuffer |= ((uint)stream.ReadByte() & 0xFF);
                            if (readBuffer == 0xAA995566)
                            {
                                break;
                            }
                        }
                        if (readBuffer != 0xAA995566)
                        {
                            throw new Exception("Sync word not found in the BIT file.");
                        }
                        // Position is just past the sync word, so subtracting 8 keeps the four
                        // bytes before it. A sync word ending at offset 104 gives dummyLen 96, and
                        // the image then starts with file byte 96.
                        int dummyLen = (int)stream.Position - 8;
                        if (dummyLen < 0)
                        {
                            dummyLen = 0;
                        }
                        stream.Seek(dummyLen, SeekOrigin.Begin);
                        fileLen -= dummyLen;
                    }

                    // Mask for erasable blocks
                    int startPage = configurationStartAddress & ~(minErasableBlockSize - 1);
                    // A raw file occupies one contiguous range, so the block and page masks come
                    // from the start address and file length alone.
                    int endPage = ((configurationStartAddress + fileLen - 1) | (minErasableBlockSize - 1));
                    if (startPage < userMemoryFLASHSize)
                    {
                        while ((startPage <= endPage) && (startPage < userMemoryFLASHSize))
                        {
                            erasableBlocks[startPage / minErasableBlockSize] = true;
                            startPage += minErasableBlockSize;
                        }
                    }

                    // Mask for programmable pages
                    startPage = configurationStartAddress & 0xFFFF00;
                    endPage = ((configurationStartAddress + fileLen - 1) | 0xFF);
                    if (startPage < userMemoryFLASHSize)
                    {
                        while ((startPage <= endPage) && (startPage < userMemoryFLASHSize))
                        {
                            pages[startPage / 256] = true;
                            startPage += 256;
                        }
                    }
                }

                // Read FLASH
                if (eraseFLASH && (eraseMode == 2))
                {
                    // Overwrite used blocks
                    int address;
                    int unmaskedBlockCount;
                    byte[] buffer;
                    int bytesRead;

                    // Overwrite mode reads each flagged block into the image first. Bytes in those
                    // blocks that lie outside the file therefore survive the erase and are written
                    // back.
                    unmaskedBlockCount = 0;
                    bytesRead = 0;
                    // Three address bytes followed by one block. The same array is passed as both
                    // write and read buffer, so the block data starts at offset 3.
                    buffer = new byte[minErasableBlockSize + 3];

                    SetToolStripItemText(msgLabel, "Reading FLASH...");
                    ShowToolStripItem(progressBar, true);
                    SetProgressBarValue(progressBar, 0);
                    SetProgressBarStyle(progressBar, ProgressBarStyle.Blocks);

                    // Counts bytes rather than blocks, so progress is bytesRead as a percentage of
                    // all flagged bytes.
                    for (int i = 0; i < erasableBlocks.Length; i++)
                    {
                        if (erasableBlocks[i])
                        {
                            unmaskedBlockCount += minErasableBlockSize;
                        }
                    }
                    for (int i = 0; i < erasableBlocks.Length; i++)
                    {
                        if (erasableBlocks[i])
                        {
                            address = i * minErasableBlockSize;
                            buffer[0] = (byte)(address >> 16);
                            buffer[1] = (byte)(address >> 8);
                            buffer[2] = (byte)(address);

                            SendSPIFlashCommand(SpiFLASHCommand.ReadData, buffer, buffer);

                            bytesRead += minErasableBlockSize;
                            progress = bytesRead * 100 / unmaskedBlockCount;
                            if (progress > 100)
                            {
                                progress = 100;
                            }
                            SetProgressBarValue(progressBar, progress);

                            Array.Copy(buffer, 3, fpgaDeviceData, address, minErasableBlockSize);
                            // Every page of a read-back block is flagged, because the whole block
                            // will be erased and must be rewritten.
                            for (int j = 0; j < minErasableBlockSize / 256; j++)
                            {
                                pages[i * (minErasableBlockSize / 256) + j] = true;
                            }
                        }
                    }
                }

                // Load configuration file
                if (!isHEXFile)
                {
                    int startAddress = configurationStartAddress;
                    int length = fileLen;
                    // Data is cut off at the chip end: a 512 KByte part with start 0x7F000 and an
                    // 8192-byte file keeps 4096 bytes. Bits are swapped only in the loaded range,
                    // after any read-back data is already in place.
                    if (startAddress < userMemoryFLASHSize)
                    {
                        if ((startAddress + length) > userMemoryFLASHSize)
                        {
                            length = userMemoryFLASHSize - startAddress;
                        }
                        stream.Read(fpgaDeviceData, startAddress, length);
                        if (swapBitsInBytes)
                        {
                            SwapBits(fpgaDeviceData, startAddress, length);
                        }
                    }
                    stream.Close();
                    stream = null;
                }
                else
                {
                    foreach (HEXRecord record in hexRecords)
                    {
                        int startAddress = configurationStartAddress + (int)record.startAddress;
                        int length = record.dataSize;
                        if (startAddress < userMemoryFLASHSize)
                        {
                            if ((startAddress + length) > userMemoryFLASHSize)
                            {
                                length = userMemoryFLASHSize - startAddress;
                            }
                            // HEX records are copied one by one at their own offsets, with the
                            // same cut-off at the chip end.
                            record.CopyTo(0, fpgaDeviceData, startAddress, length);
                            if (swapBitsInBytes)
                            {
                                SwapBits(fpgaDeviceData, startAddress, length);
                            }
                        }
                    }
                }

                // Unprotection has to happen before the erase and program steps on parts that need
                // it.
                if (unprotectSectors)
                {
                    UnprotectSectors();
                }

                // Erase FLASH
                if (eraseFLASH)
                {
                    SetToolStripItemText(msgLabel, "Erasing FLASH...");
                    ShowToolStripItem(progressBar, true);
                    SetProgressBarValue(progressBar, 0);
                    // Modes 1 and 2 both erase only the flagged blocks; mode 2 differs only by the
                    // earlier read-back.
                    if (eraseMode == 0)
                    {
                        // Chip erase
                        SetProgressBarStyle(progressBar, ProgressBarStyle.Marquee);
                        ChipErase();
                    }
                    else
                    {
                        // Block erase
                        int bytesToErase;
                        int startPage;
                        int endPage;
                        int blockLen;

                        bytesErased = 0;
                        bytesToErase = 0;
                        startPage = 0;
                        endPage = 0;
                        blockLen = 0;

                        SetProgressBarStyle(progressBar, ProgressBarStyle.Blocks);

                        for (int i = 0; i < erasableBlocks.Length; i++)
                        {
                            if (erasableBlocks[i])
                            {
                                bytesToErase += minErasableBlockSize;
                            }
                        }
                        // Merges each run of adjacent flagged blocks into a single BlockErase
                        // call. For flags F T T F T, blocks 1 and 2 are erased when unflagged
                        // block 3 is reached, and block 4 is erased at once because it is the last
                        // block.
                        for (int i = 0; i < erasableBlocks.Length; i++)
                        {
                            if (blockLen == 0)
                            {
                                if (erasableBlocks[i])
                                {
                                    startPage = i * minErasableBlockSize;
                                    endPage = (i + 1) * minErasableBlockSize - 1;
                                    blockLen = 1;
                                    // A run that starts at the last block has nothing after it to
                                    // close it, so it is erased here.
                                    if (i == erasableBlocks.Length - 1)
                                    {
                                        BlockErase(startPage, endPage, ref bytesErased, bytesToErase);
                                    }
                                }
                            }
                            else
                            {
                                if (erasableBlocks[i])
                                {
                                    endPage += minErasableBlockSize;
                                    // A run that reaches the last block does not continue, so it
                                    // falls through to the erase below.
                                    if (i < erasableBlocks.Length - 1)
                                    {
                                        continue;
                                    }
                                }
                                blockLen = 0;
                                BlockErase(startPage, endPage, ref bytesErased, bytesToErase);
                            }
                        }
                    }
                }

                // Program FLASH
                SetToolStripItemText(msgLabel, "Programming FLASH...");
                ShowToolStripItem(progressBar, true);
                SetProgressBarValue(progressBar, 0);
                SetProgressBarStyle(progressBar, ProgressBarStyle.Blocks);
                bytesWritten = 0;
                progress = 0;

                // Total bytes to write, used for both the programming and the verify progress.
                int bytesToWrite = 0;
                for (int i = 0; i < pages.Length; i++)
                {
                    if (pages[i])
                    {
                        bytesToWrite += 256;
                    }
                }

                for (int i = 0; i < pages.Length; i++)
                {
                    if (pages[i])
                    {
                        int address = i * 256;
                        wrDataBuf[0] = (byte)(address >> 16);
                        wrDataBuf[1] = (byte)(address >> 8);
                        wrDataBuf[2] = (byte)(address);
                        Array.Copy(fpgaDeviceData, address, wrDataBuf, 3, 256);

                        bytesWritten += 256;
                        // Each page program needs its own WriteEnable immediately before it.
                        SendSPIFlashCommand(SpiFLASHCommand.WriteEnable);
                        SendSPIFlashCommand(SpiFLASHCommand.PageProgram, wrDataBuf, rdData);
                        progress = bytesWritten * 100 / bytesToWrite;
                        if (progress > 100)
                        {
                            progress = 100;
                        }
                        SetProgressBarValue(progressBar, progress);

                        // Polls every pageProgramTime / 2 ms and gives up after six sleeps, which
                        // is 6 ms for a 2 ms part.
                        statusRegister[0] = (byte)busyBitMask;
                        writeTimeout = 0;
                        while ((statusRegister[0] & busyBitMask) != 0)
                        {
                            writeTimeout++;
                            if ((writeTimeout > 6))
                            {
                                throw new Exception("Write timeout.");
                            }
                            Thread.Sleep(pageProgramTime / 2);
                            SendSPIFlashCommand(SpiFLASHCommand.ReadStatusRegister, statusRegister, statusRegister);
                        }
                    }
                }

                // Verify FLASH
                if (verifyFLASH)
                {
                    SetToolStripItemText(msgLabel, "Verifying FLASH...");
                    ShowToolStripItem(progressBar, true);
                    SetProgressBarValue(progressBar, 0);
                    SetProgressBarStyle(progressBar, ProgressBarStyle.Blocks);

                    bytesWritten = 0;
                    // Reads each written page back; rdData[3..258] holds the page after the three
                    // address bytes. The first differing byte throws with its address as eight hex
                    // digits, for example 0x00010004.
                    for (int i = 0; i < pages.Length; i++)
                    {
                        if (pages[i])
                        {
                            int address = i * 256;
                            wrDataBuf[0] = (byte)(address >> 16);
                            wrDataBuf[1] = (byte)(address >> 8);
                            wrDataBuf[2] = (byte)(address);

                            SendSPIFlashCommand(SpiFLASHCommand.ReadData, wrDataBuf, rdData);

                            bytesWritten += 256;
                            progress = bytesWritten * 100 / bytesToWrite;
                            if (progress > 100)
                            {
                                progress = 100;
                            }
                            SetProgressBarValue(progressBar, progress);

                            for (int j = 0; j < 256; j++)
                            {
                                int verifyAddress = address + j;
                                if (fpgaDeviceData[verifyAddress] != rdData[3 + j])
                                {
                                    throw new Exception("Verify error at address 0x" + (verifyAddress).ToString("X8") + ".");
                                }
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                ShowMessageBox("Error: " + e.Message, "LOGSYS SPI FLASH programmer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The stream is still open here if an error occurred before the raw file was read
                // into the image.
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
                SetProgressBarValue(progressBar, 0);
                SetProgressBarStyle(progressBar, ProgressBarStyle.Blocks);
                ShowToolStripItem(progressBar, false);
                SetToolStripItemText(msgLabel, "Connected");
                EnableControl(tabControl1, true);
            }
        }

        /// <summary>
        /// Closing the form disconnects first, so a running worker is stopped and the cable is
        /// powered down and closed.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            CloseDevice();
        }

        private void LogsysDevCableListChangedEventHandler(object sender, EventArgs e)
        {
            UpdateLogsysDevCableList();
        }

        /// <summary>
        /// Raised when the open cable is unplugged.
        /// </summary>
        private void LogsysDevCableRemovedEventHandler(object sender, EventArgs e)
        {
            CloseDevice();
        }

        /// <summary>
        /// Rebuilds devCableBox from the connected devices. Each entry is the six characters that
        /// end one before the last character of the product name, so names need at least seven
        /// characters. While no cable is open, the first entry is selected and connecting is
        /// enabled; otherwise the open cable's name is reselected.
        /// </summary>
        private void UpdateLogsysDevCableList()
        {
            devCableBox.BeginUpdate();
            devCableBox.Items.Clear();
            foreach (LogsysUSBDeviceListItem item in logsysDevCableList.ConnectedDevices)
            {
                devCableBox.Items.Add(item.ProductName.Substring(item.ProductName.Length - 7, 6));
            }
            devCableBox.EndUpdate();

            if (devCableBox.Items.Count > 0)
            {
                if (logsysDevCable == null)
                {
                    devCableBox.Enabled = true;
                    clkFrequencyBox.Enabled = true;
                    connectButton.Enabled = true;
                    disconnectButton.Enabled = false;
                    devCableBox.SelectedIndex = 0;
                }
                else
                {
                    devCableBox.SelectedItem = openedDevCableName;
                }
            }
            else
            {
                devCableBox.Enabled = false;
                clkFrequencyBox.Enabled = false;
                connectButton.Enabled = false;
                disconnectButton.Enabled = false;
            }
        }

        /// <summary>
        /// Vendor request with wValue 1, used to switch the power on. It returns false for a failed
        /// transfer or any exception, and OpenThreadProc then aborts the connection.
        /// </summary>
        private bool PowerOn(LogsysUSBTransfer transfer)
        {
            try
            {
                transfer.EndpointAddress = 0x00;
                transfer.SetupPacket.Direction = USBTransferDirection.HostToDevice;
                transfer.SetupPacket.RequestType = USBRequestType.Vendor;
                transfer.SetupPacket.Recipient = Recipient.Device;
                transfer.SetupPacket.bRequest = 0x02;
                transfer.SetupPacket.wValue = 1;
                transfer.SetupPacket.wIndex = 0;
                ep0.TransferData(null, 0, 0, transfer, 500);
                
                if (transfer.TransferState != USBTransferState.Success)
                {
                    return (false);
                }

                return (true);
            }
            catch (Exception)
            {
                return (false);
            }
        }

        /// <summary>
        /// The same request with wValue 0. Errors are ignored so that the cleanup continues.
        /// </summary>
        private void PowerOff(LogsysUSBTransfer transfer)
        {
            try
            {
                transfer.EndpointAddress = 0x00;
                transfer.SetupPacket.Direction = USBTransferDirection.HostToDevice;
                transfer.SetupPacket.RequestType = USBRequestType.Vendor;
                transfer.SetupPacket.Recipient = Recipient.Device;
                transfer.SetupPacket.bRequest = 0x02;
                transfer.SetupPacket.wValue = 0;
                transfer.SetupPacket.wIndex = 0;
                ep0.TransferData(null, 0, 0, transfer, 500);
            }
            catch (Exception)
            {
            }
        }

        private void disconnectButton_Click(object sender, EventArgs e)
        {
            CloseDevice();
        }

        /// <summary>
        /// Stops any worker, closes SPI, switches power off if this program switched it on, closes
        /// the cable and returns the UI to the not-connected state. It sets control properties
        /// directly, so it must run on the UI thread.
        /// </summary>
        private void CloseDevice()
        {
            disconnectButton.Enabled = false;

            // The worker marshals UI updates onto this thread with Invoke, so a plain Join could
            // wait forever. Join(10) with DoEvents keeps those calls running until the thread
            // ends.
            if ((currentThread != null) && currentThread.IsAlive)
            {
                currentThread.Abort();
                while (!currentThread.Join(10))
                {
                    Application.DoEvents();
                }
            }

            if (logsysDevCable != null)
            {
                CloseSPI(ep0Transfer);
                if (switchPowerOn)
                {
                    PowerOff(ep0Transfer);
                }
                logsysDevCable.Close();
                logsysDevCable = null;
                ep0 = null;
            }

            // Row 2 is the blank spacer row, so it is left unchanged.
            SetInformationText(0, "-");
            SetInformationText(1, "-");
            SetInformationText(3, "-");
            SetInformationText(4, "-");
            SetInformationText(5, "-");

            tabControl1.SelectedIndex = 0;
            tabControl1.Enabled = false;
            progressBar.Style = ProgressBarStyle.Blocks;
            progressBar.Value = 0;
            progressBar.Visible = false;
            msgLabel.Text = "Not connected";

            // Connecting is offered again only while a cable is still listed.
            if (devCableBox.Items.Count > 0)
            {
                devCableBox.Enabled = true;
                clkFrequencyBox.Enabled = true;
                connectButton.Enabled = true;
            }
        }

        /// <summary>
        /// Opens the selected cable, fetches its endpoints, and reads a voltage measurement. If the
        /// supply looks absent it asks whether to switch on power, then hands the rest of the
        /// connection to OpenThreadProc. Any failure closes the cable, re-enables the toolbar and
        /// reports an error.
        /// </summary>
        private void connectButton_Click(object sender, EventArgs e)
        {
            try
            {
                spiClkFrequency = clkFrequencyBox.SelectedIndex;
                devCableBox.Enabled = false;
                clkFrequencyBox.Enabled = false;
                connectButton.Enabled = false;

                LogsysUSBDeviceListItem item = logsysDevCableList[devCableBox.SelectedIndex];
                logsysDevCable = new LogsysUSBDevice(item, pnpMsgHandler);
                openedDevCableName = (string)devCableBox.SelectedItem;
                logsysDevCable.DeviceRemoved += new LogsysUSBDeviceRemovedDelegate(LogsysDevCableRemovedEventHandler);
                ep0 = logsysDevCable.ControlEndpoint;
                // The bulk endpoints are looked up by address and direction: 0x01 OUT for commands
                // and 0x82 IN for replies.
                ep1 = (LogsysUSBBulkEndpoint)logsysDevCable[0x01, USBEndpointDirection.Out];
                ep2 = (LogsysUSBBulkEndpoint)logsysDevCable[0x82, USBEndpointDirection.In];

                byte[] adcConverterData = new byte[12];

                ep0Transfer.EndpointAddress = 0;
                ep0Transfer.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
                ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
                ep0Transfer.SetupPacket.Recipient = Recipient.Device;
                ep0Transfer.SetupPacket.bRequest = 0x01;
                ep0Transfer.SetupPacket.wValue = 0;
                ep0Transfer.SetupPacket.wIndex = 0;
                ep0.TransferData(adcConverterData, 0, adcConverterData.Length, ep0Transfer, 500);

                if (ep0Transfer.TransferState != USBTransferState.Success)
                {
                    throw new Exception();
                }

                // The first two bytes form a little-endian reading scaled by 2.56 / 1023 * 3. A
                // reading of 533 gives about 4.00, so readings of 532 or less lead to the power
                // question.
                double voltage = 2.56 / 1023 * (adcConverterData[0] + (adcConverterData[1] << 8)) * 3.0;
                switchPowerOn = false;
                if (voltage < 4.0)
                {
                    DialogResult result = MessageBox.Show(this, "Power supply is not detected. Switch on 5V power?", "LOGSYS SPI FLASH programmer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                    {
                        switchPowerOn = true;
                    }
                }

                // A background thread does not keep the process alive if the form closes while the
                // worker is still running.
                currentThread = new Thread(OpenThreadProc);
                currentThread.IsBackground = true;
                currentThread.Start();
            }
            catch (Exception)
            {
                if (logsysDevCable != null)
                {
                    logsysDevCable.Close();
                    logsysDevCable = null;
                }
                devCableBox.Enabled = true;
                clkFrequencyBox.Enabled = true;
                connectButton.Enabled = true;
                MessageBox.Show(this, "Unable to open the selected development cable.", "LOGSYS SPI FLASH programmer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the erase choice and the address range into fields before starting the worker, so
        /// EraseThreadProc never reads the controls.
        /// </summary>
        private void eraseButton_Click(object sender, EventArgs e)
        {
            try
            {
                tabControl1.Enabled = false;
                // 0 selects chip erase and 1 selects block erase of
                // eraseLowAddress..eraseHighAddress.
                eraseMode = 0;
                if (blockEraseButton.Checked)
                {
                    eraseMode = 1;
                }
                eraseLowAddress = (int)eraseLowAddressBox.Value;
                eraseHighAddress = (int)eraseHighAddressBox.Value;

                currentThread = new Thread(EraseThreadProc);
                currentThread.IsBackground = true;
                currentThread.Start();
            }
            catch (Exception)
            {
                tabControl1.Enabled = true;
                MessageBox.Show(this, "Unable to erase the SPI FLASH.", "LOGSYS SPI FLASH programmer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void unprotectButton_Click(object sender, EventArgs e)
        {
            try
            {
                tabControl1.Enabled = false;

                currentThread = new Thread(UnprotectThreadProc);
                currentThread.IsBackground = true;
                currentThread.Start();
            }
            catch (Exception)
            {
                tabControl1.Enabled = true;
                MessageBox.Show(this, "Unable to unprotect the sectors of the SPI FLASH.", "LOGSYS SPI FLASH programmer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The filter comes from CheckFPGABoard for the connected board. The bit-swap box is ticked
        /// when the lowercase extension is in bitSwapRequiredList, for example .rbf on the Cyclone
        /// III board, and cleared otherwise. The user can still change it before programming.
        /// </summary>
        private void openFileButton_Click(object sender, EventArgs e)
        {
            openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Title = "Open configuration file";
            openFileDialog1.Filter = filter;

            DialogResult result = openFileDialog1.ShowDialog(this);
            if (result == DialogResult.OK)
            {
                fileNameBox.Text = openFileDialog1.FileName;
                FileInfo info = new FileInfo(openFileDialog1.FileName);
                swapBitsCheckBox.Checked = bitSwapRequiredList.Contains(info.Extension.ToLower());
            }
        }

        /// <summary>
        /// Captures every programming option into fields before starting ProgrammerThreadProc.
        /// Without the start-address box checked the file goes to address 0, and eraseMode is the
        /// eraseTypeBox index 0, 1 or 2.
        /// </summary>
        private void programButton_Click(object sender, EventArgs e)
        {
            try
            {
                tabControl1.Enabled = false;

                configurationFileName = fileNameBox.Text;
                swapBitsInBytes = swapBitsCheckBox.Checked;
                configurationStartAddress = 0;
                if (startAddressCheckBox.Checked)
                {
                    configurationStartAddress = (int)programStartAddressBox.Value;
                }
                eraseMode = eraseTypeBox.SelectedIndex;
                eraseFLASH = eraseCheckBox.Checked;
                verifyFLASH = verifyCheckBox.Checked;

                currentThread = new Thread(ProgrammerThreadProc);
                currentThread.IsBackground = true;
                currentThread.Start();
            }
            catch (Exception)
            {
                tabControl1.Enabled = true;
                MessageBox.Show(this, "Unable to program the SPI FLASH.", "LOGSYS SPI FLASH programmer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Matches the JTAG ID code against the supported boards and sets the board rows, the
        /// open-file filter and the bit-swap extensions. It returns the matching embedded gzip
        /// resource, decompressed into a MemoryStream at position 0, which the caller must close.
        /// An unmatched code throws before anything is decompressed.
        /// </summary>
        private MemoryStream CheckFPGABoard(uint idCode)
        {
            StringBuilder builder = new StringBuilder();
            GZipStream gzipStream = null;
            MemoryStream memStrInput = null;
            MemoryStream memStrOutput = null;
            byte[] buffer = new byte[4096];

            try
            {
                // 0x0FFFFFFF ignores the top four bits of the ID code in the comparison.
                if ((idCode & 0x0FFFFFFF) == 0x01C1A093)
                {
                    // Spartan-3E FPGA
                    memStrInput = new MemoryStream(BelroRo.Properties.Resources.xc3s250e_1);
                    SetInformationText(0, "LOGSYS-BLOXES Spartan-3E FPGA Board");
                    SetInformationText(1, "0x" + idCode.ToString("X8"));

                    builder.Append("Binary configuration files (*.bit)|*.bit|");
                    builder.Append("Intel HEX files (*.hex; *.mcs)|*.hex;*.mcs|");
                    builder.Append("All configuration files (*.bit; *.hex; *.mcs)|*.bit;*.hex;*.mcs|");
                    builder.Append("All files (*.*)|*.*");
                    filter = builder.ToString();

                    bitSwapRequiredList.Clear();
                }
                else if ((idCode & 0x0FFFFFFF) == 0x04001093)
                {
                    // Spartan-6 FPGA
                    memStrInput = new MemoryStream(BelroRo.Properties.Resources.xc6slx9_1);
                    SetInformationText(0, "LOGSYS-BLOXES Spartan-6 FPGA Board");
                    SetInformationText(1, "0x" + idCode.ToString("X8"));

                    builder.Append("Binary configuration files (*.bit)|*.bit|");
                    builder.Append("Intel HEX files (*.hex; *.mcs)|*.hex;*.mcs|");
                    builder.Append("All configuration files (*.bit; *.hex; *.mcs)|*.bit;*.hex;*.mcs|");
                    builder.Append("All files (*.*)|*.*");
                    filter = builder.ToString();

                    bitSwapRequiredList.Clear();
                }
                else if ((idCode & 0xEFFFFFFF) == 0x01271043)
                {
                    // LatticeECP2 FPGA
                    memStrInput = new MemoryStream(BelroRo.Properties.Resources.ecp2_12_1);
                    // This branch matches with mask 0xEFFFFFFF, which ignores only bit 28 of the
                    // ID code.
                    SetInformationText(0, "LOGSYS-BLOXES ECP2-12 FPGA Board");
                    SetInformationText(1, "0x" + idCode.ToString("X8"));

                    builder.Append("Binary configuration files (*.bit)|*.bit|");
                    builder.Append("Intel HEX files (*.hex; *.mcs)|*.hex;*.mcs|");
                    builder.Append("All configuration files (*.bit; *.hex; *.mcs)|*.bit;*.hex;*.mcs|");
                    builder.Append("All files (*.*)|*.*");
                    filter = builder.ToString();

                    bitSwapRequiredList.Clear();
                    bitSwapRequiredList.Add(".mcs");
                }
                else if ((idCode & 0x0FFFFFFF) == 0x020F10DD)
                {
                    // Cyclone III FPGA
                    memStrInput = new MemoryStream(BelroRo.Properties.Resources.ep3c10_1);
                    SetInformationText(0, "LOGSYS-BLOXES Cyclone III FPGA Board");
                    SetInformationText(1, "0x" + idCode.ToString("X8"));

                    builder.Append("Binary configuration files (*.rbf)|*.rbf|");
                    builder.Append("Intel HEX files (*.hex; *.hexout)|*.hex;*.hexout|");
                    builder.Append("All configuration files (*.rbf; *.hex; *.hexout)|*.rbf;*.hex;*.hexout|");
                    builder.Append("All files (*.*)|*.*");
                    filter = builder.ToString();

                    bitSwapRequiredList.Clear();
                    bitSwapRequiredList.Add(".rbf");
                    bitSwapRequiredList.Add(".hexout");
                }
                else
                {
                    throw new Exception("Unknown FPGA board or the power supply is off.");
                }

                // Decompresses in 4096-byte chunks until Read returns 0, then rewinds the output
                // for the SVF loader.
                gzipStream = new GZipStream(memStrInput, CompressionMode.Decompress);
                memStrOutput = new MemoryStream();
                while (true)
                {
                    int bytesRead = gzipStream.Read(buffer, 0, buffer.Length);
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    memStrOutput.Write(buffer, 0, bytesRead);
                }
                memStrOutput.Position = 0;
            }
            finally
            {
                if (gzipStream != null)
                {
                    gzipStream.Close();
                }
                if (memStrInput != null)
                {
                    memStrInput.Close();
                }
            }

            return (memStrOutput);
        }

        /// <summary>
        /// Connection worker. It optionally powers the board, reads the JTAG ID code, configures
        /// the FPGA from the board's SVF resource, then opens SPI with the chosen clock and
        /// identifies the FLASH. On success it enables disconnect and the tabs. On failure it
        /// undoes each step, closes the cable, re-enables the toolbar and shows the error.
        /// </summary>
        private void OpenThreadProc()
        {
            LogsysUSBTransfer transfer = new LogsysUSBTransfer();
            LogsysDevCable_JTAG jtag = null;
            SVFFile svf = null;
            int spiClkUBRR;
            MemoryStream deviceMemoryStream = null;

            try
            {
                ShowToolStripItem(progressBar, true);
                SetProgressBarStyle(progressBar, ProgressBarStyle.Blocks);
                SetProgressBarValue(progressBar, 0);
                SetToolStripItemText(msgLabel, "Configuring the FPGA...");

                // Power on
                if (switchPowerOn)
                {
                    if (!PowerOn(transfer))
                    {
                        throw new Exception("Unable to switch on the 5 V power.");
                    }
                    // Waits 300 ms after switching power on before the first JTAG access.
                    Thread.Sleep(300);
                }

                // JTAG chain
                try
                {
                    jtag = new LogsysDevCable_JTAG(logsysDevCable);
                    jtag.DetectJTAGChain = false;
                    jtag.StableStateCheck = true;
                    jtag.StateTransitionBeforeShift = true;
                    jtag.StateTransitionAfterShift = true;
                    jtag.UseCustomHeadersAndTrailers = true;
                    jtag.TDOMode = TDOMode.Read;
                    jtag.TimeOut = -1;
                    jtag.Open();
                }
                catch (ThreadAbortException exception)
                {
                    // An abort is rethrown unchanged, so it is not replaced by the generic error
                    // message below.
                    throw exception;
                }
                catch (Exception)
                {
                    throw new Exception("Unable to open the JTAG function.");
                }

                byte[] scanData = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
                byte[] rdData = new byte[4];
                uint idCode = 0;
                // Empty header and trailer patterns, so the scans reach the FPGA with no padding
                // bits added.
                jtag.SetHDR(null, null, null, null, 0);
                jtag.SetHIR(null, null, null, null, 0);
                jtag.SetTDR(null, null, null, null, 0);
                jtag.SetTIR(null, null, null, null, 0);
                jtag.ResetTAPController();
                // After a TAP reset, a 32-bit data-register scan of all ones shifts out the
                // device's ID code, with the least significant byte first in rdData.
                jtag.ScanDR(scanData, 0, rdData, 0, null, 0, null, 0, 32, ScanDRMode.All);
                jtag.TDOMode = TDOMode.ReadWrite;
                // Assembled little-endian, so rdData 93 A0 C1 01 gives 0x01C1A093.
                idCode = (uint)((rdData[0] << 0) + (rdData[1] << 8) + (rdData[2] << 16) + (rdData[3] << 24));

                deviceMemoryStream = CheckFPGABoard(idCode);

                try
                {
                    svf = new SVFFile();
                    svf.ProgressChanged += new SVFProgressEventDelegate(svf_ProgressChanged);
                    deviceMemoryStream.Position = 0;
                    svf.Load(deviceMemoryStream);
                    svf.Process(jtag);
                }
                catch (ThreadAbortException exception)
                {
                    throw exception;
                }
                catch (Exception)
                {
                    throw new Exception("Unable to configure the FPGA.");
                }
                jtag.Close();
                jtag = null;

                // Maps the combo index to the divider value: index 0 (8 MHz) gives 0, 1 gives 1, 2
                // gives 3, and 3 (1 MHz) gives 7.
                spiClkUBRR = (1 << spiClkFrequency) - 1;
                if (!OpenSPI(spiClkUBRR, 0, transfer))
                {
                    throw new Exception("Unable to open the SPI function.");
                }
                // Throws for an unknown FLASH, which takes the error path below and disconnects.
                CheckFLASH();

                SetToolStripItemText(msgLabel, "Connected");
                ShowToolStripItem(progressBar, false);
                EnableToolStripItem(disconnectButton, true);
                EnableControl(tabControl1, true);
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                if (jtag != null)
                {
                    jtag.Close();
                    jtag = null;
                }
                CloseSPI(transfer);
                if (switchPowerOn)
                {
                    PowerOff(transfer);
                }
                // Same teardown as CloseDevice, but the UI updates go through the marshalling
                // helpers because this code runs on the worker thread.
                logsysDevCable.Close();
                logsysDevCable = null;
                ep0 = null;

                SetInformationText(0, "-");
                SetInformationText(1, "-");
                SetInformationText(3, "-");
                SetInformationText(4, "-");
                SetInformationText(5, "-");
                SetToolStripItemText(msgLabel, "Not connected");
                ShowToolStripItem(progressBar, false);
                EnableToolStripItem(devCableBox, true);
                EnableToolStripItem(clkFrequencyBox, true);
                EnableToolStripItem(connectButton, true);
                ShowMessageBox("Error: " + e.Message, "LOGSYS SPI FLASH programmer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (deviceMemoryStream != null)
                {
                    deviceMemoryStream.Close();
                }
                if (jtag != null)
                {
                    jtag.Close();
                }
            }
        }

        /// <summary>
        /// Forwards each SVF progress percentage to the status bar through the marshalling helper,
        /// since the event comes from the worker thread.
        /// </summary>
        private void svf_ProgressChanged(object sender, SVFProgressEventArgs e)
        {
            SetProgressBarValue(progressBar, e.Percent);
        }
    }
}
