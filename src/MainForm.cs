/*
 * Windows Forms front end that finds RDM devices on a USB-DMX line, runs jobs on the one chosen in
 * the list, and downloads firmware or EEPROM images to fixtures. btnDiscover_Click fills the list
 * with UIDs in RdmClass device order, and every job turns the selected index back into a UID
 * through SelectedDevice, so a scan must come first. Downloads go through Download, which drives
 * ZenreroClass, StrandClass or VariliteClass in one sequence: header, sync, start, blocks,
 * completion with checksum. The RdmClass instance opens the dongle in the constructor and closes
 * it when the form closes. Results and errors go to the status line.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace pegasus
{
    public class MainForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListBox lstDevices;
        private System.Windows.Forms.Button btnDiscover;
        private System.Windows.Forms.CheckBox chkIdentify;
        private System.Windows.Forms.TextBox txtLabel;
        private System.Windows.Forms.Button btnLabel;
        private System.Windows.Forms.TextBox txtAddress;
        private System.Windows.Forms.Button btnAddress;
        private System.Windows.Forms.Button btnFactoryReset;
        private System.Windows.Forms.Button btnControl;
        private System.Windows.Forms.ComboBox cmbSiteType;
        private System.Windows.Forms.TextBox txtFile;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.CheckBox chkHighSpeed;
        private System.Windows.Forms.Label lblLumId;
        private System.Windows.Forms.TextBox txtLumId;
        private System.Windows.Forms.Label lblBinAddress;
        private System.Windows.Forms.TextBox txtBinAddress;
        private System.Windows.Forms.Button btnDownload;
        private System.Windows.Forms.ProgressBar prgDownload;
        private System.Windows.Forms.Label lblStatus;

        /// <summary>
        /// Used only to scan and to close the dongle; the jobs call RdmClass statically and depend
        /// on the handle this instance opened.
        /// </summary>
        RdmClass rdm;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The cmbSiteType items must stay in the order of the SiteType values, because the
        /// constructor and btnDownload_Click convert between item index and SiteType with a plain
        /// cast.
        /// </summary>
        private void InitializeComponent()
        {
            this.lstDevices = new System.Windows.Forms.ListBox();
            this.btnDiscover = new System.Windows.Forms.Button();
            this.chkIdentify = new System.Windows.Forms.CheckBox();
            this.txtLabel = new System.Windows.Forms.TextBox();
            this.btnLabel = new System.Windows.Forms.Button();
            this.txtAddress = new System.Windows.Forms.TextBox();
            this.btnAddress = new System.Windows.Forms.Button();
            this.btnFactoryReset = new System.Windows.Forms.Button();
            this.btnControl = new System.Windows.Forms.Button();
            this.cmbSiteType = new System.Windows.Forms.ComboBox();
            this.txtFile = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.chkHighSpeed = new System.Windows.Forms.CheckBox();
            this.lblLumId = new System.Windows.Forms.Label();
            this.txtLumId = new System.Windows.Forms.TextBox();
            this.lblBinAddress = new System.Windows.Forms.Label();
            this.txtBinAddress = new System.Windows.Forms.TextBox();
            this.btnDownload = new System.Windows.Forms.Button();
            this.prgDownload = new System.Windows.Forms.ProgressBar();
            this.lblStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lstDevices
            // 
            this.lstDevices.Location = new System.Drawing.Point(12, 12);
            this.lstDevices.Name = "lstDevices";
            this.lstDevices.Size = new System.Drawing.Size(200, 160);
            this.lstDevices.TabIndex = 0;
            // 
            // btnDiscover
            // 
            this.btnDiscover.Location = new System.Drawing.Point(12, 178);
            this.btnDiscover.Name = "btnDiscover";
            this.btnDiscover.Size = new System.Drawing.Size(200, 23);
            this.btnDiscover.TabIndex = 1;
            this.btnDiscover.Text = "Discover";
            this.btnDiscover.Click += new System.EventHandler(this.btnDiscover_Click);
            // 
            // chkIdentify
            // 
            this.chkIdentify.Location = new System.Drawing.Point(230, 12);
            this.chkIdentify.Name = "chkIdentify";
            this.chkIdentify.Size = new System.Drawing.Size(200, 23);
            this.chkIdentify.TabIndex = 2;
            this.chkIdentify.Text = "Identify";
            this.chkIdentify.CheckedChanged += new System.EventHandler(this.chkIdentify_CheckedChanged);
            // 
            // txtLabel
            // 
            this.txtLabel.Location = new System.Drawing.Point(230, 43);
            this.txtLabel.Name = "txtLabel";
            this.txtLabel.Size = new System.Drawing.Size(150, 20);
            this.txtLabel.TabIndex = 3;
            // 
            // btnLabel
            // 
            this.btnLabel.Location = new System.Drawing.Point(390, 41);
            this.btnLabel.Name = "btnLabel";
            this.btnLabel.Size = new System.Drawing.Size(110, 23);
            this.btnLabel.TabIndex = 4;
            this.btnLabel.Text = "Set Label";
            this.btnLabel.Click += new System.EventHandler(this.btnLabel_Click);
            // 
            // txtAddress
            // 
            this.txtAddress.Location = new System.Drawing.Point(230, 74);
            this.txtAddress.Name = "txtAddress";
            this.txtAddress.Size = new System.Drawing.Size(150, 20);
            this.txtAddress.TabIndex = 5;
            // 
            // btnAddress
            // 
            this.btnAddress.Location = new System.Drawing.Point(390, 72);
            this.btnAddress.Name = "btnAddress";
            this.btnAddress.Size = new System.Drawing.Size(110, 23);
            this.btnAddress.TabIndex = 6;
            this.btnAddress.Text = "Set DMX Address";
            this.btnAddress.Click += new System.EventHandler(this.btnAddress_Click);
            // 
            // btnFactoryReset
            // 
            this.btnFactoryReset.Location = new System.Drawing.Point(230, 105);
            this.btnFactoryReset.Name = "btnFactoryReset";
            this.btnFactoryReset.Size = new System.Drawing.Size(270, 23);
            this.btnFactoryReset.TabIndex = 7;
            this.btnFactoryReset.Text = "Factory Reset";
            this.btnFactoryReset.Click += new System.EventHandler(this.btnFactoryReset_Click);
            // 
            // btnControl
            // 
            this.btnControl.Location = new System.Drawing.Point(230, 136);
            this.btnControl.Name = "btnControl";
            this.btnControl.Size = new System.Drawing.Size(270, 23);
            this.btnControl.TabIndex = 8;
            this.btnControl.Text = "Control";
            this.btnControl.Click += new System.EventHandler(this.btnControl_Click);
            // 
            // cmbSiteType
            // 
            this.cmbSiteType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSiteType.Items.AddRange(new object[] {
            "NoDef",
            "Zenrero",
            "Telrofen",
            "Varilite",
            "Strand"});
            this.cmbSiteType.Location = new System.Drawing.Point(12, 215);
            this.cmbSiteType.Name = "cmbSiteType";
            this.cmbSiteType.Size = new System.Drawing.Size(120, 21);
            this.cmbSiteType.TabIndex = 9;
            // 
            // txtFile
            // 
            this.txtFile.Location = new System.Drawing.Point(140, 215);
            this.txtFile.Name = "txtFile";
            this.txtFile.Size = new System.Drawing.Size(280, 20);
            this.txtFile.TabIndex = 10;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(425, 213);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(75, 23);
            this.btnBrowse.TabIndex = 11;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // chkHighSpeed
            // 
            this.chkHighSpeed.Checked = true;
            this.chkHighSpeed.Location = new System.Drawing.Point(12, 245);
            this.chkHighSpeed.Name = "chkHighSpeed";
            this.chkHighSpeed.Size = new System.Drawing.Size(120, 23);
            this.chkHighSpeed.TabIndex = 12;
            this.chkHighSpeed.Text = "High speed";
            // 
            // lblLumId
            // 
            this.lblLumId.Location = new System.Drawing.Point(140, 249);
            this.lblLumId.Name = "lblLumId";
            this.lblLumId.Size = new System.Drawing.Size(50, 13);
            this.lblLumId.Text = "Lum ID:";
            // 
            // txtLumId
            // 
            this.txtLumId.Location = new System.Drawing.Point(190, 246);
            this.txtLumId.Name = "txtLumId";
            this.txtLumId.Size = new System.Drawing.Size(50, 20);
            this.txtLumId.TabIndex = 13;
            this.txtLumId.Text = "1";
            // 
            // lblBinAddress
            // 
            this.lblBinAddress.Location = new System.Drawing.Point(250, 249);
            this.lblBinAddress.Name = "lblBinAddress";
            this.lblBinAddress.Size = new System.Drawing.Size(90, 13);
            this.lblBinAddress.Text = "EEPROM addr.:";
            // 
            // txtBinAddress
            // 
            this.txtBinAddress.Location = new System.Drawing.Point(340, 246);
            this.txtBinAddress.Name = "txtBinAddress";
            this.txtBinAddress.Size = new System.Drawing.Size(80, 20);
            this.txtBinAddress.TabIndex = 14;
            this.txtBinAddress.Text = "0";
            // 
            // btnDownload
            // 
            this.btnDownload.Location = new System.Drawing.Point(425, 244);
            this.btnDownload.Name = "btnDownload";
            this.btnDownload.Size = new System.Drawing.Size(75, 23);
            this.btnDownload.TabIndex = 15;
            this.btnDownload.Text = "Download";
            this.btnDownload.Click += new System.EventHandler(this.btnDownload_Click);
            // 
            // prgDownload
            // 
            this.prgDownload.Location = new System.Drawing.Point(12, 276);
            this.prgDownload.Name = "prgDownload";
            this.prgDownload.Size = new System.Drawing.Size(488, 20);
            this.prgDownload.TabIndex = 16;
            // 
            // lblStatus
            // 
            this.lblStatus.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblStatus.Location = new System.Drawing.Point(12, 304);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(488, 20);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(512, 334);
            this.Controls.Add(this.lstDevices);
            this.Controls.Add(this.btnDiscover);
            this.Controls.Add(this.chkIdentify);
            this.Controls.Add(this.txtLabel);
            this.Controls.Add(this.btnLabel);
            this.Controls.Add(this.txtAddress);
            this.Controls.Add(this.btnAddress);
            this.Controls.Add(this.btnFactoryReset);
            this.Controls.Add(this.btnControl);
            this.Controls.Add(this.cmbSiteType);
            this.Controls.Add(this.txtFile);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.chkHighSpeed);
            this.Controls.Add(this.lblLumId);
            this.Controls.Add(this.txtLumId);
            this.Controls.Add(this.lblBinAddress);
            this.Controls.Add(this.txtBinAddress);
            this.Controls.Add(this.btnDownload);
            this.Controls.Add(this.prgDownload);
            this.Controls.Add(this.lblStatus);
            this.Name = "MainForm";
            this.Text = "pegasus";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public MainForm()
        {
            InitializeComponent();
            // This must follow InitializeComponent, which adds the items. With NoDef selected, a
            // download only reports that no site type is chosen.
            cmbSiteType.SelectedIndex = (int)SiteType.NoDef;

            // The constructor opens the dongle into RdmClass.hnd.
            rdm = new RdmClass();
            if (!vUsbDmxClass.VUSBDMX_DLL_VERSION_CHECK())
            {
                MessageBox.Show("The VUSBDMX driver is older than version " + vUsbDmxClass.VUSBDMX_DLL_VERSION.ToString("X4") + " that this program needs.");
            }
        }

        /// <summary>
        /// Gives the UID of the device selected in the list; with none selected it says so on the
        /// status line and returns false.
        /// </summary>
        private bool SelectedDevice(out ulong uid)
        {
            // The out parameter must be set on every path; callers stop on false and never use
            // this 0.
            uid = 0;
            if (lstDevices.SelectedIndex < 0)
            {
                lblStatus.Text = "Please select a device.";
                return false;
            }
            // btnDiscover_Click added the UIDs in the order GetUid(0), GetUid(1) and so on, so the
            // list index is also the RdmClass device index.
            uid = RdmClass.GetUid(lstDevices.SelectedIndex);
            return true;
        }

        /// <summary>
        /// 0 means success; any other code is shown with its number and the driver text, for
        /// example "Label failed (-21): Receive (timeout)!".
        /// </summary>
        private void ShowResult(string job, int result)
        {
            if (result == 0)
                lblStatus.Text = job + ": done";
            else
            {
                // The message is read from RdmClass.GetGlobalBuf after this call, not from its
                // return value.
                RdmClass.GetErrorString(result);
                lblStatus.Text = job + " failed (" + result + "): " + RdmClass.GetGlobalBuf();
            }
        }

        /// <summary>
        /// Zenrero, Strand and Varilite have the same member names but no common type, so one
        /// path serves all three through dynamic. A .bin file is a raw EEPROM image, sent with
        /// SendEPFile; Varilite has no such images.
        /// </summary>
        private void Download(dynamic lum, string file)
        {
            // Raw mode needs a .bin extension in any letter case and a class other than
            // VariliteClass. For example, image.BIN sent to Strand goes the raw path, while the
            // same file sent to Varilite must pass ValidateFiles.
            bool raw = !(lum is VariliteClass) && Path.GetExtension(file).ToLower() == ".bin";

            // Raw images have no header, so they skip this check. A header with no records, or
            // with records too long to fit a message beside the EEPROM address, fails here before
            // anything is sent.
            if (!raw && !lum.ValidateFiles(file))
            {
                lblStatus.Text = file + " is not a valid firmware file.";
                return;
            }

            using (BinaryReader binReader = new BinaryReader(File.Open(file, FileMode.Open, FileAccess.Read)))
            {
                if (raw)
                {
                    // A non-numeric Lum ID or address makes Convert.ToInt32 throw, and
                    // btnDownload_Click reports that as "Download failed: ...".
                    lum.binLumId = Convert.ToInt32(txtLumId.Text);
                    lum.binAddress = Convert.ToInt32(txtBinAddress.Text);
                    lum.CreateHeader(binReader, lum.binLumId);
                }
                else
                {
                    lum.ReadHeader(binReader);
                }

                // The send methods add to mChecksum, and SendDownloadComplete reports it. For
                // records 0x10 through 0x80 in steps of 0x10 the total is 0x240, sent as 02 40.
                lum.mChecksum = 0;
                lum.SyncLumComm();
                // VariliteClass holds its lum IDs in an array, and only the first is sent: a
                // header with IDs 7 and 9 starts the download with 7.
                lum.SendStartOSDownload(lum.kBROADCAST_ADDR, lum is VariliteClass ? lum.mLumId[0] : lum.mLumId, lum.dateArray, lum.mEEpromFlag);

                // Each record read moves the stream on, so its position follows the records sent
                // and, for raw images, gives the EEPROM address of the next one.
                prgDownload.Maximum = (int)binReader.BaseStream.Length;
                // Raw images run until the stream is used up, other files for mNumRecords blocks.
                // A 100-byte image goes out as 64 bytes and then 36, so the loop runs twice.
                for (int blk = 0; raw ? binReader.BaseStream.Position < binReader.BaseStream.Length : blk < lum.mNumRecords; blk++)
                {
                    // The address is taken before the block is read. With binAddress 256 the
                    // blocks go to 256 and 320, each sent low byte first.
                    if (raw)
                        lum.SendEPFile(binReader, blk, lum.binAddress + (int)binReader.BaseStream.Position);
                    else
                        lum.SendFile(binReader, blk);
                    // After the last block the position equals the length, so the bar ends full.
                    prgDownload.Value = (int)binReader.BaseStream.Position;
                }

                lum.SendDownloadComplete(lum.kBROADCAST_ADDR, lum.mChecksum);
            }
            lblStatus.Text = "Download: done";
        }

        /// <summary>
        /// For Telrofen nothing is downloaded. The file is checked against the selected device, and
        /// the status shows the model ID, the software version and the page count, for example
        /// "Model ID 0102, software version 01020304, 3 pages". An empty path is reported before a
        /// device is required.
        /// </summary>
        private void CheckTelrofen(string file)
        {
            ulong uid;

            if (file == "")
            {
                lblStatus.Text = RdmClass.GetStatusString(0x0050);
                return;
            }
            if (!SelectedDevice(out uid))
                return;
            if (RdmClass.RdmCheck(uid, file) < 0)
            {
                lblStatus.Text = RdmClass.GetGlobalBuf();
                return;
            }

            // Bytes 2-3 give the model ID and bytes 6-9 the software version, each printed as two
            // hex digits per byte.
            byte[] info = RdmClass.rdmDeviceInfo.bytes;
            lblStatus.Text = string.Format("Model ID {0:X2}{1:X2}, software version {2:X2}{3:X2}{4:X2}{5:X2}, {6} pages",
                info[2], info[3], info[6], info[7], info[8], info[9], new TelrofenClass().getTotalPages(file));
        }

        #region Event Callbacks

        private void btnDiscover_Click(object sender, EventArgs e)
        {
            bool error;
            string result = rdm.myScanDevices(0, out error);

            // The list is rebuilt even after a failed scan, so its indices keep matching GetUid.
            lstDevices.Items.Clear();
            for (int i = 0; i < RdmClass.TotalDevices; i++)
            {
                lstDevices.Items.Add(RdmClass.GetUid(i).ToString("X12"));
            }
            // On success the global buffer holds the summary, such as "Found 3 device(s)".
            lblStatus.Text = error ? result : RdmClass.GetGlobalBuf();
        }

        private void chkIdentify_CheckedChanged(object sender, EventArgs e)
        {
            ulong uid;
            // This runs on every change of the box, including changes made in code. 0xFF turns
            // identify on and 0x00 turns it off.
            if (SelectedDevice(out uid))
                ShowResult("Identify", RdmClass.RdmIdentify(uid, chkIdentify.Checked ? (byte)0xFF : (byte)0x00));
        }

        private void btnLabel_Click(object sender, EventArgs e)
        {
            ulong uid;
            if (SelectedDevice(out uid))
                ShowResult("Label", RdmClass.RdmUpdateLabel(uid, txtLabel.Text));
        }

        private void btnAddress_Click(object sender, EventArgs e)
        {
            ulong uid;
            if (!SelectedDevice(out uid))
                return;
            try
            {
                // The text is passed unparsed. Non-numeric text throws and is caught below, while
                // a number the fixture refuses, such as 513, comes back as a failure code.
                ShowResult("DMX address", RdmClass.RdmUpdateDMXAddress(uid, txtAddress.Text));
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                lblStatus.Text = "DMX address: '" + txtAddress.Text + "' is not a number.";
            }
        }

        private void btnFactoryReset_Click(object sender, EventArgs e)
        {
            ulong uid;
            if (SelectedDevice(out uid))
                ShowResult("Factory reset", RdmClass.RdmFactoryReset(uid));
        }

        private void btnControl_Click(object sender, EventArgs e)
        {
            ulong uid;
            // One buffer serves all three requests, and each reply overwrites the last, so
            // footprint and addr are read before the next request.
            byte[] rxbuf = new byte[RdmClass.MAX_RDM_RX_LEN];
            FixtureControl fixture;

            if (!SelectedDevice(out uid))
                return;

            // DEVICE_INFO data starts at rxbuf[21]: the footprint is at data offset 10, the DMX
            // start address at offset 14.
            int result = RdmClass.RdmGet(uid, 0x0060, ref rxbuf);
            ShowResult("Control", result);
            if (result != 0)
                return;
            // Each value is a big-endian pair: 00 04 gives a footprint of 4, and 00 64 gives
            // address 100.
            int footprint = rxbuf[31] << 8 | rxbuf[32];
            int addr = rxbuf[35] << 8 | rxbuf[36];

            string label = uid.ToString("X12");
            // rxbuf[20] is used as the number of ASCII label bytes from rxbuf[21]. If this request
            // fails, the UID text stays as the label.
            if (RdmClass.RdmGet(uid, 0x0082, ref rxbuf) >= 0)
                label = Encoding.ASCII.GetString(rxbuf, 21, rxbuf[20]);

            // When the fixture answers the slot request, the faders are built from rxbuf.
            // Otherwise they come from the footprint alone.
            if (RdmClass.RdmGet(uid, 0x0120, ref rxbuf) >= 0)
                fixture = new FixtureControl(label, addr, rxbuf, uid, true);
            else
                fixture = new FixtureControl(label, addr, footprint, uid, false);
            fixture.Text = label;
            fixture.Show();
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                    txtFile.Text = dlg.FileName;
            }
        }

        private void btnDownload_Click(object sender, EventArgs e)
        {
            string file = txtFile.Text;

            prgDownload.Value = 0;
            try
            {
                // NoDef and any index without a case fall to default.
                switch ((SiteType)cmbSiteType.SelectedIndex)
                {
                    case SiteType.Zenrero:
                        Download(new ZenreroClass(), file);
                        break;
                    case SiteType.Strand:
                        Download(new StrandClass(), file);
                        break;
                    case SiteType.Varilite:
                        VariliteClass varilite = new VariliteClass();
                        varilite.highSpeed = chkHighSpeed.Checked;
                        Download(varilite, file);
                        break;
                    case SiteType.Telrofen:
                        CheckTelrofen(file);
                        break;
                    default:
                        lblStatus.Text = "Please select a site type.";
                        break;
                }
            }
            catch (Exception ex)
            {
                // This covers a missing file, bad numeric fields and failed sends; the download
                // stops where the exception arose.
                lblStatus.Text = "Download failed: " + ex.Message;
            }
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // After this the VUSBDMX calls on that handle fail.
            rdm.RdmClose();
        }

        #endregion
    }
}
