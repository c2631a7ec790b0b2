/*
 * Shows one DMX fixture as a window of vertical faders, one per channel, and sends a full 513-byte
 * DMX frame to the USB widget whenever a fader moves. Either constructor stores the fixture's
 * start address and RDM device ID, builds the slot list (plain numbering or parsed from an RDM
 * reply buffer), and sends an all-zero frame. The Load handler then lays out a fader, caption and
 * number box for each slot. Fader and number box keep each other in step through the shared
 * Refreshing flag. All writes go into the one dmx array, which closing the form zeroes and sends
 * again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace pegasus
{
    public class FixtureControl : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblFixture;
        private System.Windows.Forms.Panel panFaders;
        private System.Windows.Forms.Label lblWarning;

        Slot_Info[] slots;
        /// <summary>
        /// RDM device ID used by RdmGetDesc when fetching slot captions.
        /// </summary>
        ulong device_ID = 0;

        /// <summary>
        /// Set while a fader change is being applied, so the number-box update it causes does not
        /// loop back into the fader.
        /// </summary>
        private bool Refreshing = false;

        private bool has_slot_desc;

        /// <summary>
        /// Zero-based offset, the fixture address minus one. Adding a 1-based channel number gives
        /// the frame index: with address 10, channel 1 writes dmx[10].
        /// </summary>
        private int DMX_Address = 1;
        /// <summary>
        /// Whole DMX frame: index 0 is the start code and 1 to 512 are the channels. It is always
        /// sent at its full 513 bytes.
        /// </summary>
        private byte[] dmx = new byte[513];

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FixtureControl));
            this.lblFixture = new System.Windows.Forms.Label();
            this.panFaders = new System.Windows.Forms.Panel();
            this.lblWarning = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblFixture
            // 
            this.lblFixture.AutoSize = true;
            this.lblFixture.Location = new System.Drawing.Point(13, 13);
            this.lblFixture.Name = "lblFixture";
            this.lblFixture.Size = new System.Drawing.Size(48, 13);
            this.lblFixture.TabIndex = 0;
            this.lblFixture.Text = "lblFixture";
            // 
            // panFaders
            // 
            this.panFaders.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panFaders.AutoScroll = true;
            this.panFaders.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panFaders.Location = new System.Drawing.Point(5, 30);
            this.panFaders.Name = "panFaders";
            this.panFaders.Size = new System.Drawing.Size(780, 241);
            this.panFaders.TabIndex = 1;
            // 
            // lblWarning
            // 
            this.lblWarning.AutoSize = true;
            this.lblWarning.ForeColor = System.Drawing.Color.Red;
            this.lblWarning.Location = new System.Drawing.Point(61, 13);
            this.lblWarning.Name = "lblWarning";
            this.lblWarning.Size = new System.Drawing.Size(0, 13);
            this.lblWarning.TabIndex = 2;
            // 
            // FixtureControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(790, 275);
            this.Controls.Add(this.lblWarning);
            this.Controls.Add(this.panFaders);
            this.Controls.Add(this.lblFixture);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FixtureControl";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "FixtureControl";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FixtureControl_FormClosing);
            this.Load += new System.EventHandler(this.FixtureControl_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region Constructors
        public FixtureControl(string lbl, int addr, int num_channels, ulong dev, bool slot_description)
        {
            int slot_end = num_channels;
            InitializeComponent();

            this.lblFixture.Text = lbl;
            // Places the warning text directly to the right of the fixture name.
            lblWarning.Location = new Point(lblFixture.Location.X + lblFixture.Size.Width, lblFixture.Location.Y);
            
            DMX_Address = addr - 1;

            device_ID = dev;

            has_slot_desc = slot_description;

            // Example: address 510 with 5 channels gives 509 + 5 = 514, so the warning shows and
            // Load stops after the fader for channel 512.
            if (DMX_Address + slot_end > 512)
            {
                lblWarning.Text = "Fixture channels exceed DMX channel 512. Only showing channels within DMX 512 range.";
            }

            // Clear the contents of the dmx array.
            for (int i = 0; i < 513; i++)
            {
                dmx[i] = 0;
            }

            slots = new Slot_Info[slot_end];
            for (int i = 0; i < slot_end; i++)
            {

                // Without a reply buffer, each slot is simply numbered from 0 upward.
                slots[i] = new Slot_Info((ushort)i);
            }

            // clear the dmx values (including the start code)
            vUsbDmxClass.tx_dmx(vUsbDmxClass.USBdevice, 513, dmx);
        }


        public FixtureControl(string lbl, int addr, byte[] rxbuf, ulong dev, bool slot_description)
        {
            // define the start at rxbuf[20]
            int buf_ptr = 20;
            // This is a byte count, and each slot takes 5 bytes (2 for the number, 1 for the type,
            // 2 for the label). For example, 15 gives 3 channels; 255 at most gives 51.
            int num_slots = rxbuf[buf_ptr];
            int num_channels = num_slots / 5;

            InitializeComponent();

            this.lblFixture.Text = lbl;
            lblWarning.Location = new Point(lblFixture.Location.X + lblFixture.Size.Width + 5, lblFixture.Location.Y);

            DMX_Address = addr - 1;

            device_ID = dev;

            has_slot_desc = slot_description;

            if (DMX_Address + num_channels > 512)
            {
                lblWarning.Text = "Fixture channels exceed DMX channel 512. Only showing channels within DMX 512 range.";
            }

            // clear the contents of the dmx array.
            for (int i = 0; i < 513; i++)
            {
                dmx[i] = 0;
            }

            slots = new Slot_Info[num_channels];

            // bufptr starts at 21 because the sublength, propID
            // and the property count has been consumed
            buf_ptr++;
            // Each record is read as a big-endian slot number, a type byte and a big-endian label.
            // Since buf_ptr starts at 21 and grows by 5, the bound allows at most 46 records.
            for (int i = 0; (i < num_channels) && (buf_ptr + 5 < 256); i++)
            {
                ushort slot_num = 0;
                ushort slot_label = 0;
                byte type = 0;

                slot_num = (ushort)(rxbuf[buf_ptr++] << 8);
                slot_num |= rxbuf[buf_ptr++];
                type = rxbuf[buf_ptr++];
                slot_label = (ushort)(rxbuf[buf_ptr++] << 8);
                slot_label |= rxbuf[buf_ptr++];

                slots[i] = new Slot_Info(slot_num, type, slot_label);
            }

            // clear the dmx values (including the start code)
            vUsbDmxClass.tx_dmx(vUsbDmxClass.USBdevice, 513, dmx);

        }
        #endregion

        #region Event Callbacks

        private void FixtureControl_Load(object sender, EventArgs e)
        {
            int i;
            int x = 0;
            int cur_y = 20;
            int cur_x = 30;
            int tBar_width = 42;
            int width_padding = 30;
            byte[] slot_param = new byte[2];
            byte[] descbuf = new byte[256];

            // The bound keeps i + addr at or below 512. With address 510, only i = 0 to 2 get
            // faders.
            for (i = 0; (i < slots.Length) && ((i + DMX_Address) < 512); i++)
            {
                // check that the next fader will not be outside the viewable
                // area of the panel
                if (cur_x + tBar_width + (tBar_width + width_padding) * (i - x) >= panFaders.Width )
                {
                    // With the 780-pixel panel, 30 + 42 + 72k reaches 780 at k = 10, so each row
                    // holds ten faders before starting 200 pixels lower.
                    cur_y += 200;
                    x = i;
                }

                TrackBar tBar = new TrackBar();
                Label lbl = new Label();
                NumericUpDown txt = new NumericUpDown();

                // Making these all vertical faders, so these two properties can be assigned 
                // outside the loop to all fader objects.
                //
                tBar.Orientation = Orientation.Vertical;
                tBar.Size = new Size(tBar_width, 150); // Orientation changes WxH to HxW

                // x counts faders in the current row, so i - x is the column index and each column
                // is 72 pixels wide.
                tBar.Location = new Point(cur_x + (tBar.Width + width_padding) * (i-x), cur_y);

                tBar.Minimum = 0;
                tBar.Maximum = 255;
                tBar.Name = "tBar" + (i + 1).ToString();
                tBar.Tag = (i + 1);  // we use 'Tag' here to store the array address that this fader is pointing at. Tag is a loosly 
                // defined, generic data type. While the convention is to check what's in tag with a GetType().ToString()
                // call, I'm going to cheat here becuase I know what I put in it. I'm positive. Really.
                tBar.ValueChanged += new EventHandler(tBar_ValueChanged);

                // The caption sits 15 pixels above the fader and is centred on it by widening it
                // by the padding.
                lbl.Location = new Point(tBar.Left - width_padding / 2, tBar.Top - 15);
                lbl.Size = new Size(width_padding + tBar_width, 15);
                lbl.BringToFront();
                                
                // The slot index i goes into the request as two big-endian bytes.
                slot_param[0] = (byte)(i >> 8);
                slot_param[1] = (byte)(i);
                if (has_slot_desc)
                {
                    if (RdmClass.RdmGetDesc(device_ID, 0x121, slot_param, 2, ref descbuf) >= 0)
                    {
                        // The length byte at descbuf[20] counts three bytes before the text, so
                        // characters come from descbuf[23] up to descbuf[20 + len]. For example, a
                        // length of 7 copies five characters, and a failed request leaves the
                        // caption blank.
                        for (int ptr = 20, j = 3; j <= descbuf[ptr]; j++)  // str_len includes the sub-command, 
                            // the property ID and the length bytes 
                            // so those don't count as part of the
                            // string length
                            lbl.Text += (char)descbuf[j + ptr];
                    }
                }
                else
                    lbl.Text = "Channel " + (i + 1).ToString();

                // The number box sits 5 pixels below the fader and shares its Tag, so either
                // control can find the other by name.
                txt.Location = new Point(tBar.Left - width_padding / 2, tBar.Top + tBar.Height + 5);
                txt.Size = new Size(tBar_width, 15);
                txt.Name = "num" + (i + 1).ToString();
                txt.Tag = (i + 1);
                txt.Maximum = 255;
                txt.Minimum = 0;
                txt.Value = 0;

                txt.ValueChanged += new EventHandler(num_ValueChanged);
                txt.KeyDown += new KeyEventHandler(num_KeyDown);

                panFaders.Controls.Add(tBar);
                panFaders.Controls.Add(lbl);
                panFaders.Controls.Add(txt);
            }

            panFaders.Focus();
        }

        private void tBar_ValueChanged(object sender, EventArgs e)
        {
            // Skips the update while a change is already being applied.
            if (Refreshing) return;

            Refreshing = true;
            TrackBar tBar = (TrackBar)sender;

            // look up the NumericUpDown control
            NumericUpDown num = (NumericUpDown)panFaders.Controls["num" + tBar.Tag.ToString()];

            // the tag stores the DMX address within the data packet where that NumericUpDown control's 
            // value should be written to.
            dmx[(int)tBar.Tag + DMX_Address] = (byte)tBar.Value;

            // Send the updated DMX contents to the widget
            vUsbDmxClass.tx_dmx(vUsbDmxClass.USBdevice, 513, dmx);
            // Setting num.Value raises num_ValueChanged, which returns at once because Refreshing
            // is still true.
            num.Value = tBar.Value;
            Refreshing = false;
        }

        private void num_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Return)
            {
                NumericUpDown num = (NumericUpDown)sender;
                // Enter on an emptied box resets it to 0. If the value changes, num_ValueChanged
                // then moves the fader to zero.
                if (num.Text == "")
                {
                    num.Value = 0;
                }
            }
        }

        private void num_ValueChanged(object sender, EventArgs e)
        {
            if (Refreshing) return;

            NumericUpDown num = (NumericUpDown)sender;

            // Only the fader is moved here. Its ValueChanged handler does the frame write and the
            // send, so both controls take the same path to the device.
            TrackBar tBar = (TrackBar)panFaders.Controls["tBar" + num.Tag.ToString()];
            tBar.Value = (int)num.Value;
        }

        private void txt_KeyDown(object sender, KeyEventArgs e)
        {
            TextBox txt = (TextBox)sender;
            TrackBar tBar = (TrackBar)panFaders.Controls["tBar" + txt.Tag.ToString()];
            if (e.KeyCode == Keys.Return)
            {
                if (txt.Text.Length > 0)
                {
                    // Numbers above 255 are clamped to the fader maximum. Setting tBar.Value then
                    // runs tBar_ValueChanged, which updates the frame.
                    int ival = Convert.ToInt32(txt.Text);
                    if (ival > 255)
                    {
                        ival = 255;
                    }
                    tBar.Value = ival;
                }
            }
        }

        private void FixtureControl_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Starts at 1, so the start code in dmx[0] stays as it is. All channels are cleared,
            // not just this fixture's, before the frame is sent.
            for (int i = 1; i <= 512; i++)
            {
                dmx[i] = 0;

            }
            vUsbDmxClass.tx_dmx(vUsbDmxClass.USBdevice, 513, dmx);
        }

        #endregion
    }
}
