/*
 * Checks the edge cases of the command-line jobs, run through Kit.Cli: missing arguments giving
 * the usage line, unknown clean keys, startup switches that must be refused, the feedback rate
 * limit and body cap, and when the background heartbeat sends. Tests that change the current
 * user's Run key or the server setting restore them in finally blocks. Registry value names carry
 * a random suffix so that runs cannot collide. The feedback and heartbeat tests read the
 * JSON-lines files that the site server writes into its data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PcCleaner.Tests
{
    /// <summary>The rules, branches and error paths the command-line jobs rest on.</summary>
    public class CliRulesTests
    {
        /// <summary>
        /// The per-user Run key under HKCU. The backup path in the startup test is built from
        /// StartupManager.BackupKey, the hive name and this path.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void MissingArgumentsGiveTheUsageLine()
        {
            Assert.Contains("用法：--cli plan <目录>", Kit.Cli("plan", ""));
            Assert.Contains("用法：--cli startup-off <启动项名称>", Kit.Cli("startup-off", ""));
            Assert.Contains("用法：--cli startup-on <启动项名称>", Kit.Cli("startup-on", ""));
            // Feedback without --title counts as a missing argument, even though a body is given.
            Assert.Contains("用法：--cli feedback", Kit.Cli("feedback", "--body", "只有内容没有标题"));
        }

        [Fact]
        public void CleanReportsUnknownKeys()
        {
            // The key list "nosuch,," splits into one real name and two empty entries. The asserts
            // require that only nosuch is reported, with no unknown-key line for an empty name.
            // Nothing is cleaned, so the total must be 0 B.
            string r = Kit.Cli("clean", "nosuch,,", "--yes");
            Assert.Contains("未找到清理项：nosuch", r);
            Assert.DoesNotMatch("(?m)^未找到清理项：$", r);
            Assert.Contains("合计释放：0 B", r);
        }

        [Fact]
        public void StartupSwitchRefusesUnknownSameStateAndAnOccupiedBackup()
        {
            // An eight-hex-digit random suffix keeps the value name from clashing with real
            // entries or with other runs.
            string id = "t_cli_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string backup = StartupManager.BackupKey + @"\HKCU\" + RunKey;
            // Before the value exists, disabling must report it as not found.
            Assert.Contains("没找到启动项：" + id, Kit.Cli("startup-off", id));
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue(id, "/new/tool.exe");
            try
            {
                Assert.Contains("该项已经是“启用”状态", Kit.Cli("startup-on", id));
                // a disabled copy of the same name is kept: disabling again must not overwrite it
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(backup)) k.SetValue(id, "/old/tool.exe");
                Assert.Contains("失败：目标位置已有同名值", Kit.Cli("startup-off", id));
                // Both reads confirm that the refused move left the backup value and the live Run
                // value exactly as they were.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(backup)) Assert.Equal("/old/tool.exe", k.GetValue(id));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Equal("/new/tool.exe", k.GetValue(id));
            }
            finally
            {
                // DeleteValue with false does not throw for a missing value, so cleanup works
                // whichever step failed.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.DeleteValue(id, false);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(backup)) k.DeleteValue(id, false);
            }
        }

        [Fact]
        public void FeedbackRateLimitIsAFailureAndTheBodyIsCapped()
        {
            // KitServer starts Kit's site and records its server setting. The finally block can
            // then point the program back at it after this test redirects it to its own server.
            string data = Kit.NewDir(), keep = KitServer();
            int port = Kit.FreePort();
            // A separate site server runs on a free port with a new data folder, so feedback.jsonl
            // holds only this test's records.
            Process site = Kit.StartPy("site_server.py", port + " " + data);
            try
            {
                Kit.WaitPort(port);
                Config.SetValue("server", "http://127.0.0.1:" + port);
                // 5000 characters are sent, and the stored record must hold exactly 4000 followed
                // by the closing quote. The body is cut short rather than refused.
                string longBody = new string('x', 5000);
                Assert.Contains("已提交：", Kit.Cli("feedback", "--title", "长内容", "--body", longBody));
                Assert.Contains("\"body\": \"" + new string('x', 4000) + "\"", File.ReadAllText(Path.Combine(data, "feedback.jsonl")));
                // Together with the long one, these four make five accepted submissions. The sixth
                // must fail with the hourly limit message.
                for (int i = 0; i < 4; i++) Assert.Contains("已提交：", Kit.Cli("feedback", "--title", "第" + i + "条", "--body", "内容内容内容"));
                Assert.Contains("失败：同一网络每小时最多 5 条", Kit.Cli("feedback", "--title", "第六条", "--body", "内容内容内容"));
            }
            finally
            {
                site.Kill();
                site.Dispose();
                Config.SetValue("server", keep);
            }
        }

        [Fact]
        public void BackgroundHeartbeatHonoursTheSwitchAndOncePerDay()
        {
            string file = Path.Combine(Kit.StartSite(), "heartbeats.jsonl");
            int before = File.Exists(file) ? File.ReadAllLines(file).Length : 0;
            // Seconds since the Unix epoch, the unit that telemetry_last is written in here.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

            Config.SetValue("telemetry", "0");
            Config.SetValue("telemetry_last", "0");
            Online.MaybeHeartbeatAsync();                        // switched off
            Config.SetValue("telemetry", "1");
            Config.SetValue("telemetry_last", (now - 3600).ToString());
            Online.MaybeHeartbeatAsync();                        // sent an hour ago
            Config.SetValue("telemetry_last", (now - 90000).ToString());
            Online.MaybeHeartbeatAsync();                        // a day ago: sends
            // The send runs in the background. The loop polls up to 100 × 100 ms (10 s) until
            // telemetry_last changes from the value set above, and the new value must then be at
            // least now.
            for (int i = 0; i < 100 && Config.GetValue("telemetry_last", "") == (now - 90000).ToString(); i++) Thread.Sleep(100);
            Assert.True(long.Parse(Config.GetValue("telemetry_last", "0")) >= now);
            Online.MaybeHeartbeatAsync();                        // just sent
            // The fourth call must not send, because telemetry_last was just updated. The pause
            // gives any stray send time to land before counting, and exactly one new heartbeat
            // line is allowed.
            Thread.Sleep(1500);
            Assert.Equal(before + 1, File.ReadAllLines(file).Length);
        }

        /// <summary>The server= setting that points at Kit's site stand-in, to put back after a test moves it.</summary>
        static string KitServer() { Kit.StartSite(); return Config.GetValue("server", ""); }
    }
}
