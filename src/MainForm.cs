/*
 * A tray-resident window that polls the server on a timer, downloads each returned job, saves it
 * into a dated archive folder, prints it and acknowledges it, showing each step in a job list.
 * Each timer tick calls PollAsync, which uses the busy flag so that at most one PollOnce runs at a
 * time on a thread-pool thread. PollOnce hands each job to ProcessJob, which reports progress
 * through UpsertRow. Code running off the UI thread reaches controls through BeginInvoke, directly
 * or via SetStatus and UpsertRow, which marshal themselves. Closing the window only hides it;
 * ExitApp sets exiting so that the close goes through.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PrintRelay
{
    /// Main window: status, live job list, pause button. Runs in the tray.
    internal class MainForm : Form
    {
        /// <summary>
        /// Serves both as the timer interval and as the balloon-tip timeout used when the window is
        /// hidden.
        /// </summary>
        const int PollMs = 3000;

        /// <summary>
        /// Not readonly because ShowSettings replaces it with a new object; PollOnce builds a fresh
        /// Api from it on every cycle, so new settings apply from the next poll.
        /// </summary>
        Config cfg;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        readonly NotifyIcon tray = new NotifyIcon();
        readonly Label lblStatus = new Label();
        readonly Label lblTenant = new Label();
        readonly ListView list = new ListView();
        readonly Button btnPause = new Button(), btnReprint = new Button(),
                        btnFolder = new Button(), btnSettings = new Button(),
                        btnTest = new Button();
        /// <summary>
        /// Maps a job id to its list row, so repeated status updates for the same job rewrite one
        /// row instead of adding new rows.
        /// </summary>
        readonly Dictionary<long, ListViewItem> rows = new Dictionary<long, ListViewItem>();
        readonly HashSet<long> unacked = new HashSet<long>();   // printed, but the ack failed
        /// <summary>
        /// An int rather than a bool so Interlocked.CompareExchange can switch it from 0 to 1
        /// atomically; it stays 1 while a poll is queued or running.
        /// </summary>
        int busy;           // polling in flight
        /// <summary>
        /// Checked before a poll starts and again between jobs, so pausing takes effect after the
        /// job currently being processed.
        /// </summary>
        bool paused;
        /// <summary>
        /// Lets FormClosing tell a confirmed exit apart from the user closing the window.
        /// </summary>
        bool exiting;
        /// <summary>
        /// Incremented only after a successful automatic print in ProcessJob; manual reprints do
        /// not change it.
        /// </summary>
        int printedToday;

        public MainForm()
        {
            cfg = Config.Load();
            Text = Program.AppName + " " + Program.Version;
            Width = 860; Height = 540;
            MinimumSize = new Size(560, 360);
            Font = new Font("Microsoft JhengHei UI", 10f);
            Icon = MakeIcon();
            StartPosition = FormStartPosition.CenterScreen;

            var top = new Panel { Dock = DockStyle.Top, Height = 66,
                Padding = new Padding(12, 8, 12, 4), BackColor = Color.FromArgb(27, 26, 23) };
            lblTenant.Dock = DockStyle.Top; lblTenant.Height = 28;
            lblTenant.ForeColor = Color.White;
            lblTenant.Font = new Font("Microsoft JhengHei UI", 13f, FontStyle.Bold);
            lblStatus.Dock = DockStyle.Top; lblStatus.Height = 24;
            lblStatus.ForeColor = Color.FromArgb(220, 214, 200);
            // Controls docked to the same edge stack in reverse order of addition, so lblTenant,
            // added last, sits above lblStatus.
            top.Controls.Add(lblStatus); top.Controls.Add(lblTenant);

            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.GridLines = true;
            list.HideSelection = false;
            list.Columns.Add("總#", 60);
            list.Columns.Add("客人", 220);
            list.Columns.Add("送出時間", 160);
            list.Columns.Add("狀態", 300);
            list.DoubleClick += (s, e) => OpenSelected();

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48,
                Padding = new Padding(8, 6, 8, 6), FlowDirection = FlowDirection.LeftToRight };
            foreach (Button b in new[] { btnPause, btnReprint, btnFolder, btnTest, btnSettings })
            {
                b.AutoSize = true; b.Height = 32; bar.Controls.Add(b);
            }
            btnPause.Text = "暫停列印"; btnPause.Click += (s, e) => TogglePause();
            btnReprint.Text = "重印選取"; btnReprint.Click += (s, e) => ReprintSelected();
            btnFolder.Text = "開啟存檔資料夾"; btnFolder.Click += (s, e) => OpenFolder();
            btnTest.Text = "印測試頁"; btnTest.Click += (s, e) => TestPrint();
            btnSettings.Text = "設定"; btnSettings.Click += (s, e) => ShowSettings();

            // The Fill list is added first so the bottom bar and the top panel, added later, claim
            // their edges and the list takes the remaining space.
            Controls.Add(list);
            Controls.Add(bar);
            Controls.Add(top);

            // Tray
            tray.Icon = Icon;
            tray.Text = Program.AppName;
            tray.Visible = true;
            tray.DoubleClick += (s, e) => ShowWindow();
            var menu = new ContextMenuStrip();
            menu.Items.Add("開啟視窗", null, (s, e) => ShowWindow());
            menu.Items.Add("暫停/繼續列印", null, (s, e) => TogglePause());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("結束列印端", null, (s, e) => ExitApp());
            tray.ContextMenuStrip = menu;

            timer.Interval = PollMs;
            // Tick fires on the UI thread; PollAsync only queues the work and returns at once.
            timer.Tick += (s, e) => PollAsync();

            // An incomplete configuration opens the settings dialog before the first poll, and an
            // empty printer is replaced by the system default and saved; the immediate PollAsync
            // avoids waiting one interval for the first check.
            Load += (s, e) =>
            {
                if (!cfg.IsComplete) ShowSettings();
                if (cfg.Printer == "") { cfg.Printer = Printer.DefaultPrinter(); cfg.Save(); }
                SetStatus("連線中…");
                timer.Start();
                PollAsync();
            };
            FormClosing += (s, e) =>
            {
                // Only a close started by the user is cancelled and turned into hiding; other
                // close reasons pass through.
                if (!exiting && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                    tray.ShowBalloonTip(PollMs, Program.AppName,
                        "列印端仍在背景執行，收到單會自動列印。", ToolTipIcon.Info);
                }
            };
        }

        /// <summary>
        /// Draws a 32×32 printer-like glyph; GetHicon creates a separate icon handle, so disposing
        /// the bitmap afterwards leaves the returned Icon usable.
        /// </summary>
        static Icon MakeIcon()
        {
            using (var bmp = new Bitmap(32, 32))
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                g.FillRectangle(new SolidBrush(Color.FromArgb(200, 54, 29)), 2, 10, 28, 14);
                g.FillRectangle(Brushes.White, 8, 2, 16, 10);
                g.FillRectangle(Brushes.White, 8, 20, 16, 10);
                g.DrawRectangle(Pens.Black, 8, 20, 16, 10);
                g.DrawLine(Pens.Black, 11, 24, 21, 24);
                g.DrawLine(Pens.Black, 11, 27, 18, 27);
                return Icon.FromHandle(bmp.GetHicon());
            }
        }

        void ShowWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); }

        void ExitApp()
        {
            if (MessageBox.Show("結束後就不會自動列印了，確定要結束？", Program.AppName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Set before Close so the FormClosing handler does not cancel the close; the tray icon
            // is hidden so it does not remain after exit.
            exiting = true;
            tray.Visible = false;
            timer.Stop();
            Close();
            Application.Exit();
        }

        void SetStatus(string text)
        {
            // Called from the polling thread as well, so it reposts itself to the UI thread; the
            // paused marker reflects the state at display time.
            if (InvokeRequired) { BeginInvoke(new Action<string>(SetStatus), text); return; }
            lblStatus.Text = (paused ? "【已暫停】" : "") + text;
        }

        void TogglePause()
        {
            // Resuming does not poll at once; the next timer tick picks up waiting jobs.
            paused = !paused;
            btnPause.Text = paused ? "繼續列印" : "暫停列印";
            SetStatus(paused ? "暫停中，新單會留在伺服器，按「繼續列印」補印" : "恢復列印");
        }

        void PollAsync()
        {
            if (paused || !cfg.IsComplete) return;
            // When a previous poll is still running, for example on a slow connection taking
            // longer than PollMs, this tick is skipped rather than queued.
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { PollOnce(); }
                catch (Exception ex)
                {
                    // Any exception not handled inside ProcessJob ends the poll here; the status
                    // shows the time, the next tick retries, and finally always clears busy.
                    SetStatus("⚠ " + Api.Explain(ex) + "　" + DateTime.Now.ToString("HH:mm:ss") + " 會自動重試");
                }
                finally { Interlocked.Exchange(ref busy, 0); }
            });
        }

        void PollOnce()
        {
            var api = new Api(cfg);
            PollResult r = api.Poll();
            BeginInvoke(new Action(() =>
            {
                // Tenant labels are updated before the serviceable check, so they show even when
                // service has lapsed.
                lblTenant.Text = r.TenantCode + "　" + r.TenantName;
                Text = Program.AppName + " — " + r.TenantCode;
            }));
            if (!r.Serviceable)
            {
                SetStatus("⚠ 服務已到期（" + r.PaidUntil + "），請繳費後恢復列印");
                return;
            }
            foreach (var job in r.Jobs)
            {
                // Remaining jobs in this batch are left unprocessed for a later poll.
                if (paused) break;
                ProcessJob(api, job);
            }
            SetStatus("● 連線正常　今日已印 " + printedToday + " 張　最後檢查 " + DateTime.Now.ToString("HH:mm:ss")
                      + "　印表機：" + cfg.Printer);
        }

        /// Jobs: download → archive → print → ack.
        void ProcessJob(Api api, Job job)
        {
            // A job that printed but whose ack failed comes back; it is only acked, not printed again.
            if (unacked.Contains(job.Id)) { api.Ack(job, ok: true); unacked.Remove(job.Id); return; }
            UpsertRow(job, "下載中…");
            try
            {
                // A failure either downloading or writing the archive file lands in the same
                // handler and is reported as a download failure.
                job.LocalFile = SaveToArchive(job, api.Download(job));
            }
            catch (Exception ex)
            {
                UpsertRow(job, "下載失敗：" + Api.Explain(ex));
                return;   // no ack
            }

            if (!cfg.AutoPrint)
            {
                UpsertRow(job, "已存檔（未自動列印）");
                // With automatic printing off, the job is archived and acknowledged as successful
                // without printing.
                api.Ack(job, ok: true);
                return;
            }
            try
            {
                Printer.PrintImage(job.LocalFile, cfg.Printer, job.TenantSeq + " " + job.Label);
                // A failing Ack is swallowed so the print is still counted and shown as printed.
                try { api.Ack(job, ok: true); } catch { unacked.Add(job.Id); }
                printedToday++;
                // A PrintCount above zero, as reported by the server, marks the row as a reprint.
                UpsertRow(job, job.PrintCount > 0 ? "已重印" : "已列印");
                BeginInvoke(new Action(() =>
                    tray.ShowBalloonTip(2000, "已列印", job.Label, ToolTipIcon.None)));
            }
            catch (Exception ex)
            {
                UpsertRow(job, "列印失敗：" + ex.Message);
                // A failure to report the print error is ignored; the row still shows the failure.
                try { api.Ack(job, ok: false, error: ex.Message); } catch { }
            }
        }

        /// Files go to {ArchiveDir}\{yyyyMMdd}\ named with the tenant's own seq.
        string SaveToArchive(Job job, byte[] data)
        {
            // The date folder comes from the local clock at save time, not from the job's SentAt.
            string dir = Path.Combine(cfg.ArchiveDir, DateTime.Now.ToString("yyyyMMdd"));
            Directory.CreateDirectory(dir);
            // Example: TenantSeq 7, sender "A/B", Seq 2, Id 9001 gives "0007_A_B_第2張_9001.png"; D4
            // pads to four digits, and larger numbers are written in full.
            string name = string.Format("{0:D4}_{1}_第{2}張_{3}.png",
                job.TenantSeq, SafeName(job.Sender), job.Seq, job.Id);
            string path = Path.Combine(dir, name);
            // Overwrites an existing file with the same name, so a job delivered again on the same
            // day replaces its earlier copy.
            File.WriteAllBytes(path, data);
            return path;
        }

        static string SafeName(string s)
        {
            // Replaces every character not allowed in file names with '_' and keeps at most the
            // first 40 characters.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Length > 40 ? s.Substring(0, 40) : s;
        }

        /// ───────── list ─────────
        void UpsertRow(Job job, string status)
        {
            if (InvokeRequired) { BeginInvoke(new Action<Job, string>(UpsertRow), job, status); return; }
            ListViewItem row;
            // New rows are inserted at the top, so the list reads newest first.
            if (!rows.TryGetValue(job.Id, out row))
            {
                row = new ListViewItem(new[] {
                    job.TenantSeq.ToString(), job.Sender + " 第 " + job.Seq + " 張", job.SentAt, ""});
                rows[job.Id] = row;
                list.Items.Insert(0, row);
                // Caps the list at 500 rows by removing the bottom, oldest row.
                if (list.Items.Count > 500) list.Items.Remove(list.Items[list.Items.Count - 1]);
            }
            // Tag is refreshed to the latest Job object so that LocalFile, set during processing,
            // is available to reprint and open.
            row.Tag = job;
            row.SubItems[3].Text = status + "　" + DateTime.Now.ToString("HH:mm:ss");
            // Failure rows are coloured by status prefix, so changing those status texts changes
            // the colouring.
            row.ForeColor = (status.StartsWith("列印失敗") || status.StartsWith("下載失敗"))
                ? Color.FromArgb(200, 54, 29) : SystemColors.WindowText;
        }

        Job SelectedJob()
        {
            if (list.SelectedItems.Count == 0) return null;
            // Only the first selected row is used.
            return list.SelectedItems[0].Tag as Job;
        }

        void ReprintSelected()
        {
            var picked = new List<Job>();
            foreach (ListViewItem it in list.SelectedItems)
            {
                var j = it.Tag as Job;
                // Only jobs whose archived file still exists are reprinted; they print from the
                // local copy without contacting the server.
                if (j != null && j.LocalFile != null && File.Exists(j.LocalFile)) picked.Add(j);
            }
            if (picked.Count == 0)
            {
                MessageBox.Show("請先在清單點選要重印的單（可按 Ctrl 多選）。", Program.AppName);
                return;
            }
            foreach (var j in picked)
            {
                try { Printer.PrintImage(j.LocalFile, cfg.Printer, j.Label); UpsertRow(j, "已重印（本機）"); }
                catch (Exception ex) { UpsertRow(j, "列印失敗：" + ex.Message); }
            }
        }

        void OpenSelected()
        {
            Job j = SelectedJob();
            // Does nothing when no row is selected or the archived file is gone.
            if (j != null && j.LocalFile != null && File.Exists(j.LocalFile))
                System.Diagnostics.Process.Start(j.LocalFile);
        }

        void OpenFolder()
        {
            // Creates the folder first so Explorer is not asked to open a missing path; the quotes
            // keep paths with spaces intact.
            Directory.CreateDirectory(cfg.ArchiveDir);
            System.Diagnostics.Process.Start("explorer.exe", "\"" + cfg.ArchiveDir + "\"");
        }

        void TestPrint()
        {
            try { Printer.PrintTestPage(cfg.Printer); MessageBox.Show("測試頁已送到：" + cfg.Printer, Program.AppName); }
            catch (Exception ex) { MessageBox.Show("列印失敗：" + ex.Message, Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        void ShowSettings()
        {
            using (var f = new SettingsForm(cfg))
            {
                // Cancel leaves cfg untouched; on OK the dialog's new Config replaces it, is saved
                // and polled with immediately.
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    cfg = f.Result;
                    cfg.Save();
                    SetStatus("設定已儲存，連線中…");
                    PollAsync();
                }
            }
        }
    }
}
