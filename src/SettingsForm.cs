/*
 * A modal dialog that edits connection, printer, archive and startup settings: fields are filled
 * from the passed Config, and Save validates them and builds a new Config in Result. The caller
 * reads Result only after ShowDialog returns OK; the passed Config itself is not modified. The
 * startup option is written directly to Config.AutoStart rather than through Result.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace PrintRelay
{
    internal class SettingsForm : Form
    {
        /// <summary>
        /// Stays null until Save passes validation.
        /// </summary>
        public Config Result;
        readonly TextBox txtServer = new TextBox(), txtToken = new TextBox(), txtArchive = new TextBox();
        /// <summary>
        /// DropDownList limits the choice to installed printers.
        /// </summary>
        readonly ComboBox cboPrinter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly CheckBox chkAuto = new CheckBox { Text = "收到就自動列印（取消勾選＝只存檔不印）", AutoSize = true };
        readonly CheckBox chkStartup = new CheckBox { Text = "開機自動啟動列印端", AutoSize = true };

        public SettingsForm(Config cfg)
        {
            Text = "列印端設定";
            Width = 560; Height = 400;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft JhengHei UI", 10f);

            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2,
                Padding = new Padding(14), AutoSize = true };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            txtServer.Text = cfg.Server;
            txtToken.Text = cfg.Token;
            txtArchive.Text = cfg.ArchiveDir;
            foreach (string p in PrinterSettings.InstalledPrinters) cboPrinter.Items.Add(p);
            // Prefers the configured printer, then the system default; if neither is installed,
            // the first printer is selected, and with none installed nothing is selected.
            string want = cfg.Printer != "" ? cfg.Printer : Printer.DefaultPrinter();
            if (cboPrinter.Items.Contains(want)) cboPrinter.SelectedItem = want;
            else if (cboPrinter.Items.Count > 0) cboPrinter.SelectedIndex = 0;
            chkAuto.Checked = cfg.AutoPrint;
            chkStartup.Checked = Config.AutoStart;

            var pick = new Button { Text = "選資料夾…", AutoSize = true };
            pick.Click += (s, e) =>
            {
                // The folder picker opens at the path currently typed in the box.
                using (var dlg = new FolderBrowserDialog { SelectedPath = txtArchive.Text })
                    if (dlg.ShowDialog(this) == DialogResult.OK) txtArchive.Text = dlg.SelectedPath;
            };

            AddRow(grid, "伺服器", txtServer);
            AddRow(grid, "列印端金鑰", txtToken);
            AddRow(grid, "", new Label { Text = "金鑰在店家後台 →「列印端」→「新增列印端」取得",
                AutoSize = true, ForeColor = Color.Gray });
            AddRow(grid, "印表機", cboPrinter);
            AddRow(grid, "存檔資料夾", txtArchive);
            AddRow(grid, "", pick);
            AddRow(grid, "", chkAuto);
            AddRow(grid, "", chkStartup);

            // DialogResult None keeps a click from closing the dialog before validation; Save sets
            // OK and closes only after its checks pass, and Enter runs the same path through
            // AcceptButton.
            var ok = new Button { Text = "儲存", DialogResult = DialogResult.None, Width = 100, Height = 34 };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 100, Height = 34 };
            ok.Click += (s, e) => Save(cfg);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50,
                FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
            // With right-to-left flow, cancel, added first, sits at the far right and ok to its
            // left.
            bar.Controls.Add(cancel); bar.Controls.Add(ok);

            Controls.Add(grid);
            Controls.Add(bar);
            AcceptButton = ok; CancelButton = cancel;
        }

        /// <summary>
        /// With ColumnCount 2 the grid fills row by row, so each call adds one row: the caption in
        /// the first column and the control in the second. Text boxes and the printer list stretch
        /// to the column width; check boxes, buttons and labels keep their natural size.
        /// </summary>
        static void AddRow(TableLayoutPanel grid, string label, Control c)
        {
            c.Dock = (c is CheckBox || c is Button || c is Label) ? DockStyle.None : DockStyle.Fill;
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0) });
            grid.Controls.Add(c);
        }

        void Save(Config old)
        {
            string server = txtServer.Text.Trim(), token = txtToken.Text.Trim();
            // Only https is accepted, so the key is never sent over a plain connection.
            if (!server.StartsWith("https://")) { MessageBox.Show("伺服器網址要以 https:// 開頭"); return; }
            // Only the length is checked: keys shorter than 20 characters are rejected.
            if (token.Length < 20) { MessageBox.Show("請貼上完整的列印端金鑰（pr_ 開頭）"); return; }
            Result = new Config
            {
                Server = server,
                Token = token,
                Printer = cboPrinter.SelectedItem as string ?? "",
                AutoPrint = chkAuto.Checked,
                ArchiveDir = txtArchive.Text.Trim() == "" ? old.ArchiveDir : txtArchive.Text.Trim(),
            };
            // A failure to change the startup setting is ignored; the dialog still closes with OK.
            try { Config.AutoStart = chkStartup.Checked; } catch { }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
