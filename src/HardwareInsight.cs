using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PcCleaner {
    // =====================================================================
    //  硬件洞察
    // =====================================================================
    internal static class HardwareInsight {
        internal static string HistoryPath {
            get { return Path.Combine(Config.DataDir, "battery-history.tsv"); }
        }
        internal static string LastProfilePath {
            get { return Path.Combine(Config.DataDir, "hw-last.tsv"); }
        }

        internal static HwProfile Profile() {
            HwProfile p = new HwProfile();
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor")) {
                    // Only the first row is kept, so on a machine with several processors the
                    // others are ignored; the GPU, disk, machine and OS queries below do the same.
                    foreach (ManagementObject o in s.Get()) { p.CpuName = S(o, "Name"); break; }
                }
            } catch { }
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory")) {
                    // Capacities are summed over every memory module, and each row adds one to
                    // RamSticks even when its Capacity fails to parse and adds 0. For example, two
                    // 8 GiB modules add 17179869184 bytes and 2 sticks.
                    foreach (ManagementObject o in s.Get()) { long c = 0; long.TryParse(S(o, "Capacity"), out c); p.RamBytes += c; p.RamSticks++; }
                }
            } catch { }
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController")) {
                    foreach (ManagementObject o in s.Get()) { p.GpuName = S(o, "Name"); break; }
                }
            } catch { }
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Model FROM Win32_DiskDrive")) {
                    foreach (ManagementObject o in s.Get()) { p.DiskModel = S(o, "Model"); break; }
                }
            } catch { }
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Manufacturer,Model FROM Win32_ComputerSystem")) {
                    foreach (ManagementObject o in s.Get()) { p.MachineModel = (S(o, "Manufacturer") + " " + S(o, "Model")).Trim(); break; }
                }
            } catch { }
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem")) {
                    foreach (ManagementObject o in s.Get()) { p.OsCaption = S(o, "Caption"); break; }
                }
            } catch { }
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ReleaseDate FROM Win32_BIOS")) {
                    foreach (ManagementObject o in s.Get()) {
                        string d = S(o, "ReleaseDate");
                        // ReleaseDate arrives as a WMI datetime string, and only year and month
                        // are kept, so "20190315000000.000000+000" becomes "2019-03". A shorter
                        // string leaves BiosDate unset, which Evaluate checks through its length.
                        if (d.Length >= 8) p.BiosDate = d.Substring(0, 4) + "-" + d.Substring(4, 2);
                        break;
                    }
                }
            } catch { }
            // 盘介质：MSFT_PhysicalDisk 是判断 SSD 最准的接口（比按转速猜可靠）
            try {
                // This query goes to the Storage namespace rather than the default one used above,
                // because MSFT_PhysicalDisk lives there.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT MediaType FROM MSFT_PhysicalDisk")) {
                    foreach (ManagementObject o in s.Get()) {
                        int mt = -1; int.TryParse(S(o, "MediaType"), out mt);
                        // The loop stops at the first disk that reports MediaType 4 (taken as SSD)
                        // or 3 (taken as not SSD). Disks with any other value are skipped, and if
                        // none matches, IsSsd keeps its initial value.
                        if (mt == 4) { p.IsSsd = true; break; }
                        if (mt == 3) { p.IsSsd = false; break; }
                    }
                }
            } catch { }
            // 系统盘余量
            try {
                // Free space is AvailableFreeSpace, which respects per-user disk quotas, so it can
                // be lower than the volume's total free space.
                DriveInfo di = new DriveInfo("C");
                p.SystemTotal = di.TotalSize;
                p.SystemFree = di.AvailableFreeSpace;
            } catch { }
            // 电池
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name FROM Win32_Battery")) {
                    foreach (ManagementObject o in s.Get()) { p.HasBattery = true; break; }
                }
            } catch { }
            try {
                long design = 0, full = 0;
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\wmi", "SELECT DesignedCapacity FROM BatteryStaticData")) {
                    // If several batteries report, each row overwrites the previous one, so the
                    // last row wins for both design and full capacity.
                    foreach (ManagementObject o in s.Get()) long.TryParse(S(o, "DesignedCapacity"), out design);
                }
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity")) {
                    foreach (ManagementObject o in s.Get()) long.TryParse(S(o, "FullChargedCapacity"), out full);
                }
                // Health needs both capacities to be positive, otherwise BatteryHealth is left as
                // it was. For example, design 50000 and full 41000 give round(82.0) = 82.
                if (design > 0 && full > 0) p.BatteryHealth = (int)Math.Round(full * 100.0 / design);
            } catch { }
            // 可回收占用
            try {
                if (Directory.Exists(@"C:\Windows.old")) {
                    p.WindowsOldExists = true;
                    // The size comes from DiskCleaner.Walk, and any exception inside it yields 0
                    // while WindowsOldExists stays true.
                    p.WindowsOldBytes = DirSizeFast(@"C:\Windows.old");
                }
            } catch { }
            try {
                FileInfo hib = new FileInfo(@"C:\hiberfil.sys");
                if (hib.Exists) { p.HibernateExists = true; p.HibernateBytes = hib.Length; }
            } catch { }
            return p;
        }

        static long DirSizeFast(string dir) {
            long total = 0;
            try {
                total = DiskCleaner.Walk(dir, false);
            } catch { }
            return total;
        }

        /// <summary>
        /// Missing properties, null values and query errors all become "", so callers can test
        /// Length or parse without checking for null.
        /// </summary>
        static string S(ManagementObject o, string prop) {
            try { object v = o[prop]; return v == null ? "" : v.ToString().Trim(); } catch { return ""; }
        }

        // ---- 体检评分 ----
        internal static HealthResult Evaluate(HwProfile p, int startupCount, int memPercent) {
            HealthResult r = new HealthResult();
            int score = 100;
            // This is an integer percentage, truncated toward zero. When the total is unknown (0),
            // the drive is treated as 100% free so that no disk penalty applies. For example, 20
            // GB free of 256 GB gives 7, which takes 25 points off.
            long freePct = p.SystemTotal > 0 ? p.SystemFree * 100 / p.SystemTotal : 100;
            // 系统盘余量（权重最高：低余量直接影响系统与更新）
            if (freePct < 10) score -= 25;
            else if (freePct < 15) score -= 15;
            else if (freePct < 25) score -= 5;
            // 内存压力
            if (memPercent >= 85) score -= 15;
            else if (memPercent >= 75) score -= 8;
            // 开机自启负担
            if (startupCount > 25) score -= 10;
            else if (startupCount > 15) score -= 5;
            // 电池老化
            if (p.HasBattery && p.BatteryHealth >= 0) {
                // The battery penalty applies only when a battery was found and BatteryHealth is
                // non-negative; a negative value means health is unknown.
                if (p.BatteryHealth < 60) score -= 25;
                else if (p.BatteryHealth < 80) score -= 15;
            }
            // 机械硬盘是这类机器最大的性能瓶颈
            if (!p.IsSsd) score -= 5;
            if (score < 0) score = 0;
            r.Score = score;
            r.Grade = score >= 90 ? "优秀" : score >= 75 ? "良好" : score >= 60 ? "一般" : "需要处理";

            // 「今天就该处理的事」：按影响排序，最多 3 条
            List<HealthTodo> todos = new List<HealthTodo>();
            AddTodo(todos, freePct < 15, "C 盘只剩 " + Util.Fmt(p.SystemFree) + "（" + freePct + "%）",
                "低于 15% 会影响系统更新与程序运行；去「一键体检」清理，或「空间分析」看是谁占的", 100 - (int)freePct);
            AddTodo(todos, memPercent >= 85, "内存占用 " + memPercent + "%",
                "把「内存」页的清理强度切到「强力」并点一次「立即加速」", memPercent);
            AddTodo(todos, startupCount > 15, "开机启动项 " + startupCount + " 个",
                "去「启动项」页，把标着「可禁用」的关掉（可随时还原）", startupCount);
            AddTodo(todos, p.HasBattery && p.BatteryHealth >= 0 && p.BatteryHealth < 80, "电池健康度 " + p.BatteryHealth + "%",
                "低于 80% 说明电池老化，续航会明显下降；可考虑更换电池", 100 - p.BatteryHealth);
            AddTodo(todos, p.WindowsOldExists, "C 盘有 Windows.old（" + Util.Fmt(p.WindowsOldBytes) + "）",
                "升级前的系统备份，确认不打算回退后可在「空间分析 → 其他」里清理", 50);
            AddTodo(todos, !p.IsSsd, "系统盘还是机械硬盘", "换 SSD 是这类机器提升最大的一步（开机/打开程序都会快很多）", 30);
            todos.Sort(delegate(HealthTodo a, HealthTodo b) { return b.Weight.CompareTo(a.Weight); });
            for (int i = 0; i < todos.Count && i < 3; i++) r.Todos.Add(todos[i]);

            // 旧笔记本个性化建议（电池/休眠/Windows.old/机械盘）
            if (p.IsSsd && p.HibernateExists) {
                r.Advice.Add("SSD 上休眠文件占 " + Util.Fmt(p.HibernateBytes) + "：不用休眠的话，在「加速清理 → 高级」关掉休眠可释放同等空间");
            }
            if (p.IsSsd && p.WindowsOldExists) {
                r.Advice.Add("SSD 上 Windows.old 占 " + Util.Fmt(p.WindowsOldBytes) + "：确认不回退旧系统后清掉，能明显缓解 C 盘紧张");
            }
            // The 8 GiB limit is inclusive, and a RamBytes of 0 (no modules read) produces no
            // memory advice.
            if (p.RamBytes > 0 && p.RamBytes <= 8L * 1024 * 1024 * 1024) {
                r.Advice.Add("内存 " + Util.Fmt(p.RamBytes) + "：建议把「内存」页的清理强度设为「强力」，并少开常驻程序（浏览器标签是大头）");
            }
            if (p.HasBattery && p.BatteryHealth >= 0 && p.BatteryHealth < 80) {
                r.Advice.Add("电池健康度 " + p.BatteryHealth + "%：插电使用时可以开「电池保养（限制 80%）」延长寿命");
            }
            if (freePct < 15) {
                r.Advice.Add("C 盘剩余 " + freePct + "%：建议先清 Windows.old / 休眠文件，再把大文件迁到 D 盘");
            }
            // A length of at least 7 means Profile managed to build the "YYYY-MM" form.
            if (p.BiosDate.Length >= 7) {
                r.Advice.Add("BIOS 日期 " + p.BiosDate + "：老机器的微码/稳定性修复通常在 BIOS 里，可在主板官网核对是否有更新");
            }
            return r;
        }

        static void AddTodo(List<HealthTodo> list, bool cond, string text, string detail, int weight) {
            if (!cond) return;
            HealthTodo t = new HealthTodo();
            t.Text = text;
            t.Detail = detail;
            t.Weight = weight;
            list.Add(t);
        }

        // ---- 电池健康趋势（每天记一次，最多 400 条）----
        internal static void RecordBattery(int health) {
            // A negative health means unknown, so nothing is written.
            if (health < 0) return;
            try {
                Directory.CreateDirectory(Config.DataDir);
                string day = DateTime.Now.ToString("yyyy-MM-dd");
                List<string> lines = new List<string>();
                if (File.Exists(HistoryPath)) lines.AddRange(File.ReadAllLines(HistoryPath));
                bool found = false;
                for (int i = 0; i < lines.Count; i++) {
                    // There is one line per day: a second call on the same day replaces that day's
                    // value instead of appending, so the latest reading wins.
                    if (lines[i].StartsWith(day + "\t")) { lines[i] = day + "\t" + health; found = true; break; }
                }
                if (!found) lines.Add(day + "\t" + health);
                // The oldest lines are dropped from the front, which keeps the newest 400 because
                // new days are appended at the end.
                if (lines.Count > 400) lines.RemoveRange(0, lines.Count - 400);
                File.WriteAllLines(HistoryPath, lines.ToArray(), new UTF8Encoding(false));
            } catch { }
        }

        internal static List<KeyValuePair<DateTime, int>> BatteryHistory() {
            List<KeyValuePair<DateTime, int>> list = new List<KeyValuePair<DateTime, int>>();
            try {
                if (!File.Exists(HistoryPath)) return list;
                foreach (string line in File.ReadAllLines(HistoryPath)) {
                    string[] f = line.Split('\t');
                    if (f.Length < 2) continue;
                    DateTime d;
                    int h;
                    // DateTime.TryParse without a provider uses the current culture. Lines with
                    // fewer than two fields, or fields that do not parse, are skipped silently.
                    if (DateTime.TryParse(f[0], out d) && int.TryParse(f[1], out h)) {
                        list.Add(new KeyValuePair<DateTime, int>(d, h));
                    }
                }
            } catch { }
            return list;
        }

        // ---- 配置变更检测（比上次记录多了/换了什么）----
        internal static List<string> DetectChanges(HwProfile now) {
            List<string> changes = new List<string>();
            try {
                Dictionary<string, string> last = ReadProfile();
                // On the first run, or when the saved file is empty, nothing is reported, but
                // WriteProfile still saves the baseline below.
                if (last.Count > 0) {
                    Diff(changes, last, "cpu", "处理器", now.CpuName);
                    // RAM is compared as a whole-GiB string, so it must match the format
                    // WriteProfile writes. Truncation means 15.9 GiB is stored and compared as "15
                    // GB".
                    Diff(changes, last, "ram", "内存", (now.RamBytes / (1024L * 1024 * 1024)) + " GB");
                    Diff(changes, last, "gpu", "显卡", now.GpuName);
                    Diff(changes, last, "disk", "硬盘", now.DiskModel);
                    Diff(changes, last, "machine", "整机", now.MachineModel);
                }
                // The saved profile is overwritten on every call, so each change is reported only
                // once. The "seen" line is written but never compared.
                WriteProfile(now);
            } catch { }
            return changes;
        }

        static void Diff(List<string> changes, Dictionary<string, string> last, string key, string label, string nowVal) {
            string old;
            if (!last.TryGetValue(key, out old)) return;
            // A key whose saved value is empty is never reported, so a component that was
            // unreadable last time does not show up as a change.
            if (string.IsNullOrEmpty(old) || old == nowVal) return;
            changes.Add(label + "：" + old + " → " + nowVal);
        }

        /// <summary>
        /// Reads the key/value lines that WriteProfile writes. A missing file gives an empty
        /// dictionary.
        /// </summary>
        static Dictionary<string, string> ReadProfile() {
            Dictionary<string, string> d = new Dictionary<string, string>();
            if (!File.Exists(LastProfilePath)) return d;
            foreach (string line in File.ReadAllLines(LastProfilePath)) {
                string[] f = line.Split('\t');
                // Only the first two fields are read; later duplicate keys overwrite earlier ones.
                // A value containing a tab would be cut off.
                if (f.Length >= 2) d[f[0]] = f[1];
            }
            return d;
        }

        /// <summary>
        /// Keys and value formats here must stay in step with the keys DetectChanges passes to
        /// Diff. Any I/O exception propagates to DetectChanges and is swallowed there.
        /// </summary>
        static void WriteProfile(HwProfile p) {
            Directory.CreateDirectory(Config.DataDir);
            List<string> lines = new List<string>();
            lines.Add("cpu\t" + p.CpuName);
            lines.Add("ram\t" + (p.RamBytes / (1024L * 1024 * 1024)) + " GB");
            lines.Add("gpu\t" + p.GpuName);
            lines.Add("disk\t" + p.DiskModel);
            lines.Add("machine\t" + p.MachineModel);
            lines.Add("seen\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            File.WriteAllLines(LastProfilePath, lines.ToArray(), new UTF8Encoding(false));
        }
    }
}
