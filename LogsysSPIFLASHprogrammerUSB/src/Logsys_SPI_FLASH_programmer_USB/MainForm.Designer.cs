namespace BelroRo
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new System.Windows.Forms.ListViewItem.ListViewSubItem[] {
            new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "FPGA board", System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)))),
            new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "-", System.Drawing.Color.Blue, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238))))}, -1);
            System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem(new System.Windows.Forms.ListViewItem.ListViewSubItem[] {
            new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "FPGA device ID", System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)))),
            new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "-", System.Drawing.Color.Blue, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238))))}, -1);
            System.Windows.Forms.ListViewItem listViewItem3 = new System.Windows.Forms.ListViewItem("");
            System.Windows.Forms.ListViewItem listViewItem4 = new System.Windows.Forms.ListViewItem(new System.Windows.Forms.ListViewItem.ListViewSubItem[] {
            new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "FLASH type", System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)))),
            new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "-", System.Drawing.Color.Blue, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238))))}, -1);
            System.Windows.Forms.ListViewItem listViewItem5 = new System.Windows.Forms.ListViewItem(new System.Windows.Forms.ListViewItem.ListViewSubItem[] {
            new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "FLASH device ID", System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)))),
            new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "-", System.Drawing.Color.Blue, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238))))}, -1);
            System.Windows.Forms.ListViewItem listViewItem6 = new System.Windows.Forms.ListViewItem(new System.Windows.Forms.ListViewItem.ListViewSubItem[] {
            new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "FLASH size", System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)))),
            new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "-", System.Drawing.Color.Blue, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238))))}, -1);
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.devCableBox = new System.Windows.Forms.ToolStripComboBox();
            this.clkFrequencyBox = new System.Windows.Forms.ToolStripComboBox();
            this.connectButton = new System.Windows.Forms.ToolStripButton();
            this.disconnectButton = new System.Windows.Forms.ToolStripButton();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.progressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.msgLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.infoTab = new System.Windows.Forms.TabPage();
            this.informationView = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.eraseTab = new System.Windows.Forms.TabPage();
            this.unprotectButton = new System.Windows.Forms.Button();
            this.eraseButton = new System.Windows.Forms.Button();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label6 = new System.Windows.Forms.Label();
            this.eraseHighAddressBox = new BelroRo.AddressUpDown();
            this.label5 = new System.Windows.Forms.Label();
            this.eraseLowAddressBox = new BelroRo.AddressUpDown();
            this.eraseSizeBox = new System.Windows.Forms.NumericUpDown();
            this.label4 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.blockEraseButton = new System.Windows.Forms.RadioButton();
            this.chipEraseButton = new System.Windows.Forms.RadioButton();
            this.label3 = new System.Windows.Forms.Label();
            this.programTab = new System.Windows.Forms.TabPage();
            this.programButton = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.swapBitsCheckBox = new System.Windows.Forms.CheckBox();
            this.programStartAddressBox = new BelroRo.AddressUpDown();
            this.startAddressCheckBox = new System.Windows.Forms.CheckBox();
            this.eraseCheckBox = new System.Windows.Forms.CheckBox();
            this.eraseTypeBox = new System.Windows.Forms.ComboBox();
            this.verifyCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.openFileButton = new System.Windows.Forms.Button();
            this.fileNameBox = new System.Windows.Forms.TextBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.toolStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.infoTab.SuspendLayout();
            this.eraseTab.SuspendLayout();
            this.groupBox3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.eraseSizeBox)).BeginInit();
            this.programTab.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.devCableBox,
            this.clkFrequencyBox,
            this.connectButton,
            this.disconnectButton});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(424, 31);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // devCableBox
            // 
            this.devCableBox.AutoSize = false;
            this.devCableBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.devCableBox.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.devCableBox.Margin = new System.Windows.Forms.Padding(5, 0, 1, 0);
            this.devCableBox.Name = "devCableBox";
            this.devCableBox.Size = new System.Drawing.Size(80, 22);
            this.devCableBox.ToolTipText = "Connected development cables";
            // 
            // clkFrequencyBox
            // 
            this.clkFrequencyBox.AutoSize = false;
            this.clkFrequencyBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.clkFrequencyBox.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.clkFrequencyBox.Items.AddRange(new object[] {
            "8 MHz",
            "4 MHz",
            "2 MHz",
            "1 MHz"});
            this.clkFrequencyBox.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.clkFrequencyBox.Name = "clkFrequencyBox";
            this.clkFrequencyBox.Size = new System.Drawing.Size(60, 22);
            this.clkFrequencyBox.ToolTipText = "SPI clock frequency";
            // 
            // connectButton
            // 
            this.connectButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.connectButton.Image = ((System.Drawing.Image)(resources.GetObject("connectButton.Image")));
            this.connectButton.ImageTransparentColor = System.Drawing.Color.White;
            this.connectButton.Name = "connectButton";
            this.connectButton.Size = new System.Drawing.Size(28, 28);
            this.connectButton.Text = "toolStripButton1";
            this.connectButton.ToolTipText = "Connect to FPGA board";
            this.connectButton.Click += new System.EventHandler(this.connectButton_Click);
            // 
            // disconnectButton
            // 
            this.disconnectButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.disconnectButton.Image = ((System.Drawing.Image)(resources.GetObject("disconnectButton.Image")));
            this.disconnectButton.ImageTransparentColor = System.Drawing.Color.White;
            this.disconnectButton.Name = "disconnectButton";
            this.disconnectButton.Size = new System.Drawing.Size(28, 28);
            this.disconnectButton.Text = "toolStripButton2";
            this.disconnectButton.ToolTipText = "Disconnect";
            this.disconnectButton.Click += new System.EventHandler(this.disconnectButton_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.progressBar,
            this.msgLabel});
            this.statusStrip1.Location = new System.Drawing.Point(0, 276);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.statusStrip1.Size = new System.Drawing.Size(424, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 1;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // progressBar
            // 
            this.progressBar.MarqueeAnimationSpeed = 50;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(150, 16);
            this.progressBar.Visible = false;
            // 
            // msgLabel
            // 
            this.msgLabel.Name = "msgLabel";
            this.msgLabel.Size = new System.Drawing.Size(86, 17);
            this.msgLabel.Text = "Not connected";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.infoTab);
            this.tabControl1.Controls.Add(this.eraseTab);
            this.tabControl1.Controls.Add(this.programTab);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Enabled = false;
            this.tabControl1.Location = new System.Drawing.Point(0, 31);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(424, 245);
            this.tabControl1.TabIndex = 2;
            // 
            // infoTab
            // 
            this.infoTab.Controls.Add(this.informationView);
            this.infoTab.Location = new System.Drawing.Point(4, 22);
            this.infoTab.Name = "infoTab";
            this.infoTab.Padding = new System.Windows.Forms.Padding(3);
            this.infoTab.Size = new System.Drawing.Size(416, 219);
            this.infoTab.TabIndex = 2;
            this.infoTab.Text = "Information";
            this.infoTab.UseVisualStyleBackColor = true;
            // 
            // informationView
            // 
            this.informationView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.informationView.FullRowSelect = true;
            this.informationView.GridLines = true;
            this.informationView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            listViewItem1.UseItemStyleForSubItems = false;
            listViewItem2.UseItemStyleForSubItems = false;
            listViewItem4.UseItemStyleForSubItems = false;
            listViewItem5.UseItemStyleForSubItems = false;
            listViewItem6.UseItemStyleForSubItems = false;
            this.informationView.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem1,
            listViewItem2,
            listViewItem3,
            listViewItem4,
            listViewItem5,
            listViewItem6});
            this.informationView.Location = new System.Drawing.Point(6, 6);
            this.informationView.MultiSelect = false;
            this.informationView.Name = "informationView";
            this.informationView.Scrollable = false;
            this.informationView.Size = new System.Drawing.Size(404, 88);
            this.informationView.TabIndex = 0;
            this.informationView.UseCompatibleStateImageBehavior = false;
            this.informationView.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 120;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Value";
            this.columnHeader2.Width = 280;
            // 
            // eraseTab
            // 
            this.eraseTab.Controls.Add(this.unprotectButton);
            this.eraseTab.Controls.Add(this.eraseButton);
            this.eraseTab.Controls.Add(this.groupBox3);
            this.eraseTab.Location = new System.Drawing.Point(4, 22);
            this.eraseTab.Name = "eraseTab";
            this.eraseTab.Padding = new System.Windows.Forms.Padding(3);
            this.eraseTab.Size = new System.Drawing.Size(416, 219);
            this.eraseTab.TabIndex = 0;
            this.eraseTab.Text = "Erase FLASH";
            this.eraseTab.UseVisualStyleBackColor = true;
            // 
            // unprotectButton
            // 
            this.unprotectButton.Location = new System.Drawing.Point(159, 190);
            this.unprotectButton.Name = "unprotectButton";
            this.unprotectButton.Size = new System.Drawing.Size(138, 23);
            this.unprotectButton.TabIndex = 2;
            this.unprotectButton.Text = "Clear sector protection";
            this.unprotectButton.UseVisualStyleBackColor = true;
            this.unprotectButton.Click += new System.EventHandler(this.unprotectButton_Click);
            // 
            // eraseButton
            // 
            this.eraseButton.Location = new System.Drawing.Point(303, 190);
            this.eraseButton.Name = "eraseButton";
            this.eraseButton.Size = new System.Drawing.Size(107, 23);
            this.eraseButton.TabIndex = 1;
            this.eraseButton.Text = "Erase FLASH";
            this.eraseButton.UseVisualStyleBackColor = true;
            this.eraseButton.Click += new System.EventHandler(this.eraseButton_Click);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.label6);
            this.groupBox3.Controls.Add(this.eraseHighAddressBox);
            this.groupBox3.Controls.Add(this.label5);
            this.groupBox3.Controls.Add(this.eraseLowAddressBox);
            this.groupBox3.Controls.Add(this.eraseSizeBox);
            this.groupBox3.Controls.Add(this.label4);
            this.groupBox3.Controls.Add(this.label2);
            this.groupBox3.Controls.Add(this.label1);
            this.groupBox3.Controls.Add(this.blockEraseButton);
            this.groupBox3.Controls.Add(this.chipEraseButton);
            this.groupBox3.Controls.Add(this.label3);
            this.groupBox3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.groupBox3.Location = new System.Drawing.Point(6, 6);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(404, 109);
            this.groupBox3.TabIndex = 0;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Erase options";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(22, 85);
            this.label6.Margin = new System.Windows.Forms.Padding(0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(18, 13);
            this.label6.TabIndex = 19;
            this.label6.Text = "0x";
            // 
            // eraseHighAddressBox
            // 
            this.eraseHighAddressBox.Enabled = false;
            this.eraseHighAddressBox.Increment = 4096L;
            this.eraseHighAddressBox.Location = new System.Drawing.Point(142, 83);
            this.eraseHighAddressBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.eraseHighAddressBox.Maximum = 2097151L;
            this.eraseHighAddressBox.Minimum = 0L;
            this.eraseHighAddressBox.Name = "eraseHighAddressBox";
            this.eraseHighAddressBox.NumberOfDigits = 6;
            this.eraseHighAddressBox.Size = new System.Drawing.Size(70, 20);
            this.eraseHighAddressBox.TabIndex = 18;
            this.eraseHighAddressBox.Text = "000FFF";
            this.eraseHighAddressBox.Value = 4095L;
            this.eraseHighAddressBox.ValueChanged += new System.EventHandler(this.eraseHighAddressBox_ValueChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(212, 85);
            this.label5.Margin = new System.Windows.Forms.Padding(0);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(25, 13);
            this.label5.TabIndex = 16;
            this.label5.Text = "  =  ";
            // 
            // eraseLowAddressBox
            // 
            this.eraseLowAddressBox.Enabled = false;
            this.eraseLowAddressBox.Increment = 4096L;
            this.eraseLowAddressBox.Location = new System.Drawing.Point(40, 83);
            this.eraseLowAddressBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.eraseLowAddressBox.Maximum = 2097151L;
            this.eraseLowAddressBox.Minimum = 0L;
            this.eraseLowAddressBox.Name = "eraseLowAddressBox";
            this.eraseLowAddressBox.NumberOfDigits = 6;
            this.eraseLowAddressBox.Size = new System.Drawing.Size(70, 20);
            this.eraseLowAddressBox.TabIndex = 17;
            this.eraseLowAddressBox.Text = "000000";
            this.eraseLowAddressBox.Value = 0L;
            this.eraseLowAddressBox.ValueChanged += new System.EventHandler(this.eraseLowAddressBox_ValueChanged);
            // 
            // eraseSizeBox
            // 
            this.eraseSizeBox.Enabled = false;
            this.eraseSizeBox.Increment = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.eraseSizeBox.Location = new System.Drawing.Point(237, 83);
            this.eraseSizeBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.eraseSizeBox.Maximum = new decimal(new int[] {
            2048,
            0,
            0,
            0});
            this.eraseSizeBox.Minimum = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.eraseSizeBox.Name = "eraseSizeBox";
            this.eraseSizeBox.Size = new System.Drawing.Size(80, 20);
            this.eraseSizeBox.TabIndex = 15;
            this.eraseSizeBox.Value = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.eraseSizeBox.ValueChanged += new System.EventHandler(this.eraseSizeBox_ValueChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(109, 85);
            this.label4.Margin = new System.Windows.Forms.Padding(0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(33, 13);
            this.label4.TabIndex = 13;
            this.label4.Text = "  -  0x";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label2.Location = new System.Drawing.Point(234, 67);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(67, 13);
            this.label2.TabIndex = 11;
            this.label2.Text = "Size (KByte):";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label1.Location = new System.Drawing.Point(22, 67);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(110, 13);
            this.label1.TabIndex = 10;
            this.label1.Text = "Address range (hexa):";
            // 
            // blockEraseButton
            // 
            this.blockEraseButton.AutoSize = true;
            this.blockEraseButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.blockEraseButton.Location = new System.Drawing.Point(6, 42);
            this.blockEraseButton.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
            this.blockEraseButton.Name = "blockEraseButton";
            this.blockEraseButton.Size = new System.Drawing.Size(259, 17);
            this.blockEraseButton.TabIndex = 9;
            this.blockEraseButton.Text = "Block erase (multiple of 4-KByte sectors):";
            this.blockEraseButton.UseVisualStyleBackColor = true;
            // 
            // chipEraseButton
            // 
            this.chipEraseButton.AutoSize = true;
            this.chipEraseButton.Checked = true;
            this.chipEraseButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.chipEraseButton.Location = new System.Drawing.Point(6, 19);
            this.chipEraseButton.Name = "chipEraseButton";
            this.chipEraseButton.Size = new System.Drawing.Size(85, 17);
            this.chipEraseButton.TabIndex = 8;
            this.chipEraseButton.TabStop = true;
            this.chipEraseButton.Text = "Chip erase";
            this.chipEraseButton.UseVisualStyleBackColor = true;
            this.chipEraseButton.CheckedChanged += new System.EventHandler(this.chipEraseButton_CheckedChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 73);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(0, 13);
            this.label3.TabIndex = 2;
            // 
            // programTab
            // 
            this.programTab.Controls.Add(this.programButton);
            this.programTab.Controls.Add(this.groupBox2);
            this.programTab.Controls.Add(this.groupBox1);
            this.programTab.Location = new System.Drawing.Point(4, 22);
            this.programTab.Name = "programTab";
            this.programTab.Padding = new System.Windows.Forms.Padding(3);
            this.programTab.Size = new System.Drawing.Size(416, 219);
            this.programTab.TabIndex = 1;
            this.programTab.Text = "Program FLASH";
            this.programTab.UseVisualStyleBackColor = true;
            // 
            // programButton
            // 
            this.programButton.Location = new System.Drawing.Point(303, 190);
            this.programButton.Name = "programButton";
            this.programButton.Size = new System.Drawing.Size(107, 23);
            this.programButton.TabIndex = 10;
            this.programButton.Text = "Program FLASH";
            this.programButton.UseVisualStyleBackColor = true;
            this.programButton.Click += new System.EventHandler(this.programButton_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.swapBitsCheckBox);
            this.groupBox2.Controls.Add(this.programStartAddressBox);
            this.groupBox2.Controls.Add(this.startAddressCheckBox);
            this.groupBox2.Controls.Add(this.eraseCheckBox);
            this.groupBox2.Controls.Add(this.eraseTypeBox);
            this.groupBox2.Controls.Add(this.verifyCheckBox);
            this.groupBox2.Location = new System.Drawing.Point(6, 61);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(404, 123);
            this.groupBox2.TabIndex = 9;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Programming options";
            // 
            // swapBitsCheckBox
            // 
            this.swapBitsCheckBox.AutoSize = true;
            this.swapBitsCheckBox.Location = new System.Drawing.Point(6, 19);
            this.swapBitsCheckBox.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
            this.swapBitsCheckBox.Name = "swapBitsCheckBox";
            this.swapBitsCheckBox.Size = new System.Drawing.Size(310, 17);
            this.swapBitsCheckBox.TabIndex = 12;
            this.swapBitsCheckBox.Text = "Swap bits in bytes (D7<->D0, D6<->D1, D5<->D2, D4<->D3)";
            this.swapBitsCheckBox.UseVisualStyleBackColor = true;
            // 
            // programStartAddressBox
            // 
            this.programStartAddressBox.Enabled = false;
            this.programStartAddressBox.Increment = 1L;
            this.programStartAddressBox.Location = new System.Drawing.Point(164, 44);
            this.programStartAddressBox.Maximum = 2097151L;
            this.programStartAddressBox.Minimum = 0L;
            this.programStartAddressBox.Name = "programStartAddressBox";
            this.programStartAddressBox.NumberOfDigits = 6;
            this.programStartAddressBox.Size = new System.Drawing.Size(180, 20);
            this.programStartAddressBox.TabIndex = 11;
            this.programStartAddressBox.Text = "000000";
            this.programStartAddressBox.Value = 0L;
            // 
            // startAddressCheckBox
            // 
            this.startAddressCheckBox.AutoSize = true;
            this.startAddressCheckBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.startAddressCheckBox.Location = new System.Drawing.Point(6, 45);
            this.startAddressCheckBox.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
            this.startAddressCheckBox.Name = "startAddressCheckBox";
            this.startAddressCheckBox.Size = new System.Drawing.Size(159, 17);
            this.startAddressCheckBox.TabIndex = 10;
            this.startAddressCheckBox.Text = "Specify start address (hexa):";
            this.startAddressCheckBox.UseVisualStyleBackColor = true;
            this.startAddressCheckBox.CheckedChanged += new System.EventHandler(this.startAddressCheckBox_CheckedChanged);
            // 
            // eraseCheckBox
            // 
            this.eraseCheckBox.AutoSize = true;
            this.eraseCheckBox.Checked = true;
            this.eraseCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.eraseCheckBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.eraseCheckBox.Location = new System.Drawing.Point(6, 71);
            this.eraseCheckBox.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
            this.eraseCheckBox.Name = "eraseCheckBox";
            this.eraseCheckBox.Size = new System.Drawing.Size(152, 17);
            this.eraseCheckBox.TabIndex = 4;
            this.eraseCheckBox.Text = "Erase before programming:";
            this.eraseCheckBox.UseVisualStyleBackColor = true;
            this.eraseCheckBox.CheckedChanged += new System.EventHandler(this.eraseCheckBox_CheckedChanged);
            // 
            // eraseTypeBox
            // 
            this.eraseTypeBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.eraseTypeBox.FormattingEnabled = true;
            this.eraseTypeBox.Items.AddRange(new object[] {
            "Chip erase",
            "Erase used 64-KByte blocks",
            "Overwrite used 64-KByte blocks"});
            this.eraseTypeBox.Location = new System.Drawing.Point(164, 69);
            this.eraseTypeBox.Name = "eraseTypeBox";
            this.eraseTypeBox.Size = new System.Drawing.Size(180, 21);
            this.eraseTypeBox.TabIndex = 7;
            // 
            // verifyCheckBox
            // 
            this.verifyCheckBox.AutoSize = true;
            this.verifyCheckBox.Checked = true;
            this.verifyCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.verifyCheckBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.verifyCheckBox.Location = new System.Drawing.Point(6, 97);
            this.verifyCheckBox.Name = "verifyCheckBox";
            this.verifyCheckBox.Size = new System.Drawing.Size(139, 17);
            this.verifyCheckBox.TabIndex = 6;
            this.verifyCheckBox.Text = "Verify after programming";
            this.verifyCheckBox.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.openFileButton);
            this.groupBox1.Controls.Add(this.fileNameBox);
            this.groupBox1.Location = new System.Drawing.Point(6, 6);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(404, 49);
            this.groupBox1.TabIndex = 8;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Configuration file:";
            // 
            // openFileButton
            // 
            this.openFileButton.Location = new System.Drawing.Point(323, 17);
            this.openFileButton.Name = "openFileButton";
            this.openFileButton.Size = new System.Drawing.Size(75, 23);
            this.openFileButton.TabIndex = 2;
            this.openFileButton.Text = "Open...";
            this.openFileButton.UseVisualStyleBackColor = true;
            this.openFileButton.Click += new System.EventHandler(this.openFileButton_Click);
            // 
            // fileNameBox
            // 
            this.fileNameBox.Location = new System.Drawing.Point(6, 19);
            this.fileNameBox.Name = "fileNameBox";
            this.fileNameBox.Size = new System.Drawing.Size(311, 20);
            this.fileNameBox.TabIndex = 1;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(424, 298);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.toolStrip1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "LOGSYS SPI FLASH programmer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.infoTab.ResumeLayout(false);
            this.eraseTab.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.eraseSizeBox)).EndInit();
            this.programTab.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripComboBox devCableBox;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripProgressBar progressBar;
        private System.Windows.Forms.ToolStripStatusLabel msgLabel;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage eraseTab;
        private System.Windows.Forms.TabPage programTab;
        private System.Windows.Forms.ToolStripComboBox clkFrequencyBox;
        private System.Windows.Forms.ToolStripButton connectButton;
        private System.Windows.Forms.ToolStripButton disconnectButton;
        private System.Windows.Forms.ComboBox eraseTypeBox;
        private System.Windows.Forms.CheckBox verifyCheckBox;
        private System.Windows.Forms.CheckBox eraseCheckBox;
        private System.Windows.Forms.Button openFileButton;
        private System.Windows.Forms.TextBox fileNameBox;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.CheckBox startAddressCheckBox;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.RadioButton blockEraseButton;
        private System.Windows.Forms.RadioButton chipEraseButton;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown eraseSizeBox;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button eraseButton;
        private AddressUpDown eraseHighAddressBox;
        private AddressUpDown eraseLowAddressBox;
        private AddressUpDown programStartAddressBox;
        private System.Windows.Forms.Button programButton;
        private System.Windows.Forms.TabPage infoTab;
        private System.Windows.Forms.ListView informationView;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.CheckBox swapBitsCheckBox;
        private System.Windows.Forms.Button unprotectButton;
    }
}
