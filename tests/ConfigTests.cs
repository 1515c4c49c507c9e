using System;
using System.IO;
using System.Text;
using Xunit;

namespace PrintRelay.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void LoadFollowsTheFileRules()
        {
            string home = Path.Combine(Path.GetTempPath(), "pr-cfg-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Directory.CreateDirectory(Path.Combine(home, "PrintRelay"));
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
        }
    }
}
