/*
 * Drives MainForm end to end through Harness. Each test makes a Harness with its own temp home and
 * config directory, queues jobs on the in-process RelayServer and calls Start, which saves a
 * Config and shows the form. It then pumps the message loop with Harness.Until until the server's
 * ack list, the first row's status or the count of PDFs in ~/PDF reaches the expected value.
 * Disposing the Harness pauses the form, stops the server and deletes the temp home. PDF counts
 * are compared against a baseline because the PDF folder keeps files from earlier tests and runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PrintRelay.Tests
{
    /// One test a job, through MainForm as Program.Main joins it.
    public class JobTests
    {
        [Fact]
        public void PaidTenantJobsAreArchivedPrintedAndAcked()
        {
            using (var h = new Harness(true))
            {
                // Image a is wider than tall and image b is taller than wide.
                string a = h.Image("a", 1200, 400), b = h.Image("b", 400, 600);
                // In a fresh RelayServer ids start at 1001, so id1 is 1001 and id2 is 1002. Both
                // senders get seq 1, while tenant_seq goes 1 and 2, matching the 0001 and 0002
                // prefixes checked below. The slash in "A/B" is expected back as "A_B" in the
                // archived name.
                long id1 = h.Stub.AddJob("王小明", a), id2 = h.Stub.AddJob("A/B", b);
                // The baseline is taken before Start so that only this test's two PDFs are
                // counted.
                int pdfs = Harness.Pdfs();
                h.Start();
                // If the 20 s default wait runs out, the message shows the status line and the
                // first row's status.
                Assert.True(Harness.Until(() => h.Stub.Acks.Count == 2), h.Status + " / " + h.RowStatus);
                Assert.All(h.Stub.Acks, k => Assert.Equal("printed", k.Result));
                // Archived looks in today's yyyyMMdd folder, and the bytes must equal the source
                // image exactly.
                Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(h.Archived("0001_王小明_第1張_" + id1 + ".png")));
                Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(h.Archived("0002_A_B_第1張_" + id2 + ".png")));
                // PDFs can appear after the acks, so this is waited on separately.
                Assert.True(Harness.Until(() => Harness.Pdfs() == pdfs + 2));
                // DEMO is the tenant code that RelayServer puts in every poll body.
                Assert.StartsWith("DEMO", h.Tenant);
            }
        }

        [Fact]
        public void ExpiredTenantDownloadsAndAcksNothing()
        {
            // Paid stays false, so polls report serviceable false and an empty paid_until.
            using (var h = new Harness(false))
            {
                h.Stub.AddJob("amy", h.Image("a", 300, 400));
                h.Start();
                Assert.True(Harness.Until(() => h.Status.Contains("服務已到期")), h.Status);
                // An unserviceable tenant must leave no ack, no archive folder and no list row.
                Assert.Empty(h.Stub.Acks);
                Assert.False(Directory.Exists(h.Archive));
                Assert.Empty(h.List.Items);
            }
        }

        [Fact]
        public void SaveOnlyArchivesAndAcksWithoutPrinting()
        {
            using (var h = new Harness(true))
            {
                long id = h.Stub.AddJob("amy", h.Image("a", 300, 400));
                h.Start(autoPrint: false);
                Assert.True(Harness.Until(() => h.Stub.Acks.Count == 1 && h.RowStatus.StartsWith("已存檔（未自動列印）")), h.RowStatus);
                // Even without printing, the ack result expected is "printed".
                Assert.Equal("printed", h.Stub.Acks[0].Result);
                Assert.True(File.Exists(h.Archived("0001_amy_第1張_" + id + ".png")));
            }
        }

        [Fact]
        public void PrintFailureIsAckedAsFailedWithTheError()
        {
            using (var h = new Harness(true))
            {
                h.Stub.AddJob("amy", h.Image("a", 300, 400));
                // The printer name is unknown, so printing must fail.
                h.Start(printer: "NoSuchPrinter");
                Assert.True(Harness.Until(() => h.Stub.Acks.Count == 1 && h.RowStatus.StartsWith("列印失敗：")), h.RowStatus);
                Assert.Equal("failed", h.Stub.Acks[0].Result);
                // Windows says 找不到印表機; Mono already throws on the unknown name.
                Assert.NotEqual("", h.Stub.Acks[0].Error);
                // The row text is expected to be the prefix followed by the same error string that
                // was sent in the ack.
                Assert.StartsWith("列印失敗：" + h.Stub.Acks[0].Error, h.RowStatus);
            }
        }

        [Fact]
        public void DownloadFailureIsNotAckedAndTheJobComesBack()
        {
            using (var h = new Harness(true))
            {
                string img = h.Image("a", 300, 400);
                byte[] data = File.ReadAllBytes(img);
                h.Stub.AddJob("amy", img);
                // With the file gone the server's files route answers 404, but the job stays
                // queued, since only an ack removes it.
                File.Delete(img);
                h.Start();
                Assert.True(Harness.Until(() => h.RowStatus.StartsWith("下載失敗：伺服器回應 404")), h.RowStatus);
                Assert.Empty(h.Stub.Acks);
                // Restoring the file lets a later poll, which still lists the unacked job,
                // download and print it.
                File.WriteAllBytes(img, data);
                Assert.True(Harness.Until(() => h.Stub.Acks.Count == 1), h.RowStatus);
                Assert.Equal("printed", h.Stub.Acks[0].Result);
            }
        }

        [Fact]
        public void WrongKeyShowsOnTheStatusLine()
        {
            using (var h = new Harness(true))
            {
                // RelayServer answers 401 to any request whose bearer token differs from Key.
                h.Start(token: "pr_wrong_key_0000000000000");
                Assert.True(Harness.Until(() => h.Status.Contains("金鑰無效或已停用")), h.Status);
            }
        }

        [Fact]
        public void PauseFromTheTrayStopsPollingUntilResumed()
        {
            using (var h = new Harness(true))
            {
                h.Start();
                // Waits until polling has started and the status shows the running mark before
                // pausing.
                Assert.True(Harness.Until(() => h.Stub.Polls >= 1 && h.Status.StartsWith("●")), h.Status);
                h.TrayItem("暫停/繼續列印").PerformClick();
                Assert.StartsWith("【已暫停】", h.Status);
                // Gives an in-flight poll time to finish before the baseline count is read.
                Harness.Pump(500);
                int polls = h.Stub.Polls;
                h.Stub.AddJob("amy", h.Image("a", 300, 400));
                Harness.Pump(7000);
                // No poll may happen during the 7 s pause, so the new job is neither fetched nor
                // acked.
                Assert.Equal(polls, h.Stub.Polls);
                Assert.Empty(h.Stub.Acks);
                // Resumes with the window button, while the pause was done from the tray menu.
                h.Button("繼續列印").PerformClick();
                Assert.True(Harness.Until(() => h.Stub.Acks.Count == 1), h.Status);
                Assert.Equal("printed", h.Stub.Acks[0].Result);
            }
        }

        [Fact]
        public void LocalReprintPrintsTheArchivedFileWithoutAck()
        {
            using (var h = new Harness(true))
            {
                int pdfs = Harness.Pdfs();
                h.Stub.AddJob("amy", h.Image("a", 300, 400));
                h.Start();
                // Waits for both the ack and the first PDF, so the reprint's PDF is counted on its
                // own.
                Assert.True(Harness.Until(() => h.Stub.Acks.Count == 1 && Harness.Pdfs() == pdfs + 1), h.RowStatus);
                // Selects the only row, because the reprint button acts on the selection.
                h.List.Items[0].Selected = true;
                h.Button("重印選取").PerformClick();
                Assert.True(Harness.Until(() => h.RowStatus.StartsWith("已重印（本機）")), h.RowStatus);
                Assert.True(Harness.Until(() => Harness.Pdfs() == pdfs + 2));
                // The reprint must not send a second ack.
                Assert.Single(h.Stub.Acks);
            }
        }

        [Fact]
        public void OpenFolderStartsExplorerOnTheArchive()
        {
            // Four levels up from the test binaries, then stubs. It is put first on PATH (':' is
            // the Unix separator) so executables there are found first, and finally restores the
            // old PATH.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
            try
            {
                using (var h = new Harness(false))
                {
                    h.Start();
                    h.Button("開啟存檔資料夾").PerformClick();
                    // Only checks that the archive folder exists after the click.
                    Assert.True(Directory.Exists(h.Archive));
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void TestPageReachesThePrinter()
        {
            int pdfs = Harness.Pdfs();
            // Calls Printer directly, with no form or server.
            Printer.PrintTestPage("PDF");
            Assert.True(Harness.Until(() => Harness.Pdfs() == pdfs + 1));
        }

        [Fact]
        public void SettingsDialogSavesConfigAndStartAtLogin()
        {
            using (var h = new Harness(false))
            {
                // CreateSubKey opens the Run key or creates it, so it exists before AutoStart is
                // read or written. The handle is disposed at once.
                Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();
                using (var f = new SettingsForm(new Config()))
                {
                    f.Show();
                    // Controls returns boxes in depth-first control order. The test uses index 0
                    // for the server, 1 for the token and 2 for the archive folder.
                    var boxes = Controls<TextBox>(f);
                    var save = Controls<Button>(f).First(b => b.Text == "儲存");
                    // A plain http address is refused with a message and the dialog stays open.
                    boxes[0].Text = h.Stub.Url.Replace("https://", "http://");
                    boxes[1].Text = Harness.Key;
                    Assert.True(ClosesMessageBox(save.PerformClick));
                    // The refused save must leave Result null.
                    Assert.Null(f.Result);
                    boxes[0].Text = h.Stub.Url;
                    boxes[2].Text = h.Archive;
                    // Expected to turn AutoPrint off (checked below), while the second box turns
                    // on start at login.
                    Controls<CheckBox>(f)[0].Checked = false;
                    Controls<CheckBox>(f)[1].Checked = true;
                    save.PerformClick();
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                    // Saving is done here explicitly, as Harness.Start does for the form.
                    f.Result.Save();
                }
                var c = Config.Load();
                Assert.Equal(new[] { h.Stub.Url, Harness.Key, "PDF", h.Archive }, new[] { c.Server, c.Token, c.Printer, c.ArchiveDir });
                Assert.False(c.AutoPrint);
                Assert.True(Config.AutoStart);
                // Turning start at login back off leaves the Run key as later tests expect.
                Config.AutoStart = false;
                Assert.False(Config.AutoStart);
            }
        }

        /// Runs act and closes the message box that it shows; false if none was shown.
        static bool ClosesMessageBox(Action act)
        {
            // The timer is the Windows Forms one, so its ticks run on the UI thread inside the
            // modal loop that act enters. That is how the open box is found and closed while act
            // is still running.
            bool shown = false;
            using (var t = new Timer { Interval = 200 })
            {
                t.Tick += (s, e) =>
                {
                    // Any modal form counts as the message box.
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal);
                    if (box != null) { shown = true; box.Close(); }
                };
                t.Start();
                act();
            }
            return shown;
        }

        /// <summary>
        /// Recursive, so nested panels are searched. A parent comes before its children.
        /// </summary>
        static List<T> Controls<T>(Control root) where T : Control
        {
            var all = new List<T>();
            foreach (Control c in root.Controls)
            {
                if (c is T) all.Add((T)c);
                all.AddRange(Controls<T>(c));
            }
            return all;
        }
    }
}
