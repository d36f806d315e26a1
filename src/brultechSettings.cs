/*
 * Shows and edits the settings of the plugin passed to the constructor, and mirrors the shared
 * pl_logger in a Log tab. On Load the form copies values into the controls from the plugin's
 * getters: address and port, connection state, logging interval, data-log flag and file, and
 * net-metering choice. It also loads the logger's existing text into the list and subscribes
 * UpdateLog for new entries and HandleStatusChange for plugin status events. Control handlers pass
 * each change straight back through the plugin's setters or the logger's static members. Both
 * subscribed callbacks may run on other threads, so they re-post themselves to the window thread
 * before touching controls.
 */
namespace RALLADEX
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// The window is hidden on Close rather than disposed, so the subscriptions made in the Load
    /// handler stay in place while it is hidden.
    /// </summary>
    public class brultechSettings : Form
    {
        private IContainer components;
        internal Button Cancel_Button;
        internal Button Apply_Button;
        private TableLayoutPanel TableLayoutPanel1;
        internal TableLayoutPanel tableLayoutPanel2;
        internal Button button1;
        internal Button button2;
        internal TabControl TabControl1;
        internal TabPage TabPage1;
        internal Label ConnectionStatus;
        internal Label Label3;
        internal Label Version;
        internal Label title_text;
        internal TabPage TabPage3;
        internal Button Save;
        internal CheckBox LogEnabled;
        internal Button clear;
        internal ListBox LogLB;
        internal SaveFileDialog SaveFileDialog1;
        internal Label label4;
        internal TextBox IPAddressTB;
        internal Label label5;
        private PictureBox pictureBox1;
        private Label label7;
        internal ComboBox LevelcomboBox;
        internal TextBox PortNumTB;
        internal Label label1;
        private ComboBox intervalCB;
        private Label label2;
        private GroupBox groupBox1;
        private RadioButton radioButton2;
        private RadioButton radioButton1;
        private Button button3;
        private SaveFileDialog datalogFileDialog;
        private GroupBox groupBox2;
        private CheckBox checkBox1;
        private TextBox dataLogFName;
        /// <summary>
        /// Holds the last string read from the plugin, which may be either a bare address or
        /// address and port joined by a colon.
        /// </summary>
        public string m_ip_address = "";
        private static uint NOTICE = pl_logger.IL_NOTICE;
        public plugin brultech_plugin;

        /// <summary>
        /// Only the plugin reference is stored here; the controls stay empty until the Load handler
        /// calls SetupConfigTab.
        /// </summary>
        public brultechSettings(plugin parent)
        {
            this.brultech_plugin = parent;
            this.InitializeComponent();
        }

        private void Apply_Button_Click(object sender, EventArgs e)
        {
            // Only the address box is logged; the port is joined afterwards.
            pl_logger.WriteEntry(NOTICE, "IP Address Set to " + this.IPAddressTB.Text + ".");
            string ipAddress = this.IPAddressTB.Text;
            // An empty port box sends the address alone; otherwise, for example, address text A
            // and port 8000 become "A:8000", the form SetupConfigTab splits back into the two
            // boxes.
            if (this.PortNumTB.Text != "")
            {
                ipAddress = ipAddress + ":" + this.PortNumTB.Text;
            }
            this.brultech_plugin.SetIpAddress(ipAddress);
        }

        /// <summary>
        /// FileName still holds the last chosen path after Cancel, so only an OK with a path sets
        /// the file.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            DialogResult result = this.datalogFileDialog.ShowDialog();
            string fileName = this.datalogFileDialog.FileName;
            if ((result == DialogResult.OK) && (fileName != ""))
            {
                this.brultech_plugin.SetDataLogging(fileName);
                this.dataLogFName.Text = fileName;
            }
        }

        private void Cancel_Button_Click(object sender, EventArgs e)
        {
            // Hide keeps the form, its handlers and its subscriptions alive, so it can be shown
            // again without reloading.
            base.Hide();
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            // Checked is also set by SetupConfigTab, and that raises this handler whenever the
            // value changes, sending the plugin's own value back to it.
            if (this.checkBox1.Checked)
            {
                this.brultech_plugin.EnableDataLogging(true);
            }
            else
            {
                this.brultech_plugin.EnableDataLogging(false);
            }
        }

        private void clear_Click(object sender, EventArgs e)
        {
            // Empties both the logger's stored text and the on-screen list, so a later Save Log
            // writes only entries that come after this.
            pl_logger.Clear();
            this.LogLB.Items.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        public void HandleStatusChange(object sender, statusEventArgs e)
        {
            // The collector thread raises this; the controls are changed on the window's thread.
            if (this.InvokeRequired)
            {
                // BeginInvoke queues the call and returns at once, so the thread that raised the
                // status event does not wait on the window.
                this.BeginInvoke(new StatusUpdate(this.HandleStatusChange), sender, e);
                return;
            }
            // Re-reads every plugin setting shown on the Configuration tab, not only the
            // connection state, so unsaved edits in the boxes are overwritten.
            this.SetupConfigTab();
        }

        /// <summary>
        /// Builds the controls and wires their events; layout is suspended on each container while
        /// properties are set and resumed at the end so positions are computed once.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(brultechSettings));
            this.TableLayoutPanel1 = new TableLayoutPanel();
            this.Cancel_Button = new Button();
            this.Apply_Button = new Button();
            this.tableLayoutPanel2 = new TableLayoutPanel();
            this.button1 = new Button();
            this.button2 = new Button();
            this.TabControl1 = new TabControl();
            this.TabPage1 = new TabPage();
            this.button3 = new Button();
            this.groupBox1 = new GroupBox();
            this.radioButton2 = new RadioButton();
            this.radioButton1 = new RadioButton();
            this.intervalCB = new ComboBox();
            this.label2 = new Label();
            this.PortNumTB = new TextBox();
            this.label1 = new Label();
            this.pictureBox1 = new PictureBox();
            this.label5 = new Label();
            this.label4 = new Label();
            this.IPAddressTB = new TextBox();
            this.ConnectionStatus = new Label();
            this.Label3 = new Label();
            this.Version = new Label();
            this.title_text = new Label();
            this.TabPage3 = new TabPage();
            this.label7 = new Label();
            this.LevelcomboBox = new ComboBox();
            this.Save = new Button();
            this.LogEnabled = new CheckBox();
            this.clear = new Button();
            this.LogLB = new ListBox();
            this.SaveFileDialog1 = new SaveFileDialog();
            this.datalogFileDialog = new SaveFileDialog();
            this.groupBox2 = new GroupBox();
            this.dataLogFName = new TextBox();
            this.checkBox1 = new CheckBox();
            this.TableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.TabControl1.SuspendLayout();
            this.TabPage1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((ISupportInitialize)this.pictureBox1).BeginInit();
            this.TabPage3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            base.SuspendLayout();
            this.TableLayoutPanel1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.TableLayoutPanel1.ColumnCount = 2;
            this.TableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52.05479f));
            this.TableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47.94521f));
            this.TableLayoutPanel1.Controls.Add(this.Cancel_Button, 1, 0);
            this.TableLayoutPanel1.Location = new Point(0, 0);
            this.TableLayoutPanel1.Name = "TableLayoutPanel1";
            this.TableLayoutPanel1.RowCount = 1;
            this.TableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
            this.TableLayoutPanel1.Size = new Size(200, 100);
            this.TableLayoutPanel1.TabIndex = 0;
            this.Cancel_Button.Anchor = AnchorStyles.None;
            this.Cancel_Button.DialogResult = DialogResult.Cancel;
            this.Cancel_Button.Location = new Point(0x77, 0x26);
            this.Cancel_Button.Name = "Cancel_Button";
            this.Cancel_Button.Size = new Size(0x41, 0x17);
            this.Cancel_Button.TabIndex = 9;
            this.Cancel_Button.Text = "Close";
            this.Apply_Button.Anchor = AnchorStyles.None;
            this.Apply_Button.Location = new Point(4, 3);
            this.Apply_Button.Name = "Apply_Button";
            this.Apply_Button.Size = new Size(0x43, 0x17);
            this.Apply_Button.TabIndex = 8;
            this.Apply_Button.Text = "Apply";
            this.tableLayoutPanel2.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.tableLayoutPanel2.ColumnCount = 2;
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52.05479f));
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47.94521f));
            this.tableLayoutPanel2.Controls.Add(this.button1, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.button2, 0, 0);
            this.tableLayoutPanel2.Location = new Point(0x1ee, 0x1bb);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            this.tableLayoutPanel2.Size = new Size(0x98, 0x24);
            this.tableLayoutPanel2.TabIndex = 0x16;
            this.button1.Anchor = AnchorStyles.None;
            this.button1.DialogResult = DialogResult.Cancel;
            this.button1.Location = new Point(0x53, 6);
            this.button1.Name = "button1";
            this.button1.Size = new Size(0x41, 0x17);
            this.button1.TabIndex = 9;
            this.button1.Text = "Close";
            this.button1.Click += new EventHandler(this.Cancel_Button_Click);
            this.button2.Anchor = AnchorStyles.None;
            this.button2.Location = new Point(6, 6);
            this.button2.Name = "button2";
            this.button2.Size = new Size(0x43, 0x17);
            this.button2.TabIndex = 8;
            this.button2.Text = "Apply";
            this.button2.Click += new EventHandler(this.Apply_Button_Click);
            this.TabControl1.Controls.Add(this.TabPage1);
            this.TabControl1.Controls.Add(this.TabPage3);
            this.TabControl1.Location = new Point(12, 12);
            this.TabControl1.Name = "TabControl1";
            this.TabControl1.SelectedIndex = 0;
            this.TabControl1.Size = new Size(0x27a, 0x1a9);
            this.TabControl1.TabIndex = 0x15;
            this.TabPage1.Controls.Add(this.groupBox2);
            this.TabPage1.Controls.Add(this.groupBox1);
            this.TabPage1.Controls.Add(this.intervalCB);
            this.TabPage1.Controls.Add(this.label2);
            this.TabPage1.Controls.Add(this.PortNumTB);
            this.TabPage1.Controls.Add(this.label1);
            this.TabPage1.Controls.Add(this.pictureBox1);
            this.TabPage1.Controls.Add(this.label5);
            this.TabPage1.Controls.Add(this.label4);
            this.TabPage1.Controls.Add(this.IPAddressTB);
            this.TabPage1.Controls.Add(this.ConnectionStatus);
            this.TabPage1.Controls.Add(this.Label3);
            this.TabPage1.Controls.Add(this.Version);
            this.TabPage1.Controls.Add(this.title_text);
            this.TabPage1.Cursor = Cursors.Default;
            this.TabPage1.Location = new Point(4, 0x16);
            this.TabPage1.Name = "TabPage1";
            this.TabPage1.Padding = new Padding(3);
            this.TabPage1.Size = new Size(0x272, 0x18f);
            this.TabPage1.TabIndex = 0;
            this.TabPage1.Text = "Configuration";
            this.TabPage1.UseVisualStyleBackColor = true;
            this.button3.Location = new Point(0x8a, 0x1a);
            this.button3.Name = "button3";
            this.button3.Size = new Size(0x6f, 0x17);
            this.button3.TabIndex = 0x35;
            this.button3.Text = "Set DataLog File";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new EventHandler(this.button3_Click);
            this.groupBox1.Controls.Add(this.radioButton2);
            this.groupBox1.Controls.Add(this.radioButton1);
            this.groupBox1.Location = new Point(0x1b, 0xf3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(0x10a, 100);
            this.groupBox1.TabIndex = 0x34;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Net Metering";
            this.radioButton2.AutoSize = true;
            this.radioButton2.Location = new Point(0x1b, 0x37);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new Size(130, 0x11);
            this.radioButton2.TabIndex = 1;
            this.radioButton2.TabStop = true;
            this.radioButton2.Text = "Channel 2 - Channel 1";
            this.radioButton2.UseVisualStyleBackColor = true;
            this.radioButton2.CheckedChanged += new EventHandler(this.radioButton2_CheckedChanged);
            this.radioButton1.AutoSize = true;
            this.radioButton1.Location = new Point(0x1b, 0x20);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new Size(130, 0x11);
            this.radioButton1.TabIndex = 0;
            this.radioButton1.TabStop = true;
            this.radioButton1.Text = "Channel 1 - Channel 2";
            this.radioButton1.UseVisualStyleBackColor = true;
            this.radioButton1.CheckedChanged += new EventHandler(this.radioButton1_CheckedChanged);
            this.intervalCB.FormattingEnabled = true;
            this.intervalCB.Items.AddRange(new object[] { "1 second", "2 seconds", "5 seconds", "10 seconds", "15 seconds", "30 seconds", "45 seconds", "60 seconds", "120 seconds" });
            this.intervalCB.Location = new Point(0x6c, 0xc1);
            this.intervalCB.Name = "intervalCB";
            this.intervalCB.Size = new Size(0x5e, 0x15);
            this.intervalCB.TabIndex = 0x33;
            this.intervalCB.SelectionChangeCommitted += new EventHandler(this.intervalCB_SelectionChangeCommitted);
            this.label2.AutoSize = true;
            this.label2.Location = new Point(0x18, 0xc4);
            this.label2.Name = "label2";
            this.label2.Size = new Size(0x4f, 13);
            this.label2.TabIndex = 50;
            this.label2.Text = "logging Interval";
            this.PortNumTB.Location = new Point(0x58, 0xa4);
            this.PortNumTB.MaxLength = 6;
            this.PortNumTB.Name = "PortNumTB";
            this.PortNumTB.Size = new Size(0x72, 20);
            this.PortNumTB.TabIndex = 0x31;
            this.label1.AutoSize = true;
            this.label1.Location = new Point(0x18, 0xa7);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x1a, 13);
            this.label1.TabIndex = 0x30;
            this.label1.Text = "Port";
            this.pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
            this.pictureBox1.Location = new Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(0x60, 0x60);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 0x2f;
            this.pictureBox1.TabStop = false;
            this.label5.AutoSize = true;
            this.label5.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label5.Location = new Point(0x6f, 0x53);
            this.label5.Name = "label5";
            this.label5.Size = new Size(0xae, 13);
            this.label5.TabIndex = 0x2e;
            this.label5.Text = "Copyright (C) 2008, Jane Doe";
            this.label5.Click += new EventHandler(this.label5_Click);
            this.label4.AutoSize = true;
            this.label4.Location = new Point(0x18, 0x8e);
            this.label4.Name = "label4";
            this.label4.Size = new Size(0x3a, 13);
            this.label4.TabIndex = 0x2d;
            this.label4.Text = "IP Address";
            this.IPAddressTB.Location = new Point(0x58, 0x8b);
            this.IPAddressTB.MaxLength = 0x10;
            this.IPAddressTB.Name = "IPAddressTB";
            this.IPAddressTB.Size = new Size(0x72, 20);
            this.IPAddressTB.TabIndex = 0x2c;
            this.ConnectionStatus.AutoSize = true;
            this.ConnectionStatus.Location = new Point(0x1b4, 0x8e);
            this.ConnectionStatus.Name = "ConnectionStatus";
            this.ConnectionStatus.Size = new Size(0x49, 13);
            this.ConnectionStatus.TabIndex = 0x2a;
            this.ConnectionStatus.Text = "Disconnected";
            this.Label3.AutoSize = true;
            this.Label3.Location = new Point(0x11f, 0x8e);
            this.Label3.Name = "Label3";
            this.Label3.Size = new Size(0x8f, 13);
            this.Label3.TabIndex = 0x29;
            this.Label3.Text = "BrulTech Connection Status:";
            this.Version.AutoSize = true;
            this.Version.Location = new Point(0x6f, 0x44);
            this.Version.Name = "Version";
            this.Version.Size = new Size(0x2a, 13);
            this.Version.TabIndex = 30;
            this.Version.Text = "Version";
            this.title_text.AutoSize = true;
            this.title_text.Font = new Font("Microsoft Sans Serif", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.title_text.Location = new Point(0x6f, 0x21);
            this.title_text.Name = "title_text";
            this.title_text.Size = new Size(0x101, 0x11);
            this.title_text.TabIndex = 0x1d;
            this.title_text.Text = "RallaDex  Plug-in Configuration";
            this.TabPage3.Controls.Add(this.label7);
            this.TabPage3.Controls.Add(this.LevelcomboBox);
            this.TabPage3.Controls.Add(this.Save);
            this.TabPage3.Controls.Add(this.LogEnabled);
            this.TabPage3.Controls.Add(this.clear);
            this.TabPage3.Controls.Add(this.LogLB);
            this.TabPage3.Location = new Point(4, 0x16);
            this.TabPage3.Name = "TabPage3";
            this.TabPage3.Size = new Size(0x272, 0x18f);
            this.TabPage3.TabIndex = 2;
            this.TabPage3.Text = "Log";
            this.TabPage3.UseVisualStyleBackColor = true;
            this.label7.AutoSize = true;
            this.label7.Location = new Point(0xaf, 0x176);
            this.label7.Name = "label7";
            this.label7.Size = new Size(0x36, 13);
            this.label7.TabIndex = 0x2c;
            this.label7.Text = "Log Level";
            this.LevelcomboBox.FormattingEnabled = true;
            this.LevelcomboBox.Items.AddRange(new object[] { "Error", "Warning", "Notice", "Debug" });
            this.LevelcomboBox.Location = new Point(0xeb, 0x170);
            this.LevelcomboBox.Name = "LevelcomboBox";
            this.LevelcomboBox.Size = new Size(0x79, 0x15);
            this.LevelcomboBox.TabIndex = 0x2b;
            this.LevelcomboBox.SelectedIndexChanged += new EventHandler(this.LevelcomboBox_SelectedIndexChanged);
            this.Save.Location = new Point(0x1c1, 0x16c);
            this.Save.Name = "Save";
            this.Save.Size = new Size(0x4b, 0x17);
            this.Save.TabIndex = 5;
            this.Save.Text = "Save Log";
            this.Save.UseVisualStyleBackColor = true;
            this.Save.Click += new EventHandler(this.save_Click);
            this.LogEnabled.AutoSize = true;
            this.LogEnabled.Location = new Point(4, 370);
            this.LogEnabled.Name = "LogEnabled";
            this.LogEnabled.Size = new Size(0x56, 0x11);
            this.LogEnabled.TabIndex = 4;
            this.LogEnabled.Text = "Log Enabled";
            this.LogEnabled.UseVisualStyleBackColor = true;
            this.LogEnabled.CheckedChanged += new EventHandler(this.LogEnabled_CheckedChanged);
            this.clear.Location = new Point(530, 0x16c);
            this.clear.Name = "clear";
            this.clear.Size = new Size(0x4b, 0x17);
            this.clear.TabIndex = 3;
            this.clear.Text = "Clear Log";
            this.clear.UseVisualStyleBackColor = true;
            this.clear.UseWaitCursor = true;
            this.clear.Click += new EventHandler(this.clear_Click);
            this.LogLB.FormattingEnabled = true;
            this.LogLB.Location = new Point(3, 3);
            this.LogLB.Name = "LogLB";
            this.LogLB.SelectionMode = SelectionMode.MultiExtended;
            this.LogLB.Size = new Size(0x25a, 0x163);
            this.LogLB.TabIndex = 2;
            this.SaveFileDialog1.Filter = "ISY Logs|*.log|All files|*.*";
            this.SaveFileDialog1.Title = "ISY Plug-in Save Log";
            this.SaveFileDialog1.FileOk += new CancelEventHandler(this.SaveFileDialog1_FileOk);
            this.groupBox2.Controls.Add(this.dataLogFName);
            this.groupBox2.Controls.Add(this.checkBox1);
            this.groupBox2.Controls.Add(this.button3);
            this.groupBox2.Location = new Point(0x14c, 0xf3);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(0x105, 100);
            this.groupBox2.TabIndex = 0x36;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Data Loggin";
            this.dataLogFName.Enabled = false;
            this.dataLogFName.Location = new Point(6, 0x45);
            this.dataLogFName.Name = "dataLogFName";
            this.dataLogFName.Size = new Size(0xf3, 20);
            this.dataLogFName.TabIndex = 0x37;
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new Point(6, 30);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new Size(0x7e, 0x11);
            this.checkBox1.TabIndex = 0x36;
            this.checkBox1.Text = "Enable Data Logging";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new EventHandler(this.checkBox1_CheckedChanged);
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(0x292, 0x1eb);
            base.Controls.Add(this.tableLayoutPanel2);
            base.Controls.Add(this.TabControl1);
            base.Name = "brultechSettings";
            this.Text = "RallaDex Settings";
            base.Load += new EventHandler(this.brultechSettings_Load);
            this.TableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.TabControl1.ResumeLayout(false);
            this.TabPage1.ResumeLayout(false);
            this.TabPage1.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((ISupportInitialize)this.pictureBox1).EndInit();
            this.TabPage3.ResumeLayout(false);
            this.TabPage3.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            base.ResumeLayout(false);
        }

        private void SetupConfigTab()
        {
            this.m_ip_address = this.brultech_plugin.GetIpAddress();
            // Split on the colon: "A:8000" gives "A" and "8000". Only the first two pieces are
            // used.
            if (this.m_ip_address.Contains(":"))
            {
                string[] addressParts = this.m_ip_address.Split(new char[] { ':' });
                this.IPAddressTB.Text = addressParts[0];
                this.PortNumTB.Text = addressParts[1];
            }
            else
            {
                this.IPAddressTB.Text = this.m_ip_address;
                this.PortNumTB.Text = "";
            }
            if (this.brultech_plugin.GetStatus())
            {
                this.ConnectionStatus.Text = "Connected";
                this.ConnectionStatus.ForeColor = Color.Green;
            }
            else
            {
                this.ConnectionStatus.Text = "Disconnected";
                this.ConnectionStatus.ForeColor = Color.Red;
            }
            int interval = this.brultech_plugin.GetInterval();
            // Inverse of intervalCB_SelectionChangeCommitted: seconds map back to list position,
            // and any value not in the list shows index 0. Setting SelectedIndex in code does not
            // raise SelectionChangeCommitted, so this does not call SetInterval.
            switch (interval)
            {
                case 1:
                    this.intervalCB.SelectedIndex = 0;
                    break;

                case 2:
                    this.intervalCB.SelectedIndex = 1;
                    break;

                case 5:
                    this.intervalCB.SelectedIndex = 2;
                    break;

                case 10:
                    this.intervalCB.SelectedIndex = 3;
                    break;

                case 15:
                    this.intervalCB.SelectedIndex = 4;
                    break;

                case 30:
                    this.intervalCB.SelectedIndex = 5;
                    break;

                case 45:
                    this.intervalCB.SelectedIndex = 6;
                    break;

                case 60:
                    this.intervalCB.SelectedIndex = 7;
                    break;

                case 120:
                    this.intervalCB.SelectedIndex = 8;
                    break;

                default:
                    this.intervalCB.SelectedIndex = 0;
                    break;
            }
            this.checkBox1.Checked = this.brultech_plugin.GetDataLogEnable();
            this.dataLogFName.Text = this.brultech_plugin.GetDataLogFName();
            // "ch1" selects radioButton2 ("Channel 2 - Channel 1"); any other value, including an
            // unset one, selects radioButton1.
            if (this.brultech_plugin.GetNetMetering() == "ch1")
            {
                this.radioButton1.Checked = false;
                this.radioButton2.Checked = true;
            }
            else
            {
                this.radioButton1.Checked = true;
                this.radioButton2.Checked = false;
            }
        }

        private void brultechSettings_Load(object sender, EventArgs e)
        {
            // Version and BuildDate are static members of plugin, so this runs without querying
            // the connection.
            this.Version.Text = plugin.Version + "   " + plugin.BuildDate;
            this.SetupConfigTab();
            this.LogEnabled.Checked = pl_logger.Enabled;
            try
            {
                this.LevelcomboBox.SelectedIndex = pl_logger.Level;
            }
            catch
            {
                pl_logger.WriteEntry("Failed to set log level to " + pl_logger.Level.ToString());
            }
            // The logger's text is split on carriage returns, and empty pieces are dropped so
            // blank rows do not appear.
            string[] lines = pl_logger.ToString().Split(new char[] { '\r' });
            foreach (string line in lines)
            {
                if (line != "")
                {
                    this.LogLB.Items.Add(line);
                }
            }
            // Both subscriptions are made in the Load handler, which a form raises once, before it
            // is first shown.
            pl_logger.AddClient(new pl_logger.EventClient(this.UpdateLog));
            this.brultech_plugin.status_subscribers += new StatusUpdate(this.HandleStatusChange);
        }

        public void UpdateCredentials(string uname, string pword, string ip)
        {
            this.IPAddressTB.Text = ip;
        }

        public void UpdateLog(string msg)
        {
            // Worker threads log too; the list is changed on the window's thread.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new pl_logger.EventClient(this.UpdateLog), msg);
                return;
            }
            // While the box is unchecked, incoming entries are not added to the list; they are not
            // queued for later.
            if (this.LogEnabled.Checked)
            {
                this.LogLB.Items.Add(msg);
                // Scrolls so the newest entry sits on the bottom row. With the list's height of
                // 355 and an item height of 13, 27 rows fit, so with 40 items TopIndex becomes 13
                // and items 13 to 39 show.
                int visibleRows = this.LogLB.Height / this.LogLB.ItemHeight;
                this.LogLB.TopIndex = this.LogLB.Items.Count - visibleRows;
            }
        }

        private void label5_Click(object sender, EventArgs e)
        {
        }

        private void LevelcomboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The list order matches the logger's level numbers, so the index is stored unchanged.
            pl_logger.Level = this.LevelcomboBox.SelectedIndex;
        }

        private void LogEnabled_CheckedChanged(object sender, EventArgs e)
        {
            if (this.LogEnabled.Checked)
            {
                pl_logger.Enabled = true;
            }
            else
            {
                pl_logger.Enabled = false;
            }
        }

        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            // radioButton1 ("Channel 1 - Channel 2") sends "ch2", the value SetupConfigTab maps
            // back to this button.
            this.brultech_plugin.SetNetMetering("ch2");
        }

        private void radioButton2_CheckedChanged(object sender, EventArgs e)
        {
            this.brultech_plugin.SetNetMetering("ch1");
        }

        /// <summary>
        /// As with the data-log dialog, Cancel leaves the earlier FileName in place, so the log is
        /// saved only on OK.
        /// </summary>
        private void save_Click(object sender, EventArgs e)
        {
            DialogResult result = this.SaveFileDialog1.ShowDialog();
            string fileName = this.SaveFileDialog1.FileName;
            if ((result == DialogResult.OK) && (fileName != ""))
            {
                // The logger writes its own stored text, which is kept separately from what the
                // list box shows.
                pl_logger.Save(fileName);
            }
        }

        private void SaveFileDialog1_FileOk(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// SelectedIndex maps to seconds in list order: 0..8 give 1, 2, 5, 10, 15, 30, 45, 60 and
        /// 120. Any other index, including -1 when nothing is selected, sends 1.
        /// </summary>
        private void intervalCB_SelectionChangeCommitted(object sender, EventArgs e)
        {
            switch (this.intervalCB.SelectedIndex)
            {
                case 0:
                    this.brultech_plugin.SetInterval(1);
                    break;

                case 1:
                    this.brultech_plugin.SetInterval(2);
                    break;

                case 2:
                    this.brultech_plugin.SetInterval(5);
                    break;

                case 3:
                    this.brultech_plugin.SetInterval(10);
                    break;

                case 4:
                    this.brultech_plugin.SetInterval(15);
                    break;

                case 5:
                    this.brultech_plugin.SetInterval(30);
                    break;

                case 6:
                    this.brultech_plugin.SetInterval(45);
                    break;

                case 7:
                    this.brultech_plugin.SetInterval(60);
                    break;

                case 8:
                    this.brultech_plugin.SetInterval(120);
                    break;

                case 9:
                    this.brultech_plugin.SetInterval(300);
                    break;

                default:
                    this.brultech_plugin.SetInterval(1);
                    break;
            }
        }


        /// <summary>
        /// IComparer for ListViewItems that orders them by the text of the sub-item at Column. When
        /// Numeric is true, that text is parsed and compared as a decimal. Numeric starts false, so
        /// text comparison is used unless it is set.
        /// </summary>
        internal class ListComparer : IComparer
        {
            private int column;
            private bool numeric;

            public ListComparer(int columnIndex)
            {
                this.Column = columnIndex;
            }

            public int Compare(object x, object y)
            {
                // The casts throw if either argument is not a ListViewItem, and indexing throws if
                // an item has fewer sub-items than Column + 1.
                ListViewItem itemX = (ListViewItem) x;
                ListViewItem itemY = (ListViewItem) y;
                if (this.Numeric)
                {
                    decimal valueX;
                    decimal valueY;
                    // Text that does not parse counts as 0, so "abc" ties with "0" and sorts below
                    // "5".
                    try
                    {
                        valueX = decimal.Parse(itemX.SubItems[this.Column].Text);
                    }
                    catch
                    {
                        valueX = 0M;
                    }
                    try
                    {
                        valueY = decimal.Parse(itemY.SubItems[this.Column].Text);
                    }
                    catch
                    {
                        valueY = 0M;
                    }
                    return decimal.Compare(valueX, valueY);
                }
                // string.Compare with two arguments uses the current culture's rules, not ordinal
                // order.
                return string.Compare(itemX.SubItems[this.Column].Text, itemY.SubItems[this.Column].Text);
            }

            public int Column
            {
                get
                {
                    return this.column;
                }
                set
                {
                    this.column = value;
                }
            }

            public bool Numeric
            {
                get
                {
                    return this.numeric;
                }
                set
                {
                    this.numeric = value;
                }
            }
        }
    }
}
