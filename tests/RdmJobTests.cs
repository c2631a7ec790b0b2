/*
 * These xUnit tests cover MainForm's RDM jobs against simulated fixtures: opening and closing the
 * dongle, discovery, identify, label, DMX address, factory reset and live control. Each test opens
 * a form, selects a fixture by UID, and compares the device log or sent frames after a mark with
 * the expected requests and status text. The last tests check that jobs need a selection and that
 * values the fixture refuses are reported and not applied.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace pegasus.Tests
{
    public class RdmJobTests
    {
        /// <summary>
        /// UIDs in the twelve-hex-digit form that lstDevices shows.
        /// </summary>
        const string Wash1 = "4A4C00000101", Wash2 = "4A4C00000102", Spot3 = "4A4C80000203";

        [Fact]
        public void StartOpensTheDongleForEverySenderAndClosingReleasesIt()
        {
            uint version = 0;
            // No using block here, because the test closes the form itself to check that
            // FormClosed releases the handle.
            MainForm form = Line.Open(false);
            Assert.NotEqual(0u, RdmClass.hnd);
            Assert.Equal(RdmClass.hnd, vUsbDmxClass.USBdevice);
            Assert.True(vUsbDmxClass.vusbdmx_device_version(vUsbDmxClass.USBdevice, ref version));
            form.Close();
            Assert.False(vUsbDmxClass.vusbdmx_device_version(RdmClass.hnd, ref version));
        }

        [Fact]
        public void DiscoverListsEveryFixtureOfTheLineEachTime()
        {
            // The UID is the first space-separated field of each fixture line; lines starting with
            // # are skipped.
            var expected = File.ReadLines(Line.Fixtures).Where(l => !l.StartsWith("#")).Select(l => l.Split(' ')[0]).OrderBy(u => u);
            using (MainForm form = Line.Open())
            {
                // The first scan left every fixture muted; the second must unmute them to find them.
                Line.Click(form, "btnDiscover");
                Assert.Equal(expected, Line.Get<ListBox>(form, "lstDevices").Items.Cast<string>().OrderBy(u => u));
                Assert.Equal("Found 3 device(s)", Line.Status(form));
            }
        }

        [Fact]
        public void IdentifyFollowsTheCheckBox()
        {
            using (MainForm form = Line.Open())
            {
                Line.Select(form, Wash1);
                long mark = Line.Mark();
                CheckBox identify = Line.Get<CheckBox>(form, "chkIdentify");
                identify.Checked = true;
                identify.Checked = false;
                // Two changes give two requests, on then off, in that order.
                Assert.Equal(new[] { "identify " + Wash1 + " on", "identify " + Wash1 + " off" }, Line.Since(mark));
                Assert.Equal("Identify: done", Line.Status(form));
            }
        }

        [Fact]
        public void LabelIsSetOnTheFixture()
        {
            using (MainForm form = Line.Open())
            {
                Line.Select(form, Wash2);
                long mark = Line.Mark();
                Line.Enter(form, "txtLabel", "Front", "btnLabel");
                Assert.Equal(new[] { "label " + Wash2 + " Front" }, Line.Since(mark));
                Assert.Equal("Label: done", Line.Status(form));
            }
        }

        [Fact]
        public void DmxAddressIsSetOnTheFixture()
        {
            using (MainForm form = Line.Open())
            {
                Line.Select(form, Wash2);
                long mark = Line.Mark();
                Line.Enter(form, "txtAddress", "20", "btnAddress");
                Assert.Equal(new[] { "address " + Wash2 + " 20" }, Line.Since(mark));
                Assert.Equal("DMX address: done", Line.Status(form));
            }
        }

        [Fact]
        public void FactoryResetBringsBackTheAddress()
        {
            byte[] rxbuf = new byte[RdmClass.MAX_RDM_RX_LEN];
            using (MainForm form = Line.Open())
            {
                Line.Select(form, Wash2);
                // The address is moved to 300 first so the reset has something to undo. The reset
                // address 10 is then read at DEVICE_INFO bytes 35-36.
                Line.Enter(form, "txtAddress", "300", "btnAddress");
                Line.Click(form, "btnFactoryReset");
                Assert.Equal("Factory reset: done", Line.Status(form));
                Assert.Equal(0, RdmClass.RdmGet(0x4A4C00000102, 0x0060, ref rxbuf));
                Assert.Equal(10, rxbuf[35] << 8 | rxbuf[36]);
            }
        }

        [Fact]
        public void ControlFadersDriveTheFixtureChannels()
        {
            using (MainForm form = Line.Open())
            {
                // Wash-1, at address 1, answers SLOT_INFO: its faders carry the slot descriptions.
                Line.Select(form, Wash1);
                FixtureControl wash = OpenControl(form);
                Assert.Equal("Wash-1", wash.Text);
                Assert.Equal(new[] { "Intensity", "Pan", "Tilt" }, FaderLabels(wash));
                long mark = Line.Mark();
                Line.Get<TrackBar>(wash, "tBar2").Value = 200;
                // A fixture at address 1 with fader 2 drives frame byte 1 + 2 - 1 = 2.
                Assert.Equal(200, Line.Frames(mark).Last()[2]);
                wash.Close();
                // Closing the control window sends an all-zero frame.
                Assert.All(Line.Frames(mark).Last(), b => Assert.Equal(0, b));

                // Spot-3, at address 100, does not: its footprint gives the faders.
                Line.Select(form, Spot3);
                FixtureControl spot = OpenControl(form);
                Assert.Equal(new[] { "Channel 1", "Channel 2", "Channel 3", "Channel 4" }, FaderLabels(spot));
                Line.Get<TrackBar>(spot, "tBar4").Value = 9;
                // Address 100 with fader 4 gives byte 103.
                Assert.Equal(9, Line.Frames(mark).Last()[103]);
                spot.Close();
            }
        }

        [Fact]
        public void RdmJobsNeedASelectedDevice()
        {
            using (MainForm form = Line.Open())
            {
                long mark = Line.Mark();
                // Each job stops in SelectedDevice with the same message: nothing is logged and no
                // control window opens.
                foreach (string button in new[] { "btnLabel", "btnAddress", "btnFactoryReset", "btnControl" })
                {
                    Line.Click(form, button);
                    Assert.Equal("Please select a device.", Line.Status(form));
                }
                Line.Get<CheckBox>(form, "chkIdentify").Checked = true;
                Assert.Equal("Please select a device.", Line.Status(form));
                Assert.Empty(Line.Since(mark));
                Assert.Empty(Application.OpenForms.OfType<FixtureControl>());
            }
        }

        [Fact]
        public void DataTheFixtureRefusesIsReportedAndNotApplied()
        {
            using (MainForm form = Line.Open())
            {
                Line.Select(form, Wash2);
                long mark = Line.Mark();
                // Non-numeric text is caught before any request. Address 513 and a 33-character
                // label fail with -21 and leave the log empty.
                Line.Enter(form, "txtAddress", "twenty", "btnAddress");
                Assert.Equal("DMX address: 'twenty' is not a number.", Line.Status(form));
                Line.Enter(form, "txtAddress", "513", "btnAddress");
                Assert.Equal("DMX address failed (-21): Receive (timeout)!", Line.Status(form));
                Line.Enter(form, "txtLabel", new string('x', 33), "btnLabel");
                Assert.Equal("Label failed (-21): Receive (timeout)!", Line.Status(form));
                Assert.Empty(Line.Since(mark));
            }
        }

        static FixtureControl OpenControl(MainForm form)
        {
            Line.Click(form, "btnControl");
            Assert.Equal("Control: done", Line.Status(form));
            // The newest control window is the one this click opened.
            return Application.OpenForms.OfType<FixtureControl>().Last();
        }

        static string[] FaderLabels(FixtureControl fixture)
        {
            return Line.Get<Panel>(fixture, "panFaders").Controls.OfType<Label>().Select(l => l.Text).ToArray();
        }
    }
}
