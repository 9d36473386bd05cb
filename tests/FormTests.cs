/*
 * Drives the main window's pages in-process and checks their labels, lists and side effects. It
 * also runs the built exe twice, for --tray and --shot. The form's private fields and methods are
 * reached by name through reflection (F, Set, Call, Click), so a renamed member breaks these tests
 * at run time rather than at compile time. WithForm creates and shows the form on Kit's UI thread,
 * answers modal forms with Yes from a 100 ms timer and collects their captions. Bodies then click
 * buttons and use Pump to spin the message loop until background work ends. PointTargets limits
 * cleaning to a test's own folders before any scan or clean.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PcCleaner.Tests
{
    /// <summary>
    /// The window's jobs, driven in-process on a UI thread of their own (Kit.OnUi) the way its buttons
    /// drive them, and the exe as a process for Program.Main's --tray / --shot. Message boxes are
    /// answered "Yes" by a timer on the UI thread; their captions are collected for the asserts.
    /// </summary>
    public class FormTests
    {
        /// <summary>
        /// Instance members of any visibility. Every reflection helper below uses these flags.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field surfaces as a
        /// NullReferenceException, not as a clear message.
        /// </summary>
        static T F<T>(object o, string name) { return (T)o.GetType().GetField(name, Any).GetValue(o); }
        static void Set(object o, string name, object v) { o.GetType().GetField(name, Any).SetValue(o, v); }
        static object Call(object o, string name, params object[] a) { return o.GetType().GetMethod(name, Any).Invoke(o, a); }
        /// <summary>
        /// Invokes the protected Control.OnClick, which raises the Click event that the form's
        /// handlers listen to.
        /// </summary>
        static void Click(Control c) { typeof(Control).GetMethod("OnClick", Any).Invoke(c, new object[] { EventArgs.Empty }); }
        static string LogText(MainForm f) { return F<TextBox>(f, "txtLog").Text; }
        static bool Busy(MainForm f) { return F<bool>(f, "busy"); }
        /// <summary>
        /// First throws when no target has the key.
        /// </summary>
        static CleanTarget Target(MainForm f, string key) { return F<List<CleanTarget>>(f, "targets").First(t => t.Key == key); }

        /// <summary>Every clean target's folders are dropped and the user temp target is pointed at temp, so a
        /// clean can only delete there (and the sandbox's recycle bin).</summary>
        static void PointTargets(MainForm f, string temp)
        {
            // Every target's paths are emptied first, so only usertemp has anything to measure or
            // delete. Tests that need a second target, such as crashdump, set its paths
            // afterwards.
            foreach (CleanTarget t in F<List<CleanTarget>>(f, "targets")) t.Paths = new string[0];
            Target(f, "usertemp").Paths = new[] { temp };
        }

        /// <summary>Pumps the UI thread until done() holds or the time is up.</summary>
        static bool Pump(Func<bool> done, int seconds = 60)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // DoEvents runs queued UI messages so that background work can post its results. The
            // final done() call returns the state at the timeout, letting the caller assert on it.
            while (!done() && sw.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
            return done();
        }

        /// <summary>Runs body with the main window shown (self-test mode: no trace reset, no install prompt).</summary>
        static void WithForm(Action<MainForm, List<string>> body)
        {
            Kit.OnUi(() =>
            {
                // SelfTest is saved and put back in finally, so a failing body cannot leave it set
                // for later tests.
                bool was = Runtime.SelfTest;
                Runtime.SelfTest = true;
                List<string> boxes = new List<string>();
                try
                {
                    using (MainForm f = new MainForm(false))
                    using (System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer())
                    {
                        answer.Interval = 100;
                        // Each tick collects the caption of every modal form other than the main
                        // window, then sets its DialogResult to Yes. Setting it closes a modal
                        // form and hands Yes to the code that showed it.
                        answer.Tick += delegate
                        {
                            foreach (Form x in Application.OpenForms.Cast<Form>().ToList())
                                if (x != f && x.Modal) { boxes.Add(x.Text); x.DialogResult = DialogResult.Yes; }
                        };
                        f.Show();
                        Application.DoEvents();
                        answer.Start();
                        body(f, boxes);
                        // After the body, waits up to 30 s for background work before the form is
                        // disposed, unless the body already closed it.
                        if (!f.IsDisposed) Pump(() => !Busy(f), 30);
                    }
                }
                finally { Runtime.SelfTest = was; }
            });
        }

        static string Exe { get { return Path.Combine(Kit.Top, "src", "bin", "Debug", "net48", "symeria.exe"); } }

        /// <summary>Starts the built exe with a HOME, TMPDIR and registry of its own (no heartbeat, no install prompt).</summary>
        static Process StartExe(string home, string args)
        {
            string data = Path.Combine(home, ".local", "share", "symeria");
            Directory.CreateDirectory(data);
            // The settings are written before start into the data folder the exe finds under HOME,
            // with CRLF line ends.
            File.WriteAllText(Path.Combine(data, "settings.ini"), "telemetry=0\r\ninstall_prompt_done=1\r\n");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = home;
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["TMPDIR"] = Kit.NewDir();
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, ".mono", "registry");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process p = Process.Start(psi);
            // Both streams are read asynchronously and discarded, so the child cannot block on a
            // full pipe.
            p.OutputDataReceived += delegate { };
            p.ErrorDataReceived += delegate { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>
        /// Makes one subfolder per size, d0, d1 and so on, each holding one file of that many
        /// bytes, and returns dir. For example, sizes 3000 and 5000 give d0/f0.tmp and d1/f1.tmp,
        /// 8000 bytes in all.
        /// </summary>
        static string MakeFiles(string dir, params int[] sizes)
        {
            for (int i = 0; i < sizes.Length; i++)
            {
                string sub = Path.Combine(dir, "d" + i);
                Directory.CreateDirectory(sub);
                File.WriteAllBytes(Path.Combine(sub, "f" + i + ".tmp"), new byte[sizes[i]]);
            }
            return dir;
        }

        // ---------------- 1. start ----------------

        [Fact]
        public void WindowBuildsEightPagesAndLogsTheVersion()
        {
            WithForm((f, boxes) =>
            {
                TabControl tabs = F<TabControl>(f, "tabs");
                string[] texts = tabs.TabPages.Cast<TabPage>().Select(p => p.Text).ToArray();
                // The eight captions in order. Other tests select pages by these indices: 2 space,
                // 3 startup, 4 memory, 5 hardware, 6 sensors, 7 feedback.
                Assert.Equal(new[] { "体检", "加速清理", "空间分析", "启动项", "内存", "硬件", "传感器", "反馈" }, texts);
                Assert.Equal(AppInfo.Title, f.Text);
                Assert.StartsWith("symeria " + AppInfo.VersionText + "　·　极超星系列", LogText(f));
            });
        }

        [Fact]
        public void TrayStartWithoutATrayShowsANormalWindow()
        {
            // A new home per run means only this process writes the trace log.
            string home = Kit.NewDir();
            string trace = Path.Combine(home, ".local", "share", "symeria", "trace.log");
            Process p = StartExe(home, "--tray");
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                string text = "";
                // The trace is reread every 200 ms with FileShare.ReadWrite, so reading works
                // while the exe may still be writing it. An IOException, such as when the file
                // does not exist yet, is ignored until the next try. The loop also stops if the
                // process exits.
                while (sw.Elapsed.TotalSeconds < 60 && !text.Contains("OnShown") && !p.HasExited)
                {
                    Thread.Sleep(200);
                    try { using (StreamReader r = new StreamReader(new FileStream(trace, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) text = r.ReadToEnd(); }
                    catch (IOException) { }
                }
                Assert.Contains("startInTray=True", text);
                Assert.Contains("OnShown: 托盘不可用，改为正常显示窗口", text);
                // The process must still be running: with no tray, it shows a window instead of
                // exiting.
                Assert.False(p.HasExited);
            }
            finally { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); }
        }

        // ---------------- 2. page pictures ----------------

        [Fact]
        public void ShotWritesAPictureOfTheWindowsSize()
        {
            // The in-process form's size is the reference that the picture must match.
            Size win = Size.Empty;
            WithForm((f, boxes) => { win = f.Size; });
            string png = Path.Combine(Kit.NewDir(), "health.png");
            // --shot takes the output path and a page name. On failure, a .error.txt next to the
            // png holds the reason, which becomes the assertion message.
            Process p = StartExe(Kit.NewDir(), "--shot \"" + png + "\" health");
            Assert.True(p.WaitForExit(120000));
            Assert.False(File.Exists(png + ".error.txt"), File.Exists(png + ".error.txt") ? File.ReadAllText(png + ".error.txt") : "");
            using (Image img = Image.FromFile(png)) Assert.Equal(win, img.Size);
        }

        // ---------------- 5. junk scan and clean ----------------
        // 「重新扫描」 (DoScan) rather than ScanForTest: ScanForTest writes uihint.txt next to
        // Application.ExecutablePath, which in-process is the xunit runner outside the sandbox.

        [Fact]
        public void ScanMeasuresTheTargetsAndCleanDeletesTheCheckedOnes()
        {
            // usertemp gets files of 3000 and 5000 bytes, and crashdump gets one of 700. Only
            // usertemp will be checked, so the 700-byte file must survive.
            string temp = MakeFiles(Kit.NewDir(), 3000, 5000);
            string keep = MakeFiles(Kit.NewDir(), 700);
            // last_clean is cleared so the Pump condition below can detect the clean recording a
            // new value.
            Config.SetValue("last_clean", "");
            WithForm((f, boxes) =>
            {
                PointTargets(f, temp);
                Target(f, "crashdump").Paths = new[] { keep };
                Click(F<Control>(f, "btnScan"));
                Assert.True(Pump(() => !Busy(f) && F<Label>(f, "lblStatus").Text.StartsWith("扫描完成")));
                ListView list = F<ListView>(f, "list");
                ListViewItem row = list.Items.Cast<ListViewItem>().First(i => i.Tag == Target(f, "usertemp"));
                // 8000 = 3000 + 5000, and the row must show the same number formatted by Util.Fmt.
                Assert.Equal(8000, Target(f, "usertemp").Size);
                Assert.Equal(Util.Fmt(8000), row.SubItems[1].Text);

                // Unchecking everything and then checking the single row must make the clean
                // button count 1.
                Click(F<Control>(f, "btnNone"));
                row.Checked = true;
                Assert.Equal("清理选中项 (1)", F<Control>(f, "btnClean").Text);
                Click(F<Control>(f, "btnClean"));
                // Waits for the completion box, the idle state and a recorded last_clean. The
                // first box collected must be the confirmation.
                Assert.True(Pump(() => boxes.Contains("清理完成") && !Busy(f) && Config.GetValue("last_clean", "") != ""));
                Assert.Equal("确认清理", boxes[0]);
            });
            Assert.Empty(Directory.GetFiles(temp, "*", SearchOption.AllDirectories));
            Assert.Single(Directory.GetFiles(keep, "*", SearchOption.AllDirectories));
        }

        // ---------------- 6. one-click health check ----------------

        [Fact]
        public void HealthCheckOnlyReportsAndDeletesNothing()
        {
            // 3 << 20 is 3 MiB, plus 4096 bytes. The later report rounds this to about 3 MB.
            string temp = MakeFiles(Kit.NewDir(), 3 << 20, 4096);
            long bytes = (3 << 20) + 4096;
            WithForm((f, boxes) =>
            {
                PointTargets(f, temp);
                // The asserts right after HealthForTest read its results without pumping, so its
                // results are in place when it returns.
                f.HealthForTest();
                Assert.Equal(Util.Fmt(bytes), F<Label>(f, "lblGarbageVal").Text);
                Assert.EndsWith("项可禁用", F<Label>(f, "lblStartupVal").Text);
                TextBox report = F<TextBox>(f, "txtCheckReport");
                Assert.Contains("· C 盘垃圾：可释放 " + Util.Fmt(bytes), report.Text);

                // The labels are reset to a dash so the button run must fill them again.
                foreach (string c in new[] { "lblGarbageVal", "lblMemVal", "lblStartupVal" }) F<Label>(f, c).Text = "—";
                Click(F<Control>(f, "btnCheckScan"));
                Assert.True(Pump(() => !Busy(f) && report.Text.Contains("只体检不删除")));
                Assert.Contains("C 盘垃圾：约 3 MB", report.Text);
                Assert.Equal(Util.Fmt(bytes), F<Label>(f, "lblGarbageVal").Text);
                Assert.Contains("%（可用 ", F<Label>(f, "lblMemVal").Text);
                Assert.EndsWith("项可禁用", F<Label>(f, "lblStartupVal").Text);
                // No box may appear, and after the form both files must remain: the health check
                // only reports.
                Assert.Empty(boxes);
            });
            Assert.Equal(2, Directory.GetFiles(temp, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void OneClickCleanCleansBoostsAndRecordsTheFirstRun()
        {
            // A 2 MiB temp file, and a folder moved to the recycle bin, which here lands in the
            // trash under local application data. One-click clean must empty both.
            string temp = MakeFiles(Kit.NewDir(), 2 << 20);
            string binned = MakeFiles(Kit.NewDir(), 100);
            Assert.True(Native.MoveToRecycleBin(binned, IntPtr.Zero));
            string trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash", "files");
            Assert.NotEmpty(Directory.GetFileSystemEntries(trash));
            // The history file is deleted so that exactly one line afterwards proves the clean was
            // recorded once.
            File.Delete(UsageLog.HistoryPath);
            Config.SetValue("last_clean", "");
            WithForm((f, boxes) =>
            {
                PointTargets(f, temp);
                Click(F<Control>(f, "btnCheckRun"));
                // The confirmation box is shown and answered during the click itself. No other box
                // may appear.
                Assert.Equal(new[] { "一键体检并清理" }, boxes);
                Assert.True(Pump(() => !Busy(f)));
                string report = F<TextBox>(f, "txtCheckReport").Text;
                Assert.Contains("已清理 ", report);
                Assert.Contains("内存加速完成", report);
                Assert.Contains("本次清理已计入历史记录", LogText(f));
            });
            Assert.Empty(Directory.GetFiles(temp, "*", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFileSystemEntries(trash));
            Assert.Single(File.ReadAllLines(UsageLog.HistoryPath));
            Assert.NotEqual("", Config.GetValue("last_clean", ""));
        }

        // ---------------- 7. memory band ----------------

        [Fact]
        public void MemoryBandShowsTheSnapshotAndBoostShowsWhatWasFreed()
        {
            WithForm((f, boxes) =>
            {
                MemoryInfo m = MemCleaner.Snapshot();
                // The available label must end with the total from a fresh snapshot, with one
                // decimal, e.g. " / 15.6 GB".
                Assert.EndsWith(" / " + m.TotalGB.ToString("0.0") + " GB", F<Label>(f, "lblMemAvail").Text);
                Assert.StartsWith("已用 ", F<Label>(f, "lblMemUsed").Text);
                Label pct = F<Label>(f, "lblMemPercent");
                Assert.Matches(@"^占用 \d+%$", pct.Text);
                // The percent label is cleared so the next check proves that boost rewrote it.
                pct.Text = "";
                Click(F<Control>(f, "btnBoost"));
                Assert.True(Pump(() => !Busy(f) && F<Label>(f, "lblFreed").Text.StartsWith("已释放 ")));
                Assert.Matches(@"^占用 \d+%$", pct.Text);
                Assert.Contains("内存加速完成", LogText(f));
            });
        }

        [Fact]
        public void AutoBoostRunsAtTheThresholdAtMostOnceInFiveMinutes()
        {
            // Auto boost is on with a 60 % threshold. The finally block turns it off for later
            // tests.
            Config.SetFlag("mem_auto_boost", true);
            Config.SetValue("mem_auto_threshold", "60");
            try
            {
                WithForm((f, boxes) =>
                {
                    // Counts the log lines that carry the auto-boost suffix.
                    Func<int> boosts = () => LogText(f).Split('\n').Count(l => l.Contains("，自动加速"));
                    Call(f, "LiveTick");                     // this machine's load is far below 60 %
                    // 59 is below the threshold and 60 triggers one boost. 95 right afterwards
                    // must be skipped, because the last boost was less than five minutes ago.
                    Call(f, "MaybeAutoBoost", new MemoryInfo { LoadPercent = 59 });
                    Assert.Equal(0, boosts());
                    Call(f, "MaybeAutoBoost", new MemoryInfo { LoadPercent = 60 });
                    Assert.Equal(1, boosts());
                    Assert.True(Pump(() => !Busy(f) && F<Label>(f, "lblFreed").Text.StartsWith("已释放 ")));
                    Call(f, "MaybeAutoBoost", new MemoryInfo { LoadPercent = 95 });
                    Assert.Equal(1, boosts());
                });
            }
            finally { Config.SetFlag("mem_auto_boost", false); }
        }

        // ---------------- 8. process ranking, ending a process ----------------

        [Fact]
        public void MemoryPageRanksProcessesAndEndsTheChosenOne()
        {
            // A sleep child is the process to end. The finally block kills it if the test did not.
            Process sleep = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false });
            try
            {
                WithForm((f, boxes) =>
                {
                    // As with the startup page: the page's own background ranking lands first.
                    F<TabControl>(f, "tabs").SelectedIndex = 4;
                    Assert.True(Pump(() => !F<bool>(f, "memBusy")));
                    f.MemoryForTest();
                    ListView lv = F<ListView>(f, "listMemTop");
                    long[] ws = lv.Items.Cast<ListViewItem>().Select(i => ((ProcessMemInfo)i.Tag).WorkingSet).ToArray();
                    Assert.NotEmpty(ws);
                    // The ranking holds at most 30 processes, sorted by working set from largest
                    // down.
                    Assert.True(ws.Length <= 30);
                    Assert.Equal(ws.OrderByDescending(w => w).ToArray(), ws);
                    // This runner (WinForms loaded) is among the largest: a ranking that missed it would not rank.
                    Assert.Contains(lv.Items.Cast<ListViewItem>(), i => ((ProcessMemInfo)i.Tag).Pid == Process.GetCurrentProcess().Id);
                    Assert.StartsWith("占用最多的 " + ws.Length + " 个程序", F<Label>(f, "lblMemStatus").Text);

                    // The sleep may be below the top 30: list every process, as the page lists them.
                    Call(f, "FillMemoryRank", MemCleaner.TopProcesses(100000));
                    lv.Items.Cast<ListViewItem>().First(i => ((ProcessMemInfo)i.Tag).Pid == sleep.Id).Selected = true;
                    Application.DoEvents();
                    // Selecting a row must enable the end button once the selection event has been
                    // processed.
                    Assert.True(F<Control>(f, "btnMemKill").Enabled);
                    Click(F<Control>(f, "btnMemKill"));
                    // The confirmation box is answered Yes. The log must then name the ended
                    // process and its PID.
                    Assert.Equal(new[] { "结束进程" }, boxes);
                    Assert.Contains("已结束进程：sleep（PID " + sleep.Id + "）", LogText(f));
                    Pump(() => !F<bool>(f, "memBusy"), 30);
                });
                // The child must actually exit within 5 s.
                Assert.True(sleep.WaitForExit(5000));
            }
            finally { if (!sleep.HasExited) sleep.Kill(); }
        }

        // ---------------- 11. startup items ----------------

        [Fact]
        public void StartupPageListsARunValueAndDisablesAndEnablesIt()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run", name = "FormTestTool";
            // A Run value under the form's HKCU. The finally block removes it.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(run)) k.SetValue(name, "/opt/formtest/tool --quiet");
            try
            {
                WithForm((f, boxes) =>
                {
                    ListView lv = F<ListView>(f, "listStartup");
                    Func<ListViewItem> row = () => lv.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == name);
                    // Opening the page starts its own background load, which must land before the test's rows.
                    F<TabControl>(f, "tabs").SelectedIndex = 3;
                    Assert.True(Pump(() => !F<bool>(f, "startupBusy")));
                    f.StartupForTest();
                    // The row named after the value must show it as enabled.
                    Assert.Equal("已启用", row().SubItems[1].Text);

                    row().Selected = true;
                    Click(F<Control>(f, "btnStartupDisable"));
                    // Disabling runs in the background. The wait lasts until the list reloads with
                    // the row marked disabled, and the value must then be gone from the Run key.
                    Assert.True(Pump(() => !F<bool>(f, "startupBusy") && row() != null && row().SubItems[1].Text == "已禁用"));
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(k.GetValue(name));

                    row().Selected = true;
                    Click(F<Control>(f, "btnStartupEnable"));
                    Assert.True(Pump(() => !F<bool>(f, "startupBusy") && row() != null && row().SubItems[1].Text == "已启用"));
                    // Enabling must put back the exact command line.
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run)) Assert.Equal("/opt/formtest/tool --quiet", k.GetValue(name));
                });
            }
            finally { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(run)) k.DeleteValue(name, false); }
        }

        // ---------------- 13. hardware page ----------------

        [Fact]
        public void HardwarePageListsRowsScoresAndReportsAChangedMachine()
        {
            // With no saved profile, the first load counts as a first run and reports no change.
            File.Delete(HardwareInsight.LastProfilePath);
            WithForm((f, boxes) =>
            {
                Label score = F<Label>(f, "lblHwScore"), todos = F<Label>(f, "lblHwTodos");
                int n;
                F<TabControl>(f, "tabs").SelectedIndex = 5;
                // The score label is not a number until the background load fills it. It must then
                // lie between 0 and 100.
                Assert.True(Pump(() => int.TryParse(score.Text, out n)));
                Assert.InRange(int.Parse(score.Text), 0, 100);
                Assert.NotEmpty(F<ListView>(f, "listHw").Items);
                Assert.DoesNotContain("检测到硬件变化", todos.Text);
                Assert.Contains("cpu\t", File.ReadAllText(HardwareInsight.LastProfilePath));

                string[] last = File.ReadAllLines(HardwareInsight.LastProfilePath);
                // Rewriting the saved cpu line to another name makes the next load see a changed
                // processor. The report shows the old name, then an arrow and the current one.
                File.WriteAllLines(HardwareInsight.LastProfilePath, last.Select(l => l.StartsWith("cpu\t") ? "cpu\t旧处理器 X1" : l).ToArray());
                // The score is cleared so the wait can detect the reload.
                score.Text = "";
                Call(f, "LoadHardware");
                Assert.True(Pump(() => score.Text != "" && !F<bool>(f, "hwBusy")));
                Assert.Contains("⚠ 检测到硬件变化：处理器：旧处理器 X1 → ", todos.Text);
                Assert.Contains("检测到硬件变化：处理器：旧处理器 X1", LogText(f));
            });
        }

        [Fact]
        public void BatteryHistoryKeepsOneReadingADay()
        {
            File.Delete(HardwareInsight.HistoryPath);
            // -1 is not stored. Of two readings on the same day, only the later one, 88, is kept.
            HardwareInsight.RecordBattery(-1);
            Assert.Empty(HardwareInsight.BatteryHistory());
            HardwareInsight.RecordBattery(91);
            HardwareInsight.RecordBattery(88);
            KeyValuePair<DateTime, int> only = Assert.Single(HardwareInsight.BatteryHistory());
            Assert.Equal(DateTime.Today, only.Key);
            Assert.Equal(88, only.Value);
        }

        // ---------------- 15. sensors page ----------------

        [Fact]
        public void SensorPageReadsOnlyAfterConsentAndListsTheReadings()
        {
            Kit.StartLhm();
            // With consent off, opening the page must show the not-enabled hint and no rows.
            Config.SetFlag("sensors_consent", false);
            WithForm((f, boxes) =>
            {
                TabControl tabs = F<TabControl>(f, "tabs");
                ListView lv = F<ListView>(f, "listSensor");
                Label hint = F<Label>(f, "lblSensorHint");
                tabs.SelectedIndex = 6;
                Application.DoEvents();
                Assert.StartsWith("传感器功能未启用", hint.Text);
                Assert.Empty(lv.Items);
                // Consent whose component install fails (no package here) is taken back.
                Assert.False((bool)Call(f, "ShowSensorConsent", true));
                Assert.False(Config.GetFlag("sensors_consent"));

                Config.SetFlag("sensors_consent", true);
                // Switching away and back reopens the page, which now reads the sensors in the
                // background.
                tabs.SelectedIndex = 0;
                tabs.SelectedIndex = 6;
                Assert.True(Pump(() => !F<bool>(f, "sensorBusy") && lv.Items.Count > 0));
                Assert.StartsWith("共 " + lv.Items.Count + " 个传感器", hint.Text);
                Assert.Contains(lv.Items.Cast<ListViewItem>(), i => i.SubItems[2].Text.Length > 0);
                // A CPU total load reading must be listed with the load type.
                Assert.Contains(lv.Items.Cast<ListViewItem>(), i => i.SubItems[1].Text == "CPU 总负载" && i.SubItems[3].Text == "负载");
            });
            // Consent is turned off again for later tests.
            Config.SetFlag("sensors_consent", false);
        }

        // ---------------- 18. closing, tray menu ----------------

        [Fact]
        public void ClosingWithoutATrayClosesTheWindow()
        {
            WithForm((f, boxes) =>
            {
                bool closed = false;
                // Without a tray, Close must really close and dispose the form. The FormClosed
                // handler records that it ran.
                f.FormClosed += delegate { closed = true; };
                f.Close();
                Application.DoEvents();
                Assert.True(closed);
                Assert.True(f.IsDisposed);
            });
        }

        [Fact]
        public void TrayMenuOpensShowsFeedbackTogglesAutostartAndExits()
        {
            WithForm((f, boxes) =>
            {
                ContextMenuStrip menu = F<ContextMenuStrip>(f, "trayMenu");
                Func<string, ToolStripItem> item = t => menu.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(t));
                TabControl tabs = F<TabControl>(f, "tabs");
                // As on Windows with a tray: × hides the window instead of closing it.
                Set(f, "trayAvailable", true);
                f.Close();
                Application.DoEvents();
                Assert.False(f.IsDisposed);
                Assert.False(f.Visible);

                // The tray menu's open item must show the window again.
                item("打开").PerformClick();
                Assert.True(f.Visible);

                tabs.SelectedIndex = 0;
                item("问题反馈").PerformClick();
                // The feedback item must switch to the last page, index 7.
                Assert.Equal(7, tabs.SelectedIndex);

                ToolStripMenuItem auto = F<ToolStripMenuItem>(f, "miAutoStart");
                bool was = AutoStart.IsEnabled();
                // Waits up to 10 s for the check mark to match the current autostart state. Each
                // click must then flip both the setting and the mark, and two clicks restore the
                // original state.
                Pump(() => auto.Checked == was, 10);
                auto.PerformClick();
                Assert.Equal(!was, AutoStart.IsEnabled());
                Assert.Equal(!was, auto.Checked);
                auto.PerformClick();
                Assert.Equal(was, AutoStart.IsEnabled());

                item("退出").PerformClick();
                Application.DoEvents();
                // Even with trayAvailable set, the exit item must set reallyExit and leave the
                // form disposed.
                Assert.True(F<bool>(f, "reallyExit"));
                Assert.True(f.IsDisposed);
            });
        }

        // ---------------- rules the pages rest on ----------------

        [Fact]
        public void InUseResidueRowsCannotBeChecked()
        {
            WithForm((f, boxes) =>
            {
                ListView lv = F<ListView>(f, "listResidue");
                // A row tagged as in use must refuse to be checked, while the idle row checks
                // normally. Both action buttons must then count 1.
                ListViewItem used = lv.Items.Add("/opt/used");
                used.Tag = new ResidueCandidate { Path = "/opt/used", InUse = true };
                ListViewItem idle = lv.Items.Add("/opt/idle");
                idle.Tag = new ResidueCandidate { Path = "/opt/idle" };
                used.Checked = true;
                idle.Checked = true;
                Assert.False(used.Checked);
                Assert.True(idle.Checked);
                Assert.Equal("加入回收站 (1)", F<Control>(f, "btnRecycle").Text);
                Assert.Equal("强制清除 (1)", F<Control>(f, "btnForce").Text);
                Click(F<Control>(f, "btnSelNone"));
                Assert.Equal("加入回收站 (0)", F<Control>(f, "btnRecycle").Text);
                // Select all must also skip the in-use row.
                Click(F<Control>(f, "btnSelAll"));
                Assert.False(used.Checked);
                Assert.Equal("加入回收站 (1)", F<Control>(f, "btnRecycle").Text);
            });
        }

        [Fact]
        public void SystemRequiredItemsCannotBeCleanedFromTheDetailList()
        {
            string sys = MakeFiles(Path.Combine(Kit.NewDir(), "System32"), 10);
            string old = MakeFiles(Path.Combine(Kit.NewDir(), "OldApp"), 10);
            WithForm((f, boxes) =>
            {
                // A category with one system-required item and one cleanable item, shown on the
                // space page through FillCategoryDetail.
                SpaceCategory cat = new SpaceCategory("Windows 系统", 20, Color.Gray, "");
                cat.Items = new List<SpaceItem> { new SpaceItem("System32", sys, 10, "系统必需", ""), new SpaceItem("OldApp", old, 10, "可清理", "") };
                F<TabControl>(f, "tabs").SelectedIndex = 2;
                Call(f, "FillCategoryDetail", cat);
                ListView lv = F<ListView>(f, "listDetail");
                Control btn = F<Control>(f, "btnCleanItem");

                lv.Items[0].Selected = true;
                Application.DoEvents();
                // Selecting the system-required row disables the button. Calling the clean method
                // directly must still only show the refusal box.
                Assert.False(btn.Enabled);
                Assert.Equal("此项不可清理", btn.Text);
                Call(f, "DoCleanDetailItem");
                Assert.Equal(new[] { "不可清理" }, boxes);

                lv.Items[0].Selected = false;
                lv.Items[1].Selected = true;
                Application.DoEvents();
                Assert.True(btn.Enabled);
                Assert.Equal("清理这一项", btn.Text);
                // The cleanable row is confirmed by its name and its folder deleted. The
                // system-required folder must still exist afterwards.
                Call(f, "DoCleanDetailItem");
                Assert.Equal("确认清理 OldApp", boxes[1]);
                Assert.True(Pump(() => !Busy(f) && !Directory.Exists(old)));
            });
            Assert.True(Directory.Exists(sys));
        }

        [Fact]
        public void BusyTurnsTheActionButtonsOffAndBlocksAHealthCheck()
        {
            WithForm((f, boxes) =>
            {
                // The buttons that start work. SetBusy(true) must disable all six.
                string[] names = { "btnScan", "btnClean", "btnBoost", "btnAnalyze", "btnCheckRun", "btnCheckScan" };
                TextBox report = F<TextBox>(f, "txtCheckReport");
                string before = report.Text;
                PointTargets(f, Kit.NewDir());
                Call(f, "SetBusy", true);
                foreach (string n in names) Assert.False(F<Control>(f, n).Enabled, n);
                // A click while busy must do nothing: no box appears and the report is unchanged.
                Click(F<Control>(f, "btnCheckRun"));
                Application.DoEvents();
                Assert.Empty(boxes);
                Assert.Equal(before, report.Text);
                Call(f, "SetBusy", false);
                // SetBusy(false) must enable all six again.
                foreach (string n in names) Assert.True(F<Control>(f, n).Enabled, n);
            });
        }
    }
}
