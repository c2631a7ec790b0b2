/*
 * These xUnit tests drive MainForm's Download button against a simulated DMX line and check the
 * frames sent for each site type. Download selects a site, clicks, and collects the frames sent
 * since a mark. Firmware writes a temp file whose extension chooses the raw or record path, and
 * Header builds its record header. AssertSync and AssertFrame check the frame layout and the
 * trailing 8-bit sum. The refusal test checks that bad input sends nothing and only sets the
 * status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace pegasus.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// This is the payload expected in the first four frames of every download; its bytes are
        /// compared exactly as they stand.
        /// </summary>
        static readonly byte[] Sync = Enumerable.Repeat((byte)0x94, 25).Concat(new byte[] { 0x63 }).ToArray();

        [Fact]
        public void ZenreroSendsAFirmwareFileRecordByRecord()
        {
            byte[] data = { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80 };
            using (MainForm form = Line.Open(false))
            {
                // Lum ID 5 and 2 records of 4 bytes. The record bytes sum to 0x240, the checksum
                // the completion frame carries high byte first.
                List<byte[]> frames = Download(form, SiteType.Zenrero, Firmware(".fw", Header(new byte[] { 5 }, 2, 4).Concat(data)));
                Assert.Equal(8, frames.Count);
                AssertSync(frames);
                // The start frame carries lum ID 5, the header date 1 2 3 4 and EEPROM flag 0.
                AssertFrame(frames[4], 1, 5, 1, 2, 3, 4, 0);
                AssertFrame(frames[5], 2, data.Take(4));
                AssertFrame(frames[6], 2, data.Skip(4));
                AssertFrame(frames[7], 5, 0x02, 0x40);
                Assert.Equal("Download: done", Line.Status(form));

                // Calibration values go low byte first behind the EEPROM address, the last byte too.
                long mark = Line.Mark();
                // Address 0x010203 goes out as 03 02 01, and -2 goes out as FE FF.
                new ZenreroClass().SendCalibParams(new short[] { 0x1234, -2 }, 0, 0x010203);
                AssertFrame(Line.Frames(mark).Single(), 2, 0x03, 0x02, 0x01, 0x34, 0x12, 0xFE, 0xFF);
            }
        }

        [Fact]
        public void StrandSendsARawImageWithItsEepromAddresses()
        {
            byte[] image = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            using (MainForm form = Line.Open(false))
            {
                Line.Get<TextBox>(form, "txtLumId").Text = "3";
                Line.Get<TextBox>(form, "txtBinAddress").Text = "256";
                // The .bin extension selects raw mode. Lum ID 3 goes into the created header, and
                // the 100 bytes go out as blocks at 256 and 320.
                List<byte[]> frames = Download(form, SiteType.Strand, Firmware(".bin", image));
                Assert.Equal(8, frames.Count);
                AssertSync(frames);
                AssertFrame(frames[4], 1, 3, 7, 12, 10, 0, 1);
                AssertFrame(frames[5], 2, new byte[] { 0x00, 0x01, 0x00 }.Concat(image.Take(64)));
                AssertFrame(frames[6], 2, new byte[] { 0x40, 0x01, 0x00 }.Concat(image.Skip(64)));
                // The raw checksum also adds the address bytes: 0x01 from 256, and 0x40 and 0x01
                // from 320.
                int sum = image.Sum(b => b) + 0x01 + 0x40 + 0x01;
                AssertFrame(frames[7], 5, (byte)(sum >> 8), (byte)sum);
                ProgressBar progress = Line.Get<ProgressBar>(form, "prgDownload");
                Assert.Equal(progress.Maximum, progress.Value);

                long mark = Line.Mark();
                new StrandClass().SendCalibParams(new short[] { 0x1234, -2 }, 0, 0x010203);
                AssertFrame(Line.Frames(mark).Single(), 2, 0x03, 0x02, 0x01, 0x34, 0x12, 0xFE, 0xFF);
            }
        }

        [Fact]
        public void VariliteSendsItsRecordsBehindThePrefix()
        {
            // A Varilite record is the record length plus 3 bytes.
            byte[] data = Enumerable.Range(1, 14).Select(i => (byte)i).ToArray();
            using (MainForm form = Line.Open(false))
            {
                Line.Get<CheckBox>(form, "chkHighSpeed").Checked = false;
                // Two lum IDs, of which only 7 appears in the start frame. Records of 4 + 3 = 7
                // bytes split 1-14 into two frames, and 105 is their sum.
                List<byte[]> frames = Download(form, SiteType.Varilite, Firmware(".fw", Header(new byte[] { 7, 9 }, 2, 4).Concat(data)));
                Assert.Equal(8, frames.Count);
                // Every Varilite frame carries the same two-byte prefix, which is stripped before
                // the common checks.
                Assert.All(frames, f => Assert.Equal(new byte[] { 0xA1, 0xED }, f.Take(2)));
                frames = frames.Select(f => f.Skip(2).ToArray()).ToList();
                AssertSync(frames);
                AssertFrame(frames[4], 1, 7, 1, 2, 3, 4, 0);
                AssertFrame(frames[5], 2, data.Take(7));
                AssertFrame(frames[6], 2, data.Skip(7));
                AssertFrame(frames[7], 5, 0, 105);
                Assert.Equal("Download: done", Line.Status(form));

                // 512 slots and the 2 prefix bytes don't fit one DMX frame: nothing is sent.
                long mark = Line.Mark();
                vUsbDmxClass.tx_special_lowspeed(vUsbDmxClass.USBdevice, 512, new byte[513]);
                vUsbDmxClass.tx_special_highspeed(vUsbDmxClass.USBdevice, 512, new byte[513]);
                Assert.Empty(Line.Since(mark));
            }
        }

        [Fact]
        public void TelrofenShowsTheDeviceAndThePagesOfTheFile()
        {
            // One record of length 2 with 3 slots, after the 128-byte header.
            byte[] show = new byte[128 + 10 + 3 * 10 + 34];
            show[0] = 1;
            show[128 + 5] = 2;
            show[128 + 9] = 3;
            using (MainForm form = Line.Open())
            {
                Line.Select(form, "4A4C00000101");
                // No frames are sent; the device reply and the file only shape the status text.
                Assert.Empty(Download(form, SiteType.Telrofen, Firmware(".shw", show)));
                Assert.Equal("Model ID 0102, software version 01020304, 3 pages", Line.Status(form));
            }
        }

        [Fact]
        public void DownloadRefusesWhatItCannotSend()
        {
            // A header with zero records: Strand rejects it, and NoDef never opens it.
            string noRecords = Firmware(".fw", Header(new byte[] { 5 }, 0, 4));
            using (MainForm form = Line.Open(false))
            {
                Assert.Empty(Download(form, SiteType.NoDef, noRecords));
                Assert.Equal("Please select a site type.", Line.Status(form));
                Assert.Empty(Download(form, SiteType.Strand, noRecords));
                Assert.Equal(noRecords + " is not a valid firmware file.", Line.Status(form));
                // A record and the 3-byte EEPROM address must fit the 248 data bytes of a message.
                string longRecords = Firmware(".fw", Header(new byte[] { 5 }, 1, 246).Concat(new byte[300]));
                foreach (SiteType site in new[] { SiteType.Zenrero, SiteType.Strand, SiteType.Varilite })
                {
                    Assert.Empty(Download(form, site, longRecords));
                    Assert.Equal(longRecords + " is not a valid firmware file.", Line.Status(form));
                }
                // An empty path is reported before any device is needed.
                Assert.Empty(Download(form, SiteType.Telrofen, ""));
                Assert.Equal(RdmClass.GetStatusString(0x0050), Line.Status(form));
            }
        }

        /// <summary>
        /// The mark limits the result to the frames sent by this one click.
        /// </summary>
        static List<byte[]> Download(MainForm form, SiteType site, string file)
        {
            Line.Get<ComboBox>(form, "cmbSiteType").SelectedIndex = (int)site;
            long mark = Line.Mark();
            Line.Enter(form, "txtFile", file, "btnDownload");
            return Line.Frames(mark);
        }

        /// <summary>Date 1 2 3 4, the lum IDs, a blank name, the record count and length, no EEPROM flag.</summary>
        static IEnumerable<byte> Header(byte[] lumIds, int records, int recordLen)
        {
            // The record count and record length are big-endian pairs, so 2 records become 00 02.
            return new byte[] { 1, 2, 3, 4, (byte)lumIds.Length }.Concat(lumIds).Concat(new byte[12])
                .Concat(new byte[] { (byte)(records >> 8), (byte)records, (byte)(recordLen >> 8), (byte)recordLen, 0 });
        }

        static string Firmware(string extension, IEnumerable<byte> bytes)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        static void AssertSync(List<byte[]> frames)
        {
            for (int i = 0; i < 4; i++)
                AssertFrame(frames[i], 2, Sync);
        }

        /// <summary>
        /// A frame is the broadcast address, the command, its own length, a 0, a counter, the
        /// data, and the 8-bit sum of all bytes before it.
        /// </summary>
        static void AssertFrame(byte[] frame, byte command, params byte[] data)
        {
            // Byte 5, the counter, is not checked, and the length byte counts the whole frame.
            Assert.Equal(new byte[] { 0xFF, 0xFF, command, (byte)frame.Length, 0 }, frame.Take(5));
            Assert.Equal(data, frame.Skip(6).Take(frame.Length - 7));
            // For example, bytes summing to 0x1F3 need a last byte of 0xF3.
            Assert.Equal((byte)frame.Take(frame.Length - 1).Sum(b => b), frame.Last());
        }

        static void AssertFrame(byte[] frame, byte command, IEnumerable<byte> data)
        {
            AssertFrame(frame, command, data.ToArray());
        }
    }
}
