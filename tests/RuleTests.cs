/*
 * Checks two rules that the job tests depend on. One test parses a hand-written config.ini placed
 * under a temp XDG_CONFIG_HOME. The other checks that Api.Explain tells a rejected key, an HTTP
 * error and an unreachable server apart.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using RelayStub;
using Xunit;

namespace PrintRelay.Tests
{
    /// The rules the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void ConfigLoadFollowsTheFileRules()
        {
            string home = Path.Combine(Path.GetTempPath(), "pr-cfg-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Directory.CreateDirectory(Path.Combine(home, "PrintRelay"));
            // Expected: the later server line wins, and lines with no key or no '=' are ignored,
            // as are unknown keys. A value splits at the first '=' only, an empty archive keeps
            // the default, and a missing printer gives "".
            File.WriteAllLines(Path.Combine(home, "PrintRelay", "config.ini"), new[] {
                "server=http://a", "server=http://b?x=1", "=nokey", "junk", "color=red",
                "token=pr_abc=def", "autoprint=0", "archive="
            }, Encoding.UTF8);
            var c = Config.Load();
            Assert.Equal("http://b?x=1", c.Server);
            Assert.Equal("pr_abc=def", c.Token);
            Assert.False(c.AutoPrint);
            Assert.Equal(new Config().ArchiveDir, c.ArchiveDir);
            Assert.Equal("", c.Printer);
            Directory.Delete(home, true);
        }

        [Fact]
        public void ExplainTellsKeyStatusAndUnreachableApart()
        {
            var stub = new RelayServer(Harness.FreePort(), Harness.Key);
            try
            {
                var wrongKey = new Api(new Config { Server = stub.Url, Token = "pr_wrong_key_0000000000000" });
                var ex = Assert.Throws<WebException>(() => wrongKey.Poll());
                Assert.Equal("金鑰無效或已停用，請到店家後台重發金鑰", Api.Explain(ex));

                var api = new Api(new Config { Server = stub.Url, Token = Harness.Key });
                // No job has id 1 (ids start at 1001), so the files route answers 404.
                ex = Assert.Throws<WebException>(() => api.Download(new Job { FileUrl = stub.Url + "/files/1" }));
                Assert.Equal("伺服器回應 404", Api.Explain(ex));
            }
            finally { stub.Stop(); }

            // FreePort's port is released again, so nothing listens there and the connection
            // fails.
            var nobody = new Api(new Config { Server = "http://127.0.0.1:" + Harness.FreePort(), Token = Harness.Key });
            var down = Assert.Throws<WebException>(() => nobody.Poll());
            Assert.Equal("連不上伺服器（ConnectFailure）", Api.Explain(down));
        }
    }
}
