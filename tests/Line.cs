using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pegasus.Tests
{
    /// <summary>
    /// The stand-in's DMX line: points it at the shipped fixtures file and a log of its own, and
    /// reads back what reached the line.
    /// </summary>
    static class Line
    {
        public static readonly string Fixtures;
        static readonly string log = Path.Combine(Path.GetTempPath(), "vusbdmx-tests.log");

        static Line()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/vusbdmx/fixtures.txt")))
                dir = Path.GetDirectoryName(dir);
            Fixtures = Path.Combine(dir, "stubs/vusbdmx/fixtures.txt");
            Environment.SetEnvironmentVariable("VUSBDMX_FIXTURES", Fixtures);
            Environment.SetEnvironmentVariable("VUSBDMX_LOG", log);
            File.WriteAllText(log, "");
        }

        /// <summary>Shows a MainForm, with the devices discovered when discover is true.</summary>
        public static MainForm Open(bool discover = true)
        {
            MainForm form = new MainForm();
            form.Show();
            if (discover)
                Click(form, "btnDiscover");
            return form;
        }

        public static T Get<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        public static void Click(Form form, string name)
        {
            Get<Button>(form, name).PerformClick();
        }

        /// <summary>Types text into a box, then clicks the button that sends it.</summary>
        public static void Enter(Form form, string box, string text, string button)
        {
            Get<TextBox>(form, box).Text = text;
            Click(form, button);
        }

        public static string Status(Form form)
        {
            return Get<Label>(form, "lblStatus").Text;
        }

        public static void Select(Form form, string uid)
        {
            ListBox list = Get<ListBox>(form, "lstDevices");
            list.SelectedIndex = list.Items.IndexOf(uid);
        }

        public static long Mark()
        {
            return new FileInfo(log).Length;
        }

        /// <summary>The lines logged since mark.</summary>
        public static List<string> Since(long mark)
        {
            using (FileStream fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(mark, SeekOrigin.Begin);
                return new StreamReader(fs).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        /// <summary>The frames with slots sent since mark, breaks left out.</summary>
        public static List<byte[]> Frames(long mark)
        {
            return Since(mark).Where(l => l.StartsWith("tx ") && !l.StartsWith("tx 0:"))
                .Select(l => l.Substring(l.IndexOf(':') + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(b => Convert.ToByte(b, 16)).ToArray())
                .ToList();
        }
    }
}
