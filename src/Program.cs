/*
 * Runs a single-instance Windows Forms client that fetches print jobs from a server, downloads
 * each job's file and prints it as a page-fitted image, then reports the result back. Config keeps
 * the settings in a key=value file under the roaming application-data folder and manages a
 * per-user Run registry entry. Api builds every request from that Config, with the token as a
 * bearer header, and turns the poll JSON into a PollResult holding Job objects. Printer lays out a
 * job image or a test page on the selected printer. Main enables TLS 1.2 before showing the main
 * form.
 */
using System;
using System.Net;
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace PrintRelay
{
    static class Program
    {
        public const string Version = "1.0.0";
        public const string AppName = "速印雲列印端";

        [STAThread]
        static void Main()
        {
            bool created;
            // The mutex name is shared by every copy of the program, so created comes back false
            // when another process already holds it.
            using (var mutex = new System.Threading.Mutex(true, "PrintRelayClient.SingleInstance", out created))
            {
                if (!created)
                {
                    MessageBox.Show("列印端已經在執行中（看右下角圖示）。", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Assigning the value replaces the allowed protocol set, so it has to happen
                // before any web request is made.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }

    class Config
    {
        public string Server = "https://print.relay.example";
        public string Token = "";
        public string Printer = "";
        public bool AutoPrint = true;
        /// <summary>
        /// The default archive folder sits under the user's Documents folder.
        /// </summary>
        public string ArchiveDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "速印雲單據");

        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrintRelay"); } }
        static string FilePath { get { return Path.Combine(Dir, "config.ini"); } }

        /// <summary>
        /// Keys and values are split at the first '=', so a value can itself contain '='. Lines
        /// with no '=' or starting with '=' are skipped, unknown keys are ignored, and a repeated
        /// key takes its last value. A missing file yields the defaults.
        /// </summary>
        public static Config Load()
        {
            var c = new Config();
            if (!File.Exists(FilePath)) return c;
            foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                int i = line.IndexOf('=');
                if (i <= 0) continue;
                string key = line.Substring(0, i).Trim();
                string val = line.Substring(i + 1).Trim();
                if (key == "server") c.Server = val;
                else if (key == "token") c.Token = val;
                else if (key == "printer") c.Printer = val;
                else if (key == "autoprint") c.AutoPrint = val != "0";
                else if (key == "archive" && val != "") c.ArchiveDir = val;
            }
            return c;
        }

        /// <summary>
        /// Rewrites the whole file each time, in the same key names that Load reads.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllLines(FilePath, new[] {
                "server=" + Server, "token=" + Token, "printer=" + Printer,
                "autoprint=" + (AutoPrint ? "1" : "0"), "archive=" + ArchiveDir
            }, Encoding.UTF8);
        }

        /// <summary>
        /// A printer name is not required, because an empty name makes printing use the system
        /// default printer.
        /// </summary>
        public bool IsComplete { get { return Server != "" && Token != ""; } }

        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool AutoStart
        {
            // Reports true only when the Run key can be opened and has a value under this
            // program's name.
            get { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("PrintRelayClient") != null; }
            set
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    // If the Run key cannot be opened for writing, the setting is silently left as
                    // it was.
                    if (k == null) return;
                    // The path is quoted so that an install folder containing spaces still starts
                    // correctly.
                    if (value) k.SetValue("PrintRelayClient", "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue("PrintRelayClient", false);
                }
            }
        }
    }

    class Job
    {
        public long Id; public int Seq; public int TenantSeq; public int PrintCount;
        public string Sender; public string Status; public string SentAt; public string FileUrl;
        public string LocalFile;
        /// <summary>
        /// For Sender "A" and Seq 3 this yields 《A 第 3 張》.
        /// </summary>
        public string Label { get { return "《" + Sender + " 第 " + Seq + " 張》"; } }

    }

    class PollResult
    {
        public string TenantCode, TenantName, PaidUntil;
        public bool Serviceable;
        public List<Job> Jobs = new List<Job>();
    }

    // 連線加 timeout，避免網路卡死讓整個輪詢停住
    class TimeoutWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var req = base.GetWebRequest(address);
            // 20000 ms caps the time spent on each request.
            req.Timeout = 20000;
            return req;
        }
    }

    class Api
    {
        readonly Config cfg;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public Api(Config cfg) { this.cfg = cfg; }

        /// <summary>
        /// Each call gets a new client with the current Config values, and callers dispose it
        /// through using.
        /// </summary>
        WebClient Client()
        {
            var w = new TimeoutWebClient { Encoding = Encoding.UTF8 };
            w.Headers["Authorization"] = "Bearer " + cfg.Token;
            w.Headers["Accept"] = "application/json";
            w.Headers["X-Client-Version"] = Program.Version;
            // The printer name is percent-escaped so non-ASCII names are valid in a header; a null
            // name is sent as an empty one.
            w.Headers["X-Printer"] = Uri.EscapeDataString(cfg.Printer ?? "");
            return w;
        }
        string Url(string path) { return cfg.Server.TrimEnd('/') + path; }

        /// <summary>
        /// A missing "tenant" or "jobs" key throws KeyNotFoundException, and an unexpected JSON
        /// shape throws InvalidCastException. Callers can pass either to Explain.
        /// </summary>
        public PollResult Poll()
        {
            using (var w = Client())
            {
                string body = w.DownloadString(Url("/api/client/poll"));
                var root = (Dictionary<string, object>)json.DeserializeObject(body);
                var t = (Dictionary<string, object>)root["tenant"];
                var res = new PollResult
                {
                    TenantCode = Str(t, "code"), TenantName = Str(t, "name"),
                    PaidUntil = Str(t, "paid_until"),
                    Serviceable = t["serviceable"] is bool && (bool)t["serviceable"]
                };
                foreach (var o in (System.Collections.IEnumerable)root["jobs"])
                {
                    var j = (Dictionary<string, object>)o;
                    res.Jobs.Add(new Job
                    {
                        Id = Convert.ToInt64(j["id"]),
                        Seq = Convert.ToInt32(j["seq"]),
                        TenantSeq = Convert.ToInt32(j["tenant_seq"]),
                        PrintCount = Convert.ToInt32(j["print_count"]),
                        Sender = Str(j, "sender"),
                        Status = Str(j, "status"),
                        SentAt = Str(j, "sent_at"),
                        FileUrl = Str(j, "file_url")
                    });
                }
                return res;
            }
        }

        public byte[] Download(Job job)
        {
            using (var w = Client())
                return w.DownloadData(job.FileUrl);
        }

        public void Ack(Job job, bool ok, string error = null)
        {
            using (var w = Client())
            {
                w.Headers["Content-Type"] = "application/json";
                // The body looks like {"result":"failed","error":"timeout"}; on success the error
                // is an empty string.
                string body = json.Serialize(new Dictionary<string, object> { { "result", ok ? "printed" : "failed" }, { "error", error ?? "" } });
                w.UploadString(Url("/api/client/jobs/" + job.Id + "/ack"), "POST", body);
            }
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            // A missing key and a JSON null both read as an empty string.
            object v; return (d.TryGetValue(k, out v) && v != null) ? v.ToString() : "";
        }

        /// <summary>
        /// Turns an exception into a user-facing message: 401 gives the invalid-key text, any other
        /// HTTP status gives its number (for example 404), no response gives the WebExceptionStatus
        /// name such as Timeout, and any other error gives its Message.
        /// </summary>
        public static string Explain(Exception ex)
        {
            var we = ex as WebException;
            if (we != null)
            {
                var resp = we.Response as HttpWebResponse;
                if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized) return "金鑰無效或已停用，請到店家後台重發金鑰";
                if (resp != null) return "伺服器回應 " + (int)resp.StatusCode;
                return "連不上伺服器（" + we.Status + "）";
            }
            return ex.Message;
        }
    }

    static class Printer
    {
        // 把圖片縮放至紙張可印區（整張等比放大，過扁的圖轉 90 度讓長邊對齊紙長邊）
        public static void PrintImage(string file, string printerName, string docName)
        {
            using (var img = Image.FromFile(file))
            using (var doc = new PrintDocument())
            {
                // With no name given, the document keeps the system default printer.
                if (!string.IsNullOrEmpty(printerName)) doc.PrinterSettings.PrinterName = printerName;
                // An unknown printer name makes the settings invalid, so this throws before
                // anything is sent.
                if (!doc.PrinterSettings.IsValid) throw new Exception("找不到印表機：" + printerName);
                doc.DocumentName = docName;
                doc.PrintController = new StandardPrintController(); // 關掉列印進度視窗
                doc.PrintPage += (s, e) =>
                {
                    var b = e.MarginBounds;
                    // 先判斷要轉向：圖是橫的、可印區是直的，就先轉 90 度
                    bool rotate = img.Width > img.Height && b.Height > b.Width;
                    float iw = rotate ? img.Height : img.Width;   // 轉向後的圖寬
                    float ih = rotate ? img.Width : img.Height;   // 轉向後的圖高
                    // MarginBounds is in hundredths of an inch and is divided by float pixel
                    // sizes. Example: a 2000×1000 image on 650×900 bounds rotates, so iw=1000 and
                    // ih=2000, and scale=min(0.65,0.45)=0.45, giving w=450 and h=900.
                    float scale = Math.Min(b.Width / iw, b.Height / ih);
                    float w = iw * scale, h = ih * scale;
                    // The image is centred horizontally and pinned to the top margin; in the
                    // example x = Left+100.
                    float x = b.Left + (b.Width - w) / 2, y = b.Top;
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    if (rotate)
                    {
                        // Moving the origin to the box's top-right corner and turning 90°
                        // clockwise makes the image's x axis run down the page and its y axis run
                        // left. Drawing it h wide and w high therefore fills exactly the w×h box.
                        e.Graphics.TranslateTransform(x + w, y);
                        e.Graphics.RotateTransform(90f);
                        e.Graphics.DrawImage(img, 0, 0, h, w);
                    }
                    else
                    {
                        e.Graphics.DrawImage(img, x, y, w, h);
                    }
                    // Each image always prints as a single page.
                    e.HasMorePages = false;
                };
                // With StandardPrintController, Print runs the PrintPage handler before it
                // returns, so the image is still open while it is drawn.
                doc.Print();
            }
        }

        public static void PrintTestPage(string printerName)
        {
            using (var doc = new PrintDocument())
            {
                if (!string.IsNullOrEmpty(printerName)) doc.PrinterSettings.PrinterName = printerName;
                doc.DocumentName = "速印雲測試頁";
                doc.PrintController = new StandardPrintController();
                doc.PrintPage += (s, e) =>
                {
                    using (var f = new Font("Microsoft JhengHei", 20, FontStyle.Bold))
                    using (var f2 = new Font("Microsoft JhengHei", 12))
                    {
                        e.Graphics.DrawString("速印雲 列印測試頁", f, Brushes.Black, e.MarginBounds.Left, e.MarginBounds.Top);
                        // Shows the printer name that was actually resolved and the local time, so
                        // the printed page can be matched to this test.
                        e.Graphics.DrawString("印表機：" + doc.PrinterSettings.PrinterName + "\n時間：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n看到這頁代表列印端可以正常出單。",
                            f2, Brushes.Black, e.MarginBounds.Left, e.MarginBounds.Top + 50);
                        // The frame traces the margin bounds, which shows where the printable area
                        // falls on the paper.
                        e.Graphics.DrawRectangle(Pens.Black, e.MarginBounds);
                    }
                };
                doc.Print();
            }
        }

        /// <summary>
        /// A fresh PrinterSettings starts out pointing at the system default printer.
        /// </summary>
        public static string DefaultPrinter() { return new PrinterSettings().PrinterName; }
    }
}
