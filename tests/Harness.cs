using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RelayStub;
using Xunit;

// Every test shares the process environment (XDG_CONFIG_HOME, the printer), so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintRelay.Tests
{
    /// Runs MainForm the way Program.Main joins it, against the relay stand-in started in-process
    /// and the CUPS printer PDF from stubs/printer.sh.
    sealed class Harness : IDisposable
    {
        public const string Key = "pr_test_key_0123456789abcdef";
        public readonly RelayServer Stub;
        public readonly string Home, Archive;
        public MainForm Form;

        public Harness(bool paid)
        {
            Home = Path.Combine(Path.GetTempPath(), "pr-test-" + Guid.NewGuid().ToString("N"));
            Archive = Path.Combine(Home, "archive");
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Stub = new RelayServer(FreePort(), Key);
            Stub.Paid = paid;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public string Image(string name, int width, int height)
        {
            string path = Path.Combine(Home, name + ".png");
            using (var bmp = new Bitmap(width, height))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.FillEllipse(Brushes.Red, 0, 0, width, height);
                bmp.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// Saves the config as the settings dialog would, then opens the main window.
        public void Start(string token = Key, string printer = "PDF", bool autoPrint = true)
        {
            new Config { Server = Stub.Url, Token = token, Printer = printer, AutoPrint = autoPrint, ArchiveDir = Archive }.Save();
            Form = new MainForm();
            Form.Show();
        }

        /// Pumps the message loop until cond holds or the time is up.
        public static bool Until(Func<bool> cond, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static void Pump(int ms) { Until(() => false, ms); }

        Panel Top { get { return Form.Controls.OfType<Panel>().First(p => p.Dock == DockStyle.Top); } }
        public string Status { get { return Top.Controls[0].Text; } }
        public string Tenant { get { return Top.Controls[1].Text; } }
        public ListView List { get { return Form.Controls.OfType<ListView>().First(); } }
        public string RowStatus { get { return List.Items.Count == 0 ? "" : List.Items[0].SubItems[3].Text; } }

        public Button Button(string text)
        {
            return Form.Controls.OfType<FlowLayoutPanel>().First().Controls.OfType<Button>().First(b => b.Text == text);
        }

        public ToolStripItem TrayItem(string text)
        {
            var tray = (NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
            return tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
        }

        public string Archived(string name)
        {
            return Path.Combine(Archive, DateTime.Now.ToString("yyyyMMdd"), name);
        }

        /// PDFs that cups-pdf has written for the printer PDF.
        public static int Pdfs()
        {
            string dir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pdf").Length : 0;
        }

        public void Dispose()
        {
            if (Form != null)
            {
                // Pause so the form's timer starts no poll after this test, and let one in flight end.
                if (!Status.StartsWith("【已暫停】")) Button("暫停列印").PerformClick();
                Pump(1500);
                Form.Dispose();
            }
            Stub.Stop();
            try { Directory.Delete(Home, true); } catch { }
        }
    }
}
