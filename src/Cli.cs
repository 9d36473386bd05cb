/*
 * Runs the program as a console command. Run reads a mode word from the second argument and sends
 * it through one switch, and each branch appends its report to a single StringBuilder instead of
 * writing directly. After the switch the whole text is printed to the console and, when --out
 * names a file, saved there as well. The scan, list, startup, selfcheck and plan modes only query
 * other components, while mem, autostart, startup-on/off, heartbeat, feedback and clean act on the
 * machine or the network. ScanAll and CleanSelected hold the longer scan and clean work, and
 * GetOption pulls named option values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

namespace PcCleaner
{
    internal static class Cli
    {
        /// <summary>
        /// Holds the one-shot cancel timer for the space self-test in a static field, so a
        /// reference to it outlives the switch case and it is not collected before it fires.
        /// </summary>
        static System.Threading.Timer _cancelTimer;
        /// <summary>
        /// Always returns 0, including for refused, unknown or failed commands, so the exit code
        /// carries no outcome and callers must read the text. A missing or unknown mode falls to
        /// the usage text.
        /// </summary>
        internal static int Run(string[] args)
        {
            // Switching the console to UTF-8 lets the Chinese report text print; a failure is
            // ignored because the report can still be built and saved.
            try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
            // The usage text shows calls as --cli <mode>, so index 1 holds the mode; with no mode
            // the default branch prints usage. Lower-casing makes Scan and SCAN match.
            string mode = args.Length > 1 ? args[1].ToLowerInvariant() : "help";
            // Read before the switch so every mode can be redirected to a file; null when --out is
            // absent or is the last argument.
            string outFile = GetOption(args, "--out");
            StringBuilder sb = new StringBuilder();

            switch (mode)
            {
                case "version":
                case "about":
                    sb.AppendLine("symeria " + AppInfo.VersionText);
                    sb.AppendLine("evrarex · 极超星系列");
                    sb.AppendLine("fenmelin（HYPERNOVA）\u3000星际探索 · INTERSTELLAR EXPLORATION");
                    sb.AppendLine("官网：www.vendor.example\u3000© 2026 evrarex");
                    break;
                case "list":
                    // Keys are padded to 14 columns so the names line up; advanced targets get a
                    // marker and the others an equal-width blank.
                    foreach (CleanTarget t in DiskCleaner.BuildTargets())
                        sb.AppendLine(t.Key.PadRight(14) + (t.Advanced ? "[高级] " : "       ") + t.Name);
                    break;
                case "scan":
                    ScanAll(sb);
                    break;
                case "sensors":
                {
                    // Read reports problems through err rather than by throwing, so the count line
                    // still prints with whatever sensors came back, plus the error text.
                    string err; List<LhmSensor> all = LhmBridge.Read(out err);
                    sb.AppendLine("=== 传感器（LibreHardwareMonitor，内置）===");
                    sb.AppendLine("条数：" + all.Count + (string.IsNullOrEmpty(err) ? "" : "\u3000错误：" + err));
                    for (int i = 0; i < all.Count; i++)
                        sb.AppendLine("  [" + all[i].Type + "] " + all[i].Group + " | " + all[i].Name + " = " + all[i].Value);
                    break;
                }
                case "hw":
                    sb.AppendLine(Hardware.ToText(Hardware.Collect()));
                    break;
                case "mem":
                    {
                        int strength = MemCleaner.StrengthFromConfig();
                        // Only arguments after the mode are searched, stopping one before the end
                        // so args[i + 1] exists; if --strength appears twice, the later value
                        // wins.
                        for (int i = 2; i < args.Length - 1; i++)
                            if (args[i] == "--strength") int.TryParse(args[i + 1], out strength);
                        // Clamps strength to 0..2, so "--strength 5" runs as 2 and "--strength -1"
                        // as 0; an unparsable value leaves strength at 0 because TryParse writes 0
                        // on failure.
                        if (strength < 0) strength = 0; if (strength > 2) strength = 2;
                        sb.AppendLine("=== 内存清理（" + MemCleaner.StrengthName(strength) + "）===");
                        // Each progress line from the cleaner is appended, indented, as it
                        // arrives, so the log sits between the header and the summary line.
                        MemoryCleanReport rep = MemCleaner.Clean(delegate(string s) { sb.AppendLine("  " + s); }, strength);
                        // The before and after availability is shown to two decimals, e.g. 3.456
                        // GB prints as 3.46.
                        sb.AppendLine("释放：" + Util.Fmt(rep.FreedBytes) + "，可用 " + rep.Before.AvailGB.ToString("0.00") + " GB → " + rep.After.AvailGB.ToString("0.00") + " GB，占用 " + rep.Before.LoadPercent + "% → " + rep.After.LoadPercent + "%");
                        break;
                    }
                case "autostart":
                    {
                        // Any word other than on or off, including none at all, only reports the
                        // status.
                        string op = args.Length > 2 ? args[2].ToLowerInvariant() : "status";
                        string note;
                        if (op == "on") { AutoStart.Enable(Application.ExecutablePath, out note); sb.AppendLine(note); }
                        else if (op == "off") { AutoStart.Disable(out note); sb.AppendLine(note); }
                        // The status is read back after any change, so the last line shows what
                        // IsEnabled reports rather than repeating the note from Enable or Disable.
                        sb.AppendLine("开机自启当前状态：" + (AutoStart.IsEnabled() ? "已开启" : "未开启"));
                        break;
                    }
                case "temp":
                    sb.AppendLine("=== 温度传感器（只读）===");
                    // An empty list prints a notice instead of an empty table; each row uses fixed
                    // widths, e.g. a 45.5 degree reading prints right-aligned in a 7-wide column
                    // as "   45.5".
                    List<SensorReading> ts = Sensors.Read(null);
                    if (ts.Count == 0) sb.AppendLine("  未读到任何温度传感器（本机 WMI 未暴露）");
                    foreach (SensorReading r in ts)
                        sb.AppendLine(string.Format("  {0,-16}{1,7:0.0} °C   [{2}]  {3}", r.Name, r.Celsius, r.Source, r.Detail));
                    sb.AppendLine();
                    sb.AppendLine("说明：");
                    sb.AppendLine("  · 主板/系统 = ACPI 系统热区（主板/CPU 附近），不是内存条温度");
                    sb.AppendLine("  · 硬盘     = SMART 属性 194/190");
                    sb.AppendLine("  · 内存条（DRAM）温度需内核驱动经 SMBus 读 SPD 热传感器，");
                    sb.AppendLine("    那类驱动已被微软列入易受攻击驱动名单，本工具不加载驱动，故不提供。");
                    break;
                case "space":
                    {
                        sb.AppendLine("=== C 盘空间分析（计时模式，只读）===");
                        sb.AppendLine("并行度：" + FastScan.Threads + "（可在 settings.ini 里用 scan_threads=N 覆盖）");
                        // 自测用：--cancel-ms N  表示 N 毫秒后请求取消
                        int cancelMs = 0;
                        // The flag is matched exactly, with case, anywhere in args; a missing or
                        // non-numeric value leaves cancelMs at 0 and no timer is created.
                        int idx = Array.IndexOf(args, "--cancel-ms");
                        if (idx >= 0 && idx + 1 < args.Length) int.TryParse(args[idx + 1], out cancelMs);
                        if (cancelMs > 0)
                        {
                            sb.AppendLine("（自测：将在 " + cancelMs + " ms 后请求取消）");
                            // A period of Timeout.Infinite makes the timer fire once, on a
                            // thread-pool thread, where it sets the shared FastScan.Cancel flag
                            // while SpaceAnalyzer.Run is still running on this thread.
                            _cancelTimer = new System.Threading.Timer(delegate(object st) { FastScan.Cancel = true; }, null, cancelMs, Timeout.Infinite);
                        }
                        // Wall-clock time brackets the whole analysis; the progress callback does
                        // nothing because only the log lines are wanted here.
                        DateTime t0 = DateTime.Now;
                        SpaceReport sr = SpaceAnalyzer.Run(delegate(string s) { sb.AppendLine("  " + s); }, delegate(int p) { });
                        TimeSpan el = DateTime.Now - t0;
                        sb.AppendLine();
                        sb.AppendLine("总耗时：" + el.TotalSeconds.ToString("0.0") + " 秒");
                        // A cancelled run stops after the timing line and skips the usage,
                        // composition and residue totals.
                        if (sr.Cancelled) { sb.AppendLine("（已取消）"); break; }
                        sb.AppendLine("C 盘已用：" + Util.Fmt(sr.Used) + " / " + Util.Fmt(sr.Total));
                        foreach (SpaceCategory c in sr.Composition)
                            sb.AppendLine(string.Format("  {0,-28}{1,12}", c.Name, Util.Fmt(c.Bytes)));
                        sb.AppendLine("残留候选：" + sr.Candidates.Count + " 项 / " + Util.Fmt(sr.ResidueBytes));
                        break;
                    }
                case "startup":
                    {
                        sb.AppendLine("=== 开机启动项（只读，不做任何修改）===");
                        List<StartupItem> all = StartupManager.Load();
                        // count ends equal to all.Count; each item prints its state, source and
                        // name, then its command on an indented second line.
                        int count = 0;
                        foreach (StartupItem it in all)
                        {
                            sb.AppendLine(string.Format("[{0}] {1}  ::  {2}", it.Enabled ? "启用" : "禁用", it.Source, it.Name));
                            sb.AppendLine("        " + it.Command);
                            count++;
                        }
                        sb.AppendLine("共 " + count + " 项（禁用是可逆的：界面里可再启用）");
                        break;
                    }
                case "startup-off":
                case "startup-on":
                    {
                        // Both modes share one branch, and turnOff picks the direction.
                        bool turnOff = mode == "startup-off";
                        string want = args.Length > 2 ? args[2] : "";
                        if (string.IsNullOrEmpty(want)) { sb.AppendLine("用法：--cli startup-" + (turnOff ? "off" : "on") + " <启动项名称>"); break; }
                        List<StartupItem> all = StartupManager.Load();
                        StartupItem target = null;
                        // The first item whose name matches, ignoring case, is used; any later
                        // item with the same name is never touched.
                        foreach (StartupItem it in all)
                            if (string.Equals(it.Name, want, StringComparison.OrdinalIgnoreCase)) { target = it; break; }
                        if (target == null) { sb.AppendLine("没找到启动项：" + want); break; }
                        // Enabled equal to !turnOff means the item is already in the requested
                        // state. For example, startup-off on an item whose Enabled is false
                        // compares false with false and reports the state without calling Disable.
                        if (target.Enabled == !turnOff)
                        {
                            sb.AppendLine("该项已经是“" + (target.Enabled ? "启用" : "已禁用") + "”状态");
                            break;
                        }
                        string note;
                        bool ok = turnOff ? StartupManager.Disable(target, out note) : StartupManager.Enable(target, out note);
                        sb.AppendLine((ok ? "成功：" : "失败：") + note);
                        break;
                    }
                case "heartbeat":
                    sb.AppendLine("=== 匿名使用统计（心跳）===");
                    // The machine ID is printed before sending, so it shows even when the
                    // heartbeat fails.
                    sb.AppendLine("机器标识（本机随机 ID，不含用户名）: " + Online.MachineId());
                    {
                        string hbInfo; bool hbOk = Online.SendHeartbeat(out hbInfo);
                        sb.AppendLine((hbOk ? "成功：" : "失败：") + hbInfo);
                        if (hbOk) sb.AppendLine("服务器已记录到 installs 表（后台 → 机器）");
                    }
                    break;
                case "feedback":
                    {
                        string title = "", body = "", contact = "";
                        // Options are read only after the mode, as flag and value pairs; a flag
                        // given twice keeps its last value, and a flag that is the final argument
                        // is ignored.
                        for (int i = 2; i < args.Length - 1; i++)
                        {
                            if (args[i] == "--title") title = args[i + 1];
                            else if (args[i] == "--body") body = args[i + 1];
                            else if (args[i] == "--contact") contact = args[i + 1];
                        }
                        // Title and body are both required; contact may stay empty.
                        if (title == "" || body == "") { sb.AppendLine("用法：--cli feedback --title \"标题\" --body \"内容\" [--contact \"联系方式\"]"); break; }
                        string info; bool ok = Online.SendFeedback(Online.FeedbackKind.Issue, title, body, contact, true, out info);
                        sb.AppendLine((ok ? "已提交：" : "失败：") + info);
                        break;
                    }
                case "selfcheck":
                    {
                        string exe = Application.ExecutablePath;
                        string dir = Path.GetDirectoryName(exe);
                        sb.AppendLine("=== 自身痕迹自检（只读，不做任何修改）===");
                        sb.AppendLine("程序文件    ：" + exe);
                        sb.AppendLine("所在目录    ：" + dir);
                        sb.AppendLine("配置/日志   ：" + Trace.Dir);
                        // A plain case-insensitive prefix test against the Program Files path, so
                        // any directory whose path text begins with it counts as inside.
                        bool inPf = dir != null && dir.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase);
                        sb.AppendLine("位于 Program Files：" + (inPf ? "是" : "否"));
                        sb.AppendLine("开机自启    ：" + (AutoStart.IsEnabled() ? "已开启（计划任务 symeria）" : "未开启"));
                        sb.AppendLine("安装状态    ：" + (SelfInstall.IsInstalled ? "已安装到本机" : "未安装（绿色版运行中）"));
                        sb.AppendLine("安装位置    ：" + SelfInstall.InstalledExe);
                        sb.AppendLine("卸载登记    ：" + (SelfInstall.IsRegistered ? "有（可在「应用和功能」里卸载）" : "无"));
                        // The shortcut search is done by MainForm; this branch only lists the
                        // paths it finds and deletes nothing.
                        List<string> lnks = MainForm.FindShortcuts();
                        sb.AppendLine("快捷方式    ：" + lnks.Count + " 个");
                        for (int i = 0; i < lnks.Count; i++)
                            sb.AppendLine("   - " + lnks[i]);
                        sb.AppendLine();
                        sb.AppendLine("要执行清理：托盘图标右键 → 「一键卸载 / 清理自身 ...」。");
                        sb.AppendLine("※ 本命令只侦察，不执行任何删除。");
                        break;
                    }
                case "plan":
                    {
                        string root = args.Length > 2 ? args[2] : "";
                        if (string.IsNullOrEmpty(root)) { sb.AppendLine("用法：--cli plan <目录>"); break; }
                        // BuildPlan only gathers facts about root; this branch prints size,
                        // registration, running processes and autostart entries without acting on
                        // them, and a null RegisteredName shows a placeholder.
                        RemovalPlan plan = ProgramRemover.BuildPlan(root);
                        sb.AppendLine("目录        ：" + plan.Dir);
                        sb.AppendLine("体积        ：" + Util.Fmt(plan.Bytes));
                        sb.AppendLine("安装登记    ：" + (plan.Registered ? ("有（" + (plan.RegisteredName ?? "未命名") + "）") : "无"));
                        sb.AppendLine("运行中进程  ：" + plan.Procs.Count + " 个");
                        foreach (ProcRef p in plan.Procs)
                            sb.AppendLine("   - " + p.Name + " (PID " + p.Pid + ")");
                        sb.AppendLine("开机自启项  ：" + plan.Autos.Count + " 个");
                        foreach (AutoRef a in plan.Autos)
                            sb.AppendLine("   - [" + a.Kind + "] " + a.Display);
                        sb.AppendLine();
                        sb.AppendLine("※ 本命令只侦察，不执行任何删除或结束进程操作。");
                        break;
                    }
                case "clean":
                    {
                        string keys = args.Length > 2 ? args[2] : "";
                        // --yes is matched exactly anywhere in args, but keys always comes from
                        // args[2]. So --cli clean --yes makes keys "--yes", which is reported as
                        // an unknown target, and nothing is cleaned.
                        bool yes = Array.IndexOf(args, "--yes") >= 0;
                        if (!yes)
                        {
                            sb.AppendLine("拒绝执行：清理操作必须显式加上 --yes 参数。");
                            break;
                        }
                        CleanSelected(sb, keys);
                        break;
                    }
                default:
                    sb.AppendLine("symeria " + AppInfo.VersionText + "\u3000·\u3000极超星系列");
                    sb.AppendLine("evrarex");
                    sb.AppendLine("用法：");
                    sb.AppendLine("  --cli version           显示版本与品牌信息");
                    sb.AppendLine("  --cli scan              扫描并列出所有清理项大小");
                    sb.AppendLine("  --cli list              列出所有清理项标识");
                    sb.AppendLine("  --cli mem               执行一次内存清理");
                    sb.AppendLine("  --cli autostart on|off|status   开机自启开关");
                    sb.AppendLine("  --cli plan <目录>       侦察某个目录的清除方案（只读，不执行）");
                    sb.AppendLine("  --cli selfcheck         自检本程序在系统里留下的痕迹（只读）");
                    sb.AppendLine("  --cli temp              读取本机温度传感器（只读）");
                    sb.AppendLine("  --cli clean <keys> --yes  清理指定项（逗号分隔）");
                    sb.AppendLine("  可选：--out <文件>      将结果写入 UTF-8 文本文件");
                    break;
            }

            string output = sb.ToString();
            // WriteLine adds one more line break after text that already ends with one.
            Console.WriteLine(output);
            if (!string.IsNullOrEmpty(outFile))
            {
                // The file is saved with a UTF-8 byte-order mark; a write failure is reported on
                // the console but does not change the return value.
                try { File.WriteAllText(outFile, output, new UTF8Encoding(true)); }
                catch (Exception e) { Console.WriteLine("写入文件失败：" + e.Message); }
            }
            return 0;
        }

        /// <summary>
        /// The search is case-insensitive and stops one short of the end, so a value always follows
        /// the flag. The first match wins, and a match is accepted at any position, even index 0.
        /// </summary>
        static string GetOption(string[] args, string name)
        {
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }

        /// <summary>
        /// Builds the scan report in three sections: a memory snapshot, C drive capacity, then a
        /// size table of every clean target with two running totals.
        /// </summary>
        static void ScanAll(StringBuilder sb)
        {
            MemoryInfo mem = MemCleaner.Snapshot();
            sb.AppendLine("=== 内存 ===");
            sb.AppendLine(string.Format("总量 {0:0.00} GB / 已用 {1:0.00} GB / 可用 {2:0.00} GB / 占用率 {3}%",
                mem.TotalGB, mem.UsedGB, mem.AvailGB, mem.LoadPercent));
            sb.AppendLine();

            long free = DiskCleaner.GetFreeSpace("C");
            long total = DiskCleaner.GetTotalSpace("C");
            sb.AppendLine("=== C 盘 ===");
            // Bytes are divided by 1024^3, e.g. 536870912000 bytes shows as 500.00 GB.
            sb.AppendLine(string.Format("总量 {0:0.00} GB / 可用 {1:0.00} GB", total / (1024.0 * 1024 * 1024), free / (1024.0 * 1024 * 1024)));
            sb.AppendLine();

            sb.AppendLine("=== 可清理项 ===");
            sb.AppendLine("标识".PadRight(16) + "大小".PadLeft(12) + "  名称");
            sb.AppendLine(new string('-', 72));
            long defaultTotal = 0, allTotal = 0;
            foreach (CleanTarget t in DiskCleaner.BuildTargets())
            {
                long bytes;
                // A target whose measurement throws counts as 0 bytes, so one unreadable location
                // does not abort the table.
                try { bytes = DiskCleaner.Measure(t); } catch { bytes = 0; }
                // Command targets with no paths show a label instead of a size, yet their measured
                // bytes still go into both totals.
                string desc = (t.Kind == TargetKind.Command && t.Paths.Length == 0) ? "需执行" : Util.Fmt(bytes);
                sb.AppendLine(t.Key.PadRight(16) + desc.PadLeft(12) + "  " + t.Name + (t.Advanced ? "  [高级]" : ""));
                allTotal += bytes;
                // defaultTotal covers only DefaultChecked targets; allTotal covers every row,
                // including advanced ones.
                if (t.DefaultChecked) defaultTotal += bytes;
            }
            sb.AppendLine(new string('-', 72));
            sb.AppendLine("默认勾选项合计：" + Util.Fmt(defaultTotal));
            sb.AppendLine("全部项目合计（含 Windows.old 等）：" + Util.Fmt(allTotal));
            sb.AppendLine();
            sb.AppendLine("说明：休眠文件与 WinSxS 需实际执行后才能确定释放量。");
        }

        static void CleanMemory(StringBuilder sb)
        {
            sb.AppendLine("=== 内存清理前 ===");
            MemoryInfo before = MemCleaner.Snapshot();
            sb.AppendLine(string.Format("可用 {0:0.00} GB / 占用率 {1}%", before.AvailGB, before.LoadPercent));

            List<string> lines = new List<string>();
            MemoryCleanReport rep = MemCleaner.Clean(delegate(string s) { lines.Add("  " + s); });

            sb.AppendLine();
            sb.AppendLine("=== 执行过程 ===");
            foreach (string l in lines) sb.AppendLine(l);

            sb.AppendLine();
            sb.AppendLine("=== 内存清理后 ===");
            sb.AppendLine(string.Format("可用 {0:0.00} GB / 占用率 {1}%", rep.After.AvailGB, rep.After.LoadPercent));
            sb.AppendLine("本次释放：" + Util.Fmt(rep.FreedBytes));
            sb.AppendLine("枚举进程数：" + rep.Enumerated + "，已回收：" + rep.Trimmed + "，跳过：" + rep.Skipped);
            sb.AppendLine("耗时：" + rep.ElapsedMs + " ms");
            sb.AppendLine("SeProfileSingleProcessPrivilege：" + (rep.ProfilePrivilege ? "已启用" : "启用失败"));
            sb.AppendLine("系统级工作集回收 NTSTATUS：0x" + rep.SystemTrimStatus.ToString("X8"));
            sb.AppendLine("已修改页面刷新 NTSTATUS：0x" + rep.FlushStatus.ToString("X8"));
            sb.AppendLine("待机列表清理 NTSTATUS：0x" + rep.StandbyStatus.ToString("X8"));
        }

        /// <summary>
        /// Resolves a comma list into targets, then cleans them in the order given and adds up the
        /// bytes that each Clean call returns.
        /// </summary>
        static void CleanSelected(StringBuilder sb, string keys)
        {
            // Empty entries from doubled commas are dropped, but a space-only entry survives the
            // split. In "temp, ,logs" the middle entry trims to empty and is reported as not
            // found.
            string[] want = keys.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<CleanTarget> all = DiskCleaner.BuildTargets();
            List<CleanTarget> selected = new List<CleanTarget>();
            foreach (string k in want)
            {
                string key = k.Trim();
                bool found = false;
                // The key match ignores case and stops at the first matching target; a key listed
                // twice is selected, and cleaned, twice.
                foreach (CleanTarget t in all)
                    if (string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase)) { selected.Add(t); found = true; break; }
                // Unknown keys are reported before the log header and do not stop the remaining
                // keys.
                if (!found) sb.AppendLine("未找到清理项：" + key);
            }
            long total = 0;
            sb.AppendLine("=== 清理日志 ===");
            foreach (CleanTarget t in selected)
            {
                // Clean's log lines go straight into the report, unindented.
                total += DiskCleaner.Clean(t, delegate(string s) { sb.AppendLine(s); });
            }
            sb.AppendLine();
            sb.AppendLine("合计释放：" + Util.Fmt(total));
        }
    }
}
