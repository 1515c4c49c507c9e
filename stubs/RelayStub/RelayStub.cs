// STAND-IN for the print relay server, which can't be had here. A small HttpListener server on
// https://127.0.0.1 that serves only what PrintRelay's Api calls: poll, the job's image, and ack.
// The tenant is unpaid (serviceable false) unless a test's own code sets Paid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace RelayStub
{
    class StubJob
    {
        public long Id; public int Seq; public int TenantSeq; public int PrintCount;
        public string Sender; public string SentAt; public string File;
    }

    class AckRecord
    {
        public long Id; public string Result; public string Error;
    }

    class RelayServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly string token;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly List<StubJob> queue = new List<StubJob>();
        readonly List<AckRecord> acks = new List<AckRecord>();
        readonly Dictionary<string, int> senderSeq = new Dictionary<string, int>();
        long nextId = 1001;
        int tenantSeq;
        int polls;

        public readonly string Url;
        /// Payment check of the tenant; only tests set it.
        internal bool Paid;

        public RelayServer(int port, string token)
        {
            this.token = token;
            Url = "https://127.0.0.1:" + port;
            // Mono's HttpListener serves a port with {AppData}/.mono/httplistener/{port}.cer and .pvk;
            // stubs/tls.sh makes the pair in ~/.relay-stub and has Mono trust it.
            string certs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            Directory.CreateDirectory(certs);
            foreach (string ext in new[] { ".cer", ".pvk" })
                File.Copy(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".relay-stub", "relay" + ext),
                    Path.Combine(certs, port + ext), true);
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Polls { get { lock (queue) return polls; } }
        public List<AckRecord> Acks { get { lock (queue) return acks.ToList(); } }

        public long AddJob(string sender, string imageFile)
        {
            lock (queue)
            {
                int seq;
                senderSeq.TryGetValue(sender, out seq);
                senderSeq[sender] = ++seq;
                var j = new StubJob { Id = nextId++, Seq = seq, TenantSeq = ++tenantSeq, Sender = sender,
                    SentAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), File = imageFile };
                queue.Add(j);
                return j.Id;
            }
        }

        public void Stop() { listener.Close(); }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }   // stopped
                try { Handle(ctx); }
                catch (Exception ex) { Console.WriteLine("error " + ex.Message); ctx.Response.StatusCode = 500; }
                try { ctx.Response.Close(); } catch { }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath;
            if (req.Headers["Authorization"] != "Bearer " + token)
            {
                Console.WriteLine(req.HttpMethod + " " + path + " 401");
                ctx.Response.StatusCode = 401;
                return;
            }
            string[] parts = path.Trim('/').Split('/');
            if (req.HttpMethod == "GET" && path == "/api/client/poll")
            {
                Console.WriteLine("poll printer=" + Uri.UnescapeDataString(req.Headers["X-Printer"] ?? ""));
                Write(ctx, 200, json.Serialize(PollBody()));
            }
            else if (req.HttpMethod == "GET" && parts.Length == 2 && parts[0] == "files")
            {
                StubJob j = Find(parts[1]);
                bool found = j != null && File.Exists(j.File);
                Console.WriteLine("file " + parts[1] + (found ? " " + j.File : " 404"));
                if (!found) { ctx.Response.StatusCode = 404; return; }
                byte[] data = File.ReadAllBytes(j.File);
                ctx.Response.ContentType = "image/png";
                ctx.Response.OutputStream.Write(data, 0, data.Length);
            }
            else if (req.HttpMethod == "POST" && parts.Length == 5 && parts[2] == "jobs" && parts[4] == "ack"
                     && path.StartsWith("/api/client/"))
            {
                string body;
                using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                var d = (Dictionary<string, object>)json.DeserializeObject(body);
                string result = d["result"] as string, error = d.ContainsKey("error") ? d["error"] as string : "";
                lock (queue)
                {
                    StubJob j = Find(parts[3]);
                    Console.WriteLine("ack " + parts[3] + " " + (j == null ? "404" : result + " " + error));
                    if (j == null) { ctx.Response.StatusCode = 404; return; }
                    if (result == "printed") j.PrintCount++;
                    queue.Remove(j);
                    acks.Add(new AckRecord { Id = j.Id, Result = result, Error = error });
                }
                Write(ctx, 200, "{\"ok\":true}");
            }
            else ctx.Response.StatusCode = 404;
        }

        Dictionary<string, object> PollBody()
        {
            lock (queue)
            {
                polls++;
                var jobs = queue.Select(j => new Dictionary<string, object> {
                    { "id", j.Id }, { "seq", j.Seq }, { "tenant_seq", j.TenantSeq }, { "print_count", j.PrintCount },
                    { "sender", j.Sender }, { "status", "queued" }, { "sent_at", j.SentAt },
                    { "file_url", Url + "/files/" + j.Id } }).ToList();
                var tenant = new Dictionary<string, object> {
                    { "code", "DEMO" }, { "name", "示範印刷行" },
                    { "paid_until", Paid ? DateTime.Today.AddDays(30).ToString("yyyy-MM-dd") : "" },
                    { "serviceable", Paid } };
                return new Dictionary<string, object> { { "tenant", tenant }, { "jobs", jobs } };
            }
        }

        StubJob Find(string id)
        {
            lock (queue) return queue.FirstOrDefault(j => j.Id.ToString() == id);
        }

        static void Write(HttpListenerContext ctx, int status, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }

        // mono RelayStub.exe PORT TOKEN IMAGE...
        static void Main(string[] args)
        {
            if (args.Length < 2) { Console.WriteLine("usage: RelayStub.exe PORT TOKEN IMAGE..."); return; }
            var server = new RelayServer(int.Parse(args[0]), args[1]);
            foreach (var img in args.Skip(2))
                server.AddJob(Path.GetFileNameWithoutExtension(img), Path.GetFullPath(img));
            Console.WriteLine("relay stub on " + server.Url + " with " + (args.Length - 2) + " job(s)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
