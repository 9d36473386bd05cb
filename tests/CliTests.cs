/*
 * Runs each command-line job once and checks its printed output and its side effects. Most tests
 * call Kit.Cli. Tests that need their own home, temp folder and registry run the built exe under
 * Mono through Box, which gives each run its own HOME, TMPDIR and MONO_REGISTRY_PATH inside a new
 * directory. Tests that write HKCU values use random names and remove them in finally blocks. The
 * install test runs install, autostart, selfcheck and uninstall in that order inside one Box, each
 * step depending on the state the previous one left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace PcCleaner.Tests
{
    /// <summary>The command-line jobs, one test each, as Program.Main / Cli.Run run them.</summary>
    public class CliTests
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void VersionPrintsTheProgramVersion()
        {
            string r = Kit.Cli("version");
            // The printed line must carry the same version text the program reports through
            // AppInfo.VersionText.
            Assert.Contains("symeria " + AppInfo.VersionText, r);
        }

        [Fact]
        public void InstallShowsInSelfcheckAndUninstallRemovesAll()
        {
            // One Box per test keeps the install target, the settings and the registry under
            // b.Dir, away from the runner's own home.
            Box b = new Box();
            string dir = Path.Combine(b.Dir, "apps", "symeria");
            string exe = Path.Combine(dir, "symeria.exe");
            // --install is given the parent folder and copies into a subfolder of it named after
            // the program.
            Assert.Contains("已复制到：" + dir, b.Run(Box.Exe, "--install", Path.Combine(b.Dir, "apps")));
            // Equal file lengths are the check that the whole exe was copied.
            Assert.Equal(new FileInfo(Box.Exe).Length, new FileInfo(exe).Length);
            Assert.Contains("已开启", b.Run(Box.Exe, "--cli", "autostart", "on"));

            // selfcheck, run from the build output, must still see the installed copy, its
            // uninstall registration and the autostart setting.
            string s = b.Run(Box.Exe, "--cli", "selfcheck");
            Assert.Contains("安装状态    ：已安装到本机", s);
            Assert.Contains("安装位置    ：" + exe, s);
            Assert.Contains("卸载登记    ：有", s);
            Assert.Contains("开机自启    ：已开启", s);

            b.Run(exe, "--uninstall");   // as the uninstall entry starts it: the installed copy
            // The install folder must be gone. The next selfcheck must also show the uninstall
            // entry and autostart removed.
            Assert.False(Directory.Exists(dir));
            s = b.Run(Box.Exe, "--cli", "selfcheck");
            Assert.Contains("安装状态    ：未安装", s);
            Assert.Contains("卸载登记    ：无", s);
            Assert.Contains("开机自启    ：未开启", s);
        }

        [Fact]
        public void HelpListAndOutFile()
        {
            string outFile = Path.Combine(Kit.NewDir(), "help.txt");
            // Cli.Run is called in-process so its return code can be checked. --out sends the help
            // text to outFile, which is then read back as raw bytes.
            Assert.Equal(0, Cli.Run(new[] { "--cli", "--out", outFile }));   // "--out" is no command: help
            byte[] raw = File.ReadAllBytes(outFile);
            // The file must begin with the three-byte UTF-8 byte order mark EF BB BF. The text is
            // decoded after skipping those bytes.
            Assert.True(raw.Length > 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF);
            string help = Encoding.UTF8.GetString(raw, 3, raw.Length - 3);
            // Each listed command must appear as "--cli name " with a trailing space.
            foreach (string c in new[] { "version", "scan", "list", "mem", "autostart", "plan", "selfcheck", "temp", "clean" })
                Assert.Contains("--cli " + c + " ", help);
            // An unknown command falls back to the usage text.
            Assert.Contains("用法：", Kit.Cli("nosuchcommand"));

            string list = Kit.Cli("list");
            // Each target line is the key padded to 14 columns, then either the advanced marker or
            // seven spaces, then the name.
            foreach (CleanTarget t in DiskCleaner.BuildTargets())
                Assert.Contains(t.Key.PadRight(14) + (t.Advanced ? "[高级] " : "       ") + t.Name, list);
        }

        [Fact]
        public void ScanMeasuresAndCleanDeletesOnlyWithYes()
        {
            // Two files in the Box's temp folder (30 KB, plus 10 KB in a subfolder) and a 3 KB
            // file in the freedesktop trash with its .trashinfo record. Together they give known
            // sizes for usertemp and recyclebin.
            Box b = new Box();
            Directory.CreateDirectory(Path.Combine(b.Tmp, "sub"));
            string f1 = Path.Combine(b.Tmp, "a.tmp"), f2 = Path.Combine(b.Tmp, "sub", "b.tmp");
            File.WriteAllBytes(f1, new byte[30 * 1024]);
            File.WriteAllBytes(f2, new byte[10 * 1024]);
            string trash = Path.Combine(b.Home, ".local", "share", "Trash");
            Directory.CreateDirectory(Path.Combine(trash, "files"));
            Directory.CreateDirectory(Path.Combine(trash, "info"));
            string gone = Path.Combine(trash, "files", "old.doc");
            File.WriteAllBytes(gone, new byte[3 * 1024]);
            File.WriteAllText(Path.Combine(trash, "info", "old.doc.trashinfo"), "[Trash Info]\nPath=/x/old.doc\n");

            string scan = b.Run(Box.Exe, "--cli", "scan");
            foreach (CleanTarget t in DiskCleaner.BuildTargets())
                Assert.Matches(new Regex("(?m)^" + t.Key + " +(\\d+ B|\\d+ KB|[\\d.]+ [MG]B|需执行)  " + Regex.Escape(t.Name)), scan);
            Assert.Matches("(?m)^usertemp +40 KB", scan);
            Assert.Matches("(?m)^recyclebin +3 KB", scan);

            // Without --yes, clean refuses, and all three files must still exist.
            Assert.Contains("拒绝执行", b.Run(Box.Exe, "--cli", "clean", "usertemp,recyclebin"));
            Assert.True(File.Exists(f1) && File.Exists(f2) && File.Exists(gone));

            string r = b.Run(Box.Exe, "--cli", "clean", "usertemp,recyclebin", "--yes");
            Assert.False(File.Exists(f1) || File.Exists(f2) || File.Exists(gone));
            // The trash info record must go along with the file. The total is 30 + 10 + 3 = 43 KB.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "info")));
            Assert.Contains("合计释放：43 KB", r);
        }

        [Fact]
        public void PlanFindsRegistrationAndRunValuesIntoTheFolder()
        {
            // Processes are not checked: BuildPlan matches module paths against dir + "\" (Windows
            // separators), which no Linux path has; the Run value is written with one.
            string dir = Path.Combine(Kit.NewDir(), "Tool");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "tool.exe"), new byte[5 * 1024]);
            string id = "t_cli_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string uninst = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + id;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The value names tool.exe inside dir, quoted and followed by an argument. The
                // id+"x" value names a path outside dir, so exactly one startup entry is expected.
                k.SetValue(id, "\"" + dir + "\\tool.exe\" --bg");
                k.SetValue(id + "x", "\"/elsewhere/other.exe\"");
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(uninst))
            {
                // InstallLocation ties the folder to an uninstall entry, and the plan must report
                // that entry by its DisplayName.
                k.SetValue("DisplayName", "Tool 1.0");
                k.SetValue("InstallLocation", dir);
            }
            try
            {
                string r = Kit.Cli("plan", dir);
                // 5 KB is the single tool.exe written above.
                Assert.Contains("体积        ：5 KB", r);
                Assert.Contains("安装登记    ：有（Tool 1.0）", r);
                Assert.Contains("开机自启项  ：1 个", r);
                Assert.Contains("[注册表启动项] HKCU\\" + RunKey + "  →  " + id + " = ", r);
            }
            finally
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) { k.DeleteValue(id, false); k.DeleteValue(id + "x", false); }
                // With false, DeleteSubKeyTree ignores a missing key.
                Registry.CurrentUser.DeleteSubKeyTree(uninst, false);
            }
        }

        [Fact]
        public void StartupOffAndOnRestoresTheValueExactly()
        {
            string id = "t_cli_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // An ExpandString holding an unexpanded environment reference. The round trip must
            // keep both the literal text and the value kind.
            const string data = "%ProgramFiles%\\Tool\\tool.exe /min";
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                k.SetValue(id, data, RegistryValueKind.ExpandString);
            try
            {
                Assert.Contains("[启用] HKCU\\Run  ::  " + id, Kit.Cli("startup"));
                Assert.Contains("成功：", Kit.Cli("startup-off", id));
                // Disabling moves the value out of the Run key, yet the startup listing still
                // shows it, marked as disabled.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    Assert.Null(k.GetValue(id));
                Assert.Contains("[禁用] HKCU\\Run  ::  " + id, Kit.Cli("startup"));

                Assert.Contains("成功：", Kit.Cli("startup-on", id));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    // DoNotExpandEnvironmentNames reads the raw text. A plain GetValue would
                    // expand the reference and could not show what was stored.
                    Assert.Equal(data, k.GetValue(id, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                    Assert.Equal(RegistryValueKind.ExpandString, k.GetValueKind(id));
                }
                Assert.DoesNotContain("[禁用] HKCU\\Run  ::  " + id, Kit.Cli("startup"));
            }
            finally
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.DeleteValue(id, false);
            }
        }

        [Fact]
        public void AutostartOnStatusOff()
        {
            // The autostart task is looked for as a file under the runner's HOME. "on" must create
            // it with the tray argument, a logon schedule and the highest run level. "off" must
            // delete it.
            string task = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".local", "share", "schtasks", "symeria.task");
            Assert.Contains("开机自启当前状态：已开启", Kit.Cli("autostart", "on"));
            string t = File.ReadAllText(task);
            Assert.Contains("--tray", t);
            Assert.Contains("Schedule=ONLOGON", t);
            Assert.Contains("RunLevel=HIGHEST", t);
            Assert.Contains("开机自启当前状态：已开启", Kit.Cli("autostart", "status"));
            Assert.Contains("开机自启当前状态：未开启", Kit.Cli("autostart", "off"));
            Assert.False(File.Exists(task));
        }

        [Fact]
        public void TempPrintsReadingsOrTheNoneLine()
        {
            string r = Kit.Cli("temp");
            // A reading line is a two-space indent, a name, a temperature with one decimal, then "
            // °C   [". With no such line, the no-sensor message is required. Otherwise that
            // message must be absent, and each reading must be above 0 and at most 120, e.g. 45.0.
            MatchCollection m = Regex.Matches(r, @"(?m)^  \S.*?(-?\d+\.\d) °C   \[");
            if (m.Count == 0) Assert.Contains("未读到任何温度传感器", r);
            else
            {
                Assert.DoesNotContain("未读到", r);
                foreach (Match x in m)
                {
                    // InvariantCulture makes the decimal point parse whatever the runner's locale.
                    double c = double.Parse(x.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    Assert.True(c > 0 && c <= 120, "out of range: " + x.Value);
                }
            }
        }

        [Fact]
        public void SensorsListsTheMonitorsReadings()
        {
            // The monitor is started first so that the sensors job has readings to list.
            Kit.StartLhm();
            string r = Kit.Cli("sensors");
            Assert.DoesNotContain("错误", r);
            // The count line must report more than two readings, and the memory used and memory
            // load lines must follow.
            Assert.True(int.Parse(Regex.Match(r, "条数：(\\d+)").Groups[1].Value) > 2);
            Assert.Matches("(?m)^  \\[容量\\] Generic Memory \\| 已用内存 = [\\d.]+ GB", r);
            Assert.Matches("(?m)^  \\[负载\\] Generic Memory \\| 内存 = [\\d.]+ %", r);
        }

        [Fact]
        public void FeedbackReachesTheSiteAndNeedsABody()
        {
            string data = Kit.StartSite();
            string file = Path.Combine(data, "feedback.jsonl");
            // An empty body is refused with the usage line, and nothing with this title may reach
            // the site's file.
            Assert.Contains("用法：--cli feedback", Kit.Cli("feedback", "--title", "t_cli 空内容", "--body", ""));
            Assert.DoesNotContain("t_cli 空内容", File.Exists(file) ? File.ReadAllText(file) : "");

            string r = Kit.Cli("feedback", "--title", "t_cli 标题", "--body", "命令行反馈内容", "--contact", "t@example.com");
            Assert.Contains("已提交：已提交", r);
            string[] lines = File.ReadAllLines(file);
            string rec = lines[lines.Length - 1];
            Assert.Contains("\"title\": \"t_cli 标题\"", rec);
            // The stored body is the given text, a blank line (CRLF CRLF, escaped in JSON) and the
            // start of an appended diagnostics section.
            Assert.Contains("\"body\": \"命令行反馈内容\\r\\n\\r\\n--- 诊断信息", rec);
            Assert.Contains("\"contact\": \"t@example.com\"", rec);
            // product and kind are not given on the command line, so the program itself must
            // supply them.
            Assert.Contains("\"product\": \"cleaner\"", rec);
            Assert.Contains("\"kind\": \"bug\"", rec);
        }

        [Fact]
        public void HeartbeatIsRecordedAtTheSite()
        {
            string file = Path.Combine(Kit.StartSite(), "heartbeats.jsonl");
            // Counting lines before and after keeps the test valid however many heartbeats earlier
            // tests stored.
            int before = File.Exists(file) ? File.ReadAllLines(file).Length : 0;
            Assert.Contains("成功：已记录", Kit.Cli("heartbeat"));
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(before + 1, lines.Length);
            string rec = lines[lines.Length - 1];
            // machine_id must equal the value Online.MachineId computes in-process.
            Assert.Contains("\"product\": \"cleaner\", \"machine_id\": \"" + Online.MachineId() + "\"", rec);
            Assert.Contains("\"version\": \"" + AppInfo.VersionText + "\"", rec);
            Assert.Contains("\"user_agent\": \"LORRONEX-Cleaner/", rec);
        }

        [Fact]
        public void MemReportsFreedAndClampsTheStrength()
        {
            // Strength 1 must be shown as standard. The calls with 9 and -1 expect the strongest
            // and lightest names, so out-of-range values are clamped to the ends rather than
            // refused.
            Config.SetValue("mem_strength", "1");
            string r = Kit.Cli("mem");
            Assert.Contains("=== 内存清理（标准）===", r);
            // The freed line shows the amount, the before and after figures in GB, and the load
            // percentage before and after.
            Assert.Matches("(?m)^释放：\\d.* → .* GB，占用 \\d+% → \\d+%", r);
            Assert.Contains("（强力）", Kit.Cli("mem", "--strength", "9"));
            Assert.Contains("（轻度）", Kit.Cli("mem", "--strength", "-1"));
        }
    }

    /// <summary>A HOME and TMPDIR of their own for the exe run as a process (Program.Main paths).</summary>
    sealed class Box
    {
        /// <summary>
        /// Runs need the Debug net48 build to exist at this path under the repository top.
        /// </summary>
        internal static string Exe { get { return Path.Combine(Kit.Top, "src", "bin", "Debug", "net48", "symeria.exe"); } }
        /// <summary>
        /// Each Box gets a new directory from Kit.NewDir. The constructor makes its home and tmp
        /// subfolders.
        /// </summary>
        internal readonly string Dir = Kit.NewDir();
        internal string Home { get { return Path.Combine(Dir, "home"); } }
        internal string Tmp { get { return Path.Combine(Dir, "tmp"); } }

        internal Box() { Directory.CreateDirectory(Home); Directory.CreateDirectory(Tmp); }

        /// <summary>Runs mono on the exe with the arguments and returns what it printed.</summary>
        internal string Run(string exe, params string[] args)
        {
            // The exe path and each argument are wrapped in double quotes, so a path with spaces
            // stays one argument.
            StringBuilder a = new StringBuilder("\"" + exe + "\"");
            foreach (string s in args) a.Append(" \"").Append(s).Append('"');
            ProcessStartInfo psi = new ProcessStartInfo("mono", a.ToString());
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            // HOME, TMPDIR and the Mono registry path all point inside the Box, so the run's
            // settings, temp files and HKCU stay apart from the test runner's.
            psi.WorkingDirectory = Home;
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["TMPDIR"] = Tmp;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Home, ".mono", "registry");
            // MONO_IOMAP=all makes Mono map Windows-style separators and case-insensitive names
            // onto the Linux file system.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The stubs folder comes first on PATH, so commands the program starts are found there
            // before the system's.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Kit.Top, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // With XDG_DATA_HOME and XDG_CONFIG_HOME removed, data and config folders fall back to
            // paths under the Box's HOME, such as .local/share.
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before waiting, so the child cannot stall on a full
                // pipe. A run longer than 120 s is killed and fails the test.
                string o = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000)) { p.Kill(); throw new Exception("timed out: " + a); }
                return o;
            }
        }
    }
}
