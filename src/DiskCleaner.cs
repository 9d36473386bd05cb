/*
 * Builds a fixed list of Windows cleanup targets, measures how much space each one takes, and
 * frees it by deleting files or running system tools. It also includes helpers that read optional
 * core temperatures and relaunch the program with administrator rights. BuildTargets produces
 * CleanTarget entries with deduplicated paths. Measure stores each target's size in Size, and
 * Clean reuses that figure as the before value, acts according to the target's Kind, measures
 * again and reports the difference as freed space. Folder targets are emptied file by file through
 * Walk or DeletePatterns, which count only bytes that were actually deleted and pass running
 * totals through a throttled ByteProgress. The Windows.old entry first goes through the system
 * disk cleanup tool, and only if that cannot be started does it take ownership and walk the tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;

namespace PcCleaner
{
    // =====================================================================
    //  CoreTemp —— CPU/GPU 核心温度（读取 LibreHardwareMonitor 的 WMI 传感器）
    // =====================================================================
    internal static class CoreTemp
    {
        /// <summary>
        /// WMI namespace that Read queries. Any failure of the query, such as the namespace not
        /// being there, makes Read return an empty list.
        /// </summary>
        private const string Ns = @"root\LibreHardwareMonitor";

        /// <summary>
        /// 状态行：不查询 WMI，只按 LibreHardwareMonitor 安装目录判断。
        /// </summary>
        internal static string StateNoQuery()
        {
            // Uses only the install-folder probe from FindLhm, so this status costs no WMI query.
            // It cannot tell whether the monitor is actually running.
            if (FindLhm() != null)
                return "已安装：点右侧「读取核心温度」即可（需 LibreHardwareMonitor 正在运行）";
            return "未启用（可选组件：装 LibreHardwareMonitor 后点「读取核心温度」）";
        }

        /// <summary>
        /// Runs a full Read, which is one WMI query. Any reading at all means enabled; with none,
        /// FindLhm separates installed-but-not-running from not installed.
        /// </summary>
        internal static string State()
        {
            var r = Read();
            if (r.Count > 0) return "已启用（LibreHardwareMonitor）";
            if (FindLhm() != null)
                return "已安装但没运行：请以管理员启动 " +
                       "LibreHardwareMonitor 并保持后台运行";
            return "未启用（可选组件：装 LibreHardwareMonitor 后自动读取）";
        }

        /// <summary>
        /// Returns at most six readings in this order: one synthetic CPU maximum, up to three other
        /// CPU sensors, then up to two GPU sensors. It returns an empty list when nothing qualifies
        /// or when the query throws.
        /// </summary>
        internal static List<CoreTempReading> Read()
        {
            var list = new List<CoreTempReading>();
            try
            {
                // 不 SELECT * 拉所有传感器，只取需要的字段
                using (var s = new ManagementObjectSearcher(Ns,
                    "SELECT Name,Value,SensorType,Identifier,Parent FROM Sensor"))
                {
                    // Starts at -1 and only stays there when no CPU sensor passed the filters. In
                    // that case cpuCores is empty and the value is never emitted.
                    float maxCpu = -1;
                    var cpuCores = new List<CoreTempReading>();
                    var gpus = new List<CoreTempReading>();
                    foreach (ManagementObject o in s.Get())
                    {
                        // S never returns null; it gives an empty string for missing or unreadable
                        // properties. That lets the comparisons and IndexOf calls below run
                        // without null checks.
                        string type = S(o, "SensorType");
                        if (!string.Equals(type, "Temperature",
                                StringComparison.OrdinalIgnoreCase)) continue;
                        string name = S(o, "Name");
                        string id = S(o, "Identifier");
                        float v = -1;
                        // float.Parse uses the current culture. A value that fails to parse drops
                        // that sensor instead of aborting the whole scan.
                        try { v = float.Parse(S(o, "Value")); } catch { continue; }
                        // Only readings in the range above 0 up to 120 inclusive are kept.
                        if (v <= 0 || v > 120) continue;
                        var r = new CoreTempReading { Name = name, Celsius = v };
                        // A sensor counts as CPU if its identifier contains "cpu" anywhere or its
                        // name contains "CPU", ignoring case. GPU is tested only by name and only
                        // for sensors that are not CPU. Sensors matching neither are dropped.
                        bool isCpu = id.IndexOf("/cpu/", StringComparison.OrdinalIgnoreCase) >= 0
                            || id.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("CPU", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (isCpu)
                        {
                            cpuCores.Add(r);
                            if (v > maxCpu) maxCpu = v;
                        }
                        else if (name.IndexOf("GPU", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            gpus.Add(r);
                        }
                    }
                    if (cpuCores.Count > 0)
                    {
                        // The first entry is always the computed maximum under a fixed label, not
                        // an actual sensor name.
                        list.Add(new CoreTempReading { Name = "CPU 核心最高", Celsius = maxCpu });
                        int rank = 0;
                        // Adds up to three CPU sensors strictly below the maximum, in enumeration
                        // order. For example, with readings 70, 65, 70, 60, 55 the maximum is 70,
                        // and the list gets 65, 60 and 55; both 70 readings are skipped because
                        // they equal the maximum.
                        for (int i = 0; i < cpuCores.Count && rank < 3; i++)
                        {
                            if (cpuCores[i].Celsius >= maxCpu) continue;
                            list.Add(cpuCores[i]);
                            rank++;
                        }
                    }
                    // Keeps the first two GPU sensors in enumeration order, with no sorting by
                    // temperature.
                    for (int i = 0; i < gpus.Count && i < 2; i++) list.Add(gpus[i]);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Probes three fixed folders under the Program Files locations and returns the first that
        /// exists. It returns null when none exists or when a folder lookup throws.
        /// </summary>
        internal static string FindLhm()
        {
            try
            {
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string px86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                string[] cand = new string[] {
                    Path.Combine(pf, "LibreHardwareMonitor"),
                    Path.Combine(px86, "LibreHardwareMonitor"),
                    Path.Combine(pf, "LibreHardwareMonitorLib")
                };
                for (int i = 0; i < cand.Length; i++)
                    if (Directory.Exists(cand[i])) return cand[i];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads one WMI property as trimmed text. Null values and any exception both become an
        /// empty string.
        /// </summary>
        private static string S(ManagementObject o, string prop)
        {
            try
            {
                object v = o[prop];
                return v == null ? "" : v.ToString().Trim();
            }
            catch { return ""; }
        }
    }

    // =====================================================================
    //  CleanTarget —— 一个清理条目
    // =====================================================================
    internal sealed class CleanTarget
    {
        /// <summary>
        /// Clean compares this key to "oldwindows" to route that target through CleanWindowsOld
        /// first.
        /// </summary>
        internal string Key;
        internal string Name;
        internal string Note;
        /// <summary>
        /// Selects the branch taken in both Measure and Clean: recycle bin API, file deletion, or
        /// an external command.
        /// </summary>
        internal TargetKind Kind;
        /// <summary>
        /// When non-empty, only files directly inside each path that match one of these masks are
        /// measured and deleted. There is no recursion and no directory removal.
        /// </summary>
        internal string[] Patterns;
        /// <summary>
        /// Used only for Command targets, where RunCommand starts this program with Arguments.
        /// </summary>
        internal string Command;
        internal string Arguments;
        internal bool Advanced;
        /// <summary>
        /// Written by Measure. Clean reuses it as the before figure when it is positive, and
        /// re-measures only when it is zero.
        /// </summary>
        internal long Size;
        internal bool Checked;
        /// <summary>
        /// Makes Clean run TakeOwnership on each path before deleting, unless the Windows.old route
        /// through CleanWindowsOld already succeeded.
        /// </summary>
        internal bool NeedsOwnership;

        /// <summary>
        /// Returns only the display name, so any text conversion of a target shows Name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Defaults to an empty array, so targets built without paths, such as the recycle bin,
        /// never carry a null here.
        /// </summary>
        internal string[] Paths = new string[0];
        internal bool DefaultChecked = true;
    }

    // 短生命周期字节进度：批量 Walk/目录删除可能有上万次回调，
    // 不能每次都跨过窗体委托边界更新 UI。只保留一个 Stopwatch，限频 10 Hz。
    internal sealed class ByteProgress
    {
        private readonly Action<long> _cb;
        private readonly Stopwatch _sw;
        private long _lastMs;

        /// <summary>
        /// The stopwatch is created only when a callback exists. Report returns before touching it
        /// when the callback is null.
        /// </summary>
        internal ByteProgress(Action<long> cb)
        {
            _cb = cb;
            if (cb != null) _sw = Stopwatch.StartNew();
        }

        /// <summary>
        /// Non-forced calls pass only when at least 100 ms have elapsed since the last delivered
        /// call; _lastMs starts at 0. For example, calls at 30, 120, 150 and 250 ms deliver only at
        /// 120 and 250. A forced call always delivers and restarts the window.
        /// </summary>
        internal void Report(long bytes, bool force)
        {
            if (_cb == null) return;
            long now = _sw.ElapsedMilliseconds;
            if (!force && now - _lastMs < 100) return;
            _lastMs = now;
            _cb(bytes);
        }
    }

    // =====================================================================
    //  DiskCleaner —— 磁盘清理
    // =====================================================================
    internal static class DiskCleaner
    {
        // ---------------------------------------------------------------
        //  构建清理条目表
        // ---------------------------------------------------------------
        internal static List<CleanTarget> BuildTargets()
        {
            // Folder roots are resolved once here and then concatenated into every target path
            // below.
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The temp path usually ends with a separator. If it names the same folder as
            // local\Temp, DedupePaths collapses the two entries into one.
            string temp = Path.GetTempPath();
            string sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);

            var list = new List<CleanTarget>();

            // ---- 临时文件 ----
            Add(list, "usertemp", "用户临时文件",
                "各类程序运行时产生的临时文件，可安全删除",
                new string[] {
                    temp,
                    local + @"\Temp"
                }, null, true, false);
            Add(list, "systemp", "系统临时文件",
                "Windows 与服务产生的临时文件，占用往往很大",
                new string[] { win + @"\Temp", win + @"\SystemTemp" }, null, true, false);
            // Has no paths of its own; Measure and Clean handle this Kind through the shell
            // recycle bin functions for all drives.
            list.Add(new CleanTarget { Key = "recyclebin", Name = "回收站",
                Note = "清空后文件不可恢复，请确认没有需要还原的内容",
                Kind = TargetKind.RecycleBin, DefaultChecked = true });

            // ---- Windows 升级 / 更新残留 ----
            Add(list, "wucache", "Windows 更新缓存",
                "已下载的更新安装包，更新安装完成后即可清理，通常占用数 GB",
                new string[] { win + @"\SoftwareDistribution\Download" }, null, true, false);
            Add(list, "dodata", "传递优化缓存",
                "Windows 用于局域网共享更新的缓存文件",
                new string[] { win + @"\SoftwareDistribution\DeliveryOptimization" }, null, true, false);
            // These folders are written with a fixed C: drive; folders that do not exist measure
            // and delete as zero bytes.
            Add(list, "upgraderes", "系统升级残留",
                "系统升级后遗留的临时目录与安装日志",
                new string[] { @"C:\$WINDOWS.~BT", @"C:\$WINDOWS.~WS", @"C:\$GetCurrent", @"C:\$WinREAgent" },
                null, true, false);

            // ---- 崩溃转储 ----
            Add(list, "crashdump", "崩溃转储文件",
                "蓝屏或程序崩溃时生成的内存转储，单个文件可达数 GB",
                new string[] {
                    win + @"\MEMORY.DMP", win + @"\Minidump",
                    local + @"\CrashDumps"
                }, null, true, false);

            // ---- Windows 错误报告 ----
            Add(list, "wer", "错误报告缓存",
                "Windows 错误报告收集的临时数据",
                new string[] {
                    programData + @"\Microsoft\Windows\WER",
                    local + @"\Microsoft\Windows\WER"
                }, null, true, false);

            // ---- 系统日志 ----
            Add(list, "syslog", "系统日志文件",
                "Windows 各组件的日志，正在使用的日志会自动跳过",
                new string[] { win + @"\Logs" }, null, true, false);

            // ---- 预读取 ----
            Add(list, "prefetch", "预读取文件 (Prefetch)",
                "用于加速程序启动的缓存，删除后系统会自动重建",
                new string[] { win + @"\Prefetch" }, null, true, false);

            // ---- 缩略图 / 图标缓存 ----
            Add(list, "thumbcache", "缩略图 / 图标缓存",
                "资源管理器为图片和视频生成的预览缓存",
                new string[] { local + @"\Microsoft\Windows\Explorer" },
                new string[] { "thumbcache_*.db", "iconcache_*.db" }, true, false);

            // ---- 显卡着色器缓存 ----
            Add(list, "shadercache", "显卡着色器缓存",
                "游戏与图形程序的着色器缓存，删除后会自动重建",
                new string[] {
                    local + @"\D3DSCache",
                    local + @"\NVIDIA\DXCache",
                    local + @"\NVIDIA\GLCache",
                    local + @"\NVIDIA Corporation\NV_Cache",
                    local + @"\AMD\DxCache",
                    local + @"\AMD\DxcCache",
                    local + @"\AMD\GLCache",
                    local + @"\Intel\ShaderCache"
                }, null, true, false);

            // ---- 应用商店缓存 ----
            Add(list, "storecache", "微软商店缓存",
                "应用商店的本地缓存数据",
                new string[] {
                    local + @"\Packages\Microsoft.WindowsStore_8wekyb3d8bbwe\LocalCache"
                }, null, true, false);

            // ---- 浏览器缓存 ----
            list.Add(BuildBrowserTarget(local));

            // ================================================================
            //  高级项（默认不勾选，更慢或需要确认）
            // ================================================================
            CleanTarget oldWin = new CleanTarget
            {
                Key = "oldwindows",
                Name = "旧版 Windows 文件 (Windows.old)",
                Note = "升级前的完整系统备份，删除后将无法回退到旧版本",
                Kind = TargetKind.Folder,
                Paths = new string[] { @"C:\Windows.old" },
                DefaultChecked = false,
                Advanced = true,
                NeedsOwnership = true
            };
            list.Add(oldWin);

            // A Command target whose Paths lists the hibernation file. That lets Measure size the
            // file before and after powercfg runs, so the freed amount reflects the file
            // disappearing.
            list.Add(new CleanTarget { Key = "hibernate", Name = "休眠文件 (hiberfil.sys)",
                Note = "关闭休眠功能以释放与内存容量相当的空间；恢复命令：powercfg -h on",
                Kind = TargetKind.Command, Paths = new string[] { @"C:\hiberfil.sys" },
                Command = sys32 + @"\powercfg.exe", Arguments = "-h off",
                DefaultChecked = false, Advanced = true });

            // Has no paths, so Measure returns 0 both before and after DISM runs, and Clean
            // reports 0 bytes freed for this entry.
            list.Add(new CleanTarget { Key = "winsxs", Name = "组件存储深度清理 (WinSxS)",
                Note = "用 DISM 清理被取代的旧组件，耗时数分钟，通常可释放 2-6 GB",
                Kind = TargetKind.Command, Paths = new string[0],
                Command = sys32 + @"\Dism.exe",
                Arguments = "/Online /Cleanup-Image /StartComponentCleanup",
                DefaultChecked = false, Advanced = true });

            // ---- 去重：嵌套/重复路径会导致重复统计大小、重复 Walk ----
            foreach (var t in list)
                t.Paths = DedupePaths(t.Paths);

            // Every target's Paths has passed through DedupePaths at this point, so Measure never
            // counts a nested folder twice.
            return list;
        }

        /// <summary>
        /// 路径去重 —— 去掉完全相同的路径、被父目录覆盖的子路径。
        /// 只保留「父」：存在 C:\Windows\Temp 时，去掉 C:\Windows\Temp\Foo。
        /// </summary>
        private static string[] DedupePaths(string[] paths)
        {
            // Null and empty entries are dropped, and trailing separators are trimmed from what is
            // kept. For example, inputs C:\Windows\Temp\Foo then C:\Windows\Temp\ first keep Foo.
            // The second path then evicts Foo as its child and is stored as C:\Windows\Temp. A
            // later C:\windows\temp is treated as covered because the comparison ignores case.
            if (paths == null || paths.Length == 0) return new string[0];
            var keep = new List<string>();
            foreach (var raw in paths)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                // Trimming makes "X\" and "X" compare equal and keeps the child test, which
                // appends one backslash, from producing a double separator.
                string p = raw.TrimEnd('\\', '/');
                bool covered = false;
                for (int i = 0; i < keep.Count; i++)
                {
                    string k = keep[i].TrimEnd('\\', '/');
                    // 完全相同
                    if (string.Equals(p, k, StringComparison.OrdinalIgnoreCase)) { covered = true; break; }
                    // p 是 k 的子目录 -> p 已被 k 覆盖
                    if (p.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase)) { covered = true; break; }
                    // k 是 p 的子目录 -> 用更通用的父替换掉这个子
                    if (k.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        // One new parent can evict several kept children, so the index steps back
                        // after each removal and the loop does not skip the element that shifted
                        // into this slot.
                        keep.RemoveAt(i);
                        i--;
                    }
                }
                if (!covered) keep.Add(p);
            }
            return keep.ToArray();
        }

        /// <summary>
        /// Always creates a Folder target; the defaultChecked and advanced flags come straight from
        /// the caller.
        /// </summary>
        private static void Add(List<CleanTarget> list, string key, string name, string note,
            string[] paths, string[] patterns, bool defaultChecked, bool advanced)
        {
            list.Add(new CleanTarget
            {
                Key = key, Name = name, Note = note, Kind = TargetKind.Folder,
                Paths = paths, Patterns = patterns,
                DefaultChecked = defaultChecked, Advanced = advanced
            });
        }

        // ---- 浏览器缓存：按 Profile 匹配，不碰 Cookie/书签/密码 ----
        private static CleanTarget BuildBrowserTarget(string local)
        {
            // Chromium-style user data roots. Roots that do not exist are skipped, so the final
            // path list depends on what is installed at build time.
            string[] browsers = new string[] {
                local + @"\Microsoft\Edge\User Data",
                local + @"\Google\Chrome\User Data",
                local + @"\BraveSoftware\Brave-Browser\User Data",
                local + @"\360Chrome\Chrome\User Data",
                local + @"\360ChromeX\Chrome\User Data"
            };
            List<string> paths = new List<string>();
            foreach (string user in browsers)
            {
                if (!Directory.Exists(user)) continue;
                string[] profiles = null;
                try { profiles = Directory.GetDirectories(user); }
                catch { profiles = null; }
                if (profiles != null)
                {
                    foreach (string p in profiles)
                    {
                        // Names are lowercased before matching. Only "default", "guest profile",
                        // "system profile" and names starting with "profile " are treated as
                        // profiles, so other folders under User Data are never added.
                        string name = Path.GetFileName(p).ToLowerInvariant();
                        bool isProfile = name == "default" || name == "guest profile"
                            || name == "system profile" || name.StartsWith("profile ");
                        if (!isProfile) continue;
                        // 只收纳纯缓存目录，不收 Cookies/History/Web Data/Login Data
                        paths.Add(p + @"\Cache");
                        paths.Add(p + @"\Code Cache");
                        paths.Add(p + @"\GPUCache");
                        paths.Add(p + @"\Service Worker\CacheStorage");
                        paths.Add(p + @"\Service Worker\ScriptCache");
                    }
                }
                // These root-level cache folders are added even when profile enumeration failed.
                // Entries that do not exist later count as zero because Walk handles neither a
                // file nor a folder.
                paths.Add(user + @"\ShaderCache");
                paths.Add(user + @"\GrShaderCache");
                paths.Add(user + @"\GraphiteDawnCache");
            }
            return new CleanTarget
            {
                Key = "browsercache",
                Name = "浏览器缓存 (Edge / Chrome)",
                Note = "仅清理网页缓存与着色器缓存，不会退出登录、不删除收藏与历史记录",
                Kind = TargetKind.Folder,
                Paths = paths.ToArray(), Patterns = null,
                DefaultChecked = true, Advanced = false
            };
        }

        // ---------------------------------------------------------------
        //  计算目录大小
        // ---------------------------------------------------------------
        internal static long Measure(CleanTarget t)
        {
            // Recycle bin targets use the shell query. Pattern targets sum only matching top-level
            // files, and all other paths go through FastScan.MeasureTree.
            long total = 0;
            try
            {
                if (t.Kind == TargetKind.RecycleBin)
                {
                    total = MeasureRecycleBin();
                }
                else if (t.Paths != null)
                {
                    foreach (string p in t.Paths)
                    {
                        if (t.Patterns != null && t.Patterns.Length > 0)
                        {
                            total += MeasurePatterns(p, t.Patterns);
                        }
                        else
                        {
                            total += FastScan.MeasureTree(p);
                        }
                    }
                }
            }
            catch { }
            // Size is stored even when an exception cut the loop short. In that case it holds the
            // partial sum reached so far.
            t.Size = total;
            return total;
        }

        private static long MeasureRecycleBin()
        {
            SHQUERYRBINFO info = new SHQUERYRBINFO();
            // The structure size must be filled in before the call. A null root queries the
            // recycle bins of all drives together.
            info.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
            int hr = Native.SHQueryRecycleBin(null, ref info);
            // Any failing result code, or a zero or negative size, is reported as 0.
            if (hr == 0 && info.i64Size > 0) return info.i64Size;
            return 0;
        }

        /// <summary>
        /// Uses the same top-level pattern match as DeletePatterns, so the measured figure covers
        /// exactly the files that deletion would attempt.
        /// </summary>
        private static long MeasurePatterns(string dir, string[] patterns)
        {
            long sum = 0;
            if (!Directory.Exists(dir)) return 0;
            foreach (string pat in patterns)
            {
                string[] files = null;
                try { files = Directory.GetFiles(Util.LongPath(dir), pat); }
                catch { files = null; }
                if (files == null) continue;
                foreach (string f in files)
                {
                    try { sum += new FileInfo(f).Length; }
                    catch { }
                }
            }
            return sum;
        }

        // ---------------------------------------------------------------
        //  执行清理
        // ---------------------------------------------------------------
        internal static long Clean(CleanTarget t, Action<string> log)
        {
            return Clean(t, log, null);
        }

        // 清理过程中显示已删除的字节数。Action<long>
        // 只传累计字节，不拼接文件路径/文本。
        internal static long Clean(CleanTarget t, Action<string> log, Action<long> onBytes)
        {
            // Reuses a size measured earlier, for example during a scan, and measures now only
            // when none is stored. That keeps before and after consistent with the same Measure
            // logic.
            long before = t.Size > 0 ? t.Size : Measure(t);
            if (log != null) log("开始清理：" + t.Name);
            // Built even when onBytes is null; Report then does nothing.
            ByteProgress bp = new ByteProgress(onBytes);
            switch (t.Kind)
            {
                case TargetKind.RecycleBin:
                    // The combined value is 0x7: no confirmation dialog, no progress window and no
                    // sound. A null root empties the bins of all drives.
                    uint flags = SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND;
                    int hr = Native.SHEmptyRecycleBin(IntPtr.Zero, null, flags);
                    if (hr != 0 && log != null)
                        log("  回收站清理返回代码 0x" + hr.ToString("X8"));
                    break;

                case TargetKind.Folder:
                    if (t.Paths != null)
                    {
                        foreach (string p in t.Paths)
                        {
                            // Windows.old 先交给 Windows 磁盘清理处理，
                            // 失败时才接管所有权后逐个删除。
                            if (t.Key == "oldwindows" && CleanWindowsOld(log))
                                continue;
                            if (t.NeedsOwnership) TakeOwnership(p, log);
                            if (t.Patterns != null && t.Patterns.Length > 0)
                                DeletePatterns(p, t.Patterns, log, bp);
                            else
                                Walk(p, true, log, bp);
                        }
                    }
                    break;

                case TargetKind.Command:
                    RunCommand(t, log);
                    break;
            }
            // The final forced report sends the before figure, so the progress display ends at the
            // measured total whatever the per-path counters reached.
            bp.Report(before, true);
            long after = Measure(t);
            // Freed is derived from two measurements, not from the deletion counters. For example,
            // a before of 500 MB and an after of 120 MB gives 380 MB. Growth during cleaning would
            // make the value negative, so it is clamped to 0.
            long freed = before - after;
            if (freed < 0) freed = 0;
            if (log != null)
                log("  完成：" + t.Name + "，释放 " + Util.Fmt(freed));
            return freed;
        }

        /// <summary>
        /// 清理一项（同 Clean）。Clean 自己吞掉逐个文件的失败，所以只有它抛出异常才算没做成。
        /// </summary>
        internal static bool Execute(CleanTarget t, Action<string> log)
        {
            // Returns true whenever Clean returns, even if it freed nothing.
            try { Clean(t, log); return true; }
            catch (Exception ex) { if (log != null) log("  清理失败：" + t.Name + "，" + ex.Message); return false; }
        }

        /// <summary>
        /// Bit flags for SHEmptyRecycleBin, combined with OR in Clean.
        /// </summary>
        private const uint SHERB_NOCONFIRMATION = 0x00000001;
        private const uint SHERB_NOPROGRESSUI = 0x00000002;
        private const uint SHERB_NOSOUND = 0x00000004;

        // 为相关 VolumeCaches 分类写入 StateFlags0064，再用 cleanmgr /sagerun:64 执行。
        internal static bool CleanWindowsOld(Action<string> log)
        {
            // Returns false when the VolumeCaches key is missing or cannot be opened for writing,
            // or when any step throws. It returns true once cleanmgr has been started and has
            // exited or been killed.
            try
            {
                string[] cacheHandlers = new string[] {
                    "Previous Installations",
                    "Upgrade Discarded Files",
                    "Windows Upgrade Log Files"
                };
                // Opening this key writable under HKLM needs administrator rights. Without them an
                // exception is thrown and caught below, which returns false.
                RegistryKey vc = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches", true);
                using (vc)
                {
                    if (vc == null) return false;
                    for (int i = 0; i < cacheHandlers.Length; i++)
                    {
                        using (RegistryKey handler = vc.OpenSubKey(cacheHandlers[i], true))
                        {
                            // Handlers that are not present on this system are skipped, and the
                            // remaining ones are still flagged.
                            if (handler == null) continue;
                            // The 64 in the value name matches the /sagerun:64 argument below.
                            // Only categories flagged under that number take part in the run.
                            handler.SetValue("StateFlags0064", 2, RegistryValueKind.DWord);
                        }
                    }
                }
                if (log != null)
                    log("  调用 Windows 磁盘清理（以前的 Windows 安装）...");
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.System), "cleanmgr.exe");
                psi.Arguments = "/sagerun:64";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (Process p = Process.Start(psi))
                {
                    // 30 * 60 * 1000 is 1,800,000 ms. After that the process is killed, and this
                    // method still returns true.
                    if (!p.WaitForExit(30 * 60 * 1000))   // 最多等 30 分钟
                    {
                        try { p.Kill(); } catch { }
                        if (log != null) log("  磁盘清理超时（30 分钟），已结束");
                    }
                    else
                    {
                        if (log != null)
                            log("  磁盘清理结束，退出码 " + p.ExitCode);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (log != null) log("  调用磁盘清理失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 一键按钮：依次清理所有列出的条目
        /// </summary>
        internal static void CleanAll(IList<CleanTarget> targets, Action<string> log, Action<CleanTarget, long> progress)
        {
            // Runs targets strictly in list order without a byte callback. It reports each
            // target's freed amount after that target finishes.
            foreach (var t in targets)
            {
                long freed = Clean(t, log);
                if (progress != null) progress(t, freed);
            }
        }

        /// <summary>
        /// 接管文件夹所有权（takeown + icacls）
        /// 只在用户点选了 Windows.old 时执行，绝不全局启用
        /// </summary>
        internal static void TakeOwnership(string path, Action<string> log)
        {
            // Does nothing for folders that do not exist. Each of the two tool runs below may take
            // up to 1800 seconds before being killed.
            if (!Directory.Exists(path)) return;
            Stopwatch sw = Stopwatch.StartNew();
            if (log != null) log("  接管所有权（大目录可能要几分钟，请耐心等）...");
            try
            {
                // takeown runs recursively through the whole tree and answers its confirmation
                // prompts automatically.
                RunHidden("takeown.exe", "/F \"" + path + "\" /R /A /D Y", 1800);
                // icacls grants full control to the SID in the arguments, inherited by subfolders
                // and files. It recurses with /T, continues past errors with /C and suppresses
                // success messages with /Q.
                RunHidden("icacls.exe",
                    "\"" + path + "\" /grant *S-1-5-32-544:(OI)(CI)F /T /C /Q", 1800);
                // Logged once both tools return, whether they succeeded, failed or were killed;
                // their exit codes are not checked.
                if (log != null) log("  所有权接管完成，用时 " + (int)sw.Elapsed.TotalSeconds + " 秒");
            }
            catch (Exception ex)
            {
                if (log != null) log("  接管所有权失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Redirects both output streams and discards them through the empty handlers, so the child
        /// is not blocked by a full pipe. A process still running after timeoutSec seconds is
        /// killed.
        /// </summary>
        private static void RunHidden(string exe, string args, int timeoutSec)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exe;
            psi.Arguments = args;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // 异步读取，避免输出填满管道
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutSec * 1000))
                {
                    try { p.Kill(); } catch { }
                }
            }
        }

        /// <summary>
        /// Waits with no time limit; a hanging command blocks Clean until it exits. A failure to
        /// start is logged and not rethrown.
        /// </summary>
        private static void RunCommand(CleanTarget t, Action<string> log)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = t.Command;
                psi.Arguments = t.Arguments;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // These handlers run on the process's reader threads, so log is called off the
                    // thread that called Clean.
                    p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        if (e.Data != null && log != null) log("  " + e.Data);
                    };
                    p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        if (e.Data != null && log != null) log("  " + e.Data);
                    };
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // The parameterless wait also lets the asynchronous output readers finish, so
                    // every line is logged before this method returns.
                    p.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                if (log != null) log("  执行失败：" + ex.Message);
            }
        }

        // 不带进度回调的重载

        internal static long Walk(string path, bool delete)
        {
            // Without a progress sink, only the returned byte total shows the result.
            return Walk(path, delete, null, null);
        }

        internal static long Walk(string path, bool delete, Action<string> log)
        {
            return Walk(path, delete, log, null);
        }

        // 保留目录骨架：只删空目录（非空目录 rmdir 会直接失败），
        // 释放量与进度条才真实。
        internal static long Walk(string path, bool delete, Action<string> log, ByteProgress progress)
        {
            // A file path is handled directly; a folder path is handed to WalkCore. Paths that are
            // neither return 0. With delete set, only bytes of files that were actually deleted
            // are counted. Without it, every file's length is counted.
            long total = 0;
            try
            {
                if (File.Exists(path))
                {
                    long sz = 0;
                    try { sz = new FileInfo(path).Length; }
                    catch { }
                    if (delete)
                    {
                        try
                        {
                            try { File.SetAttributes(path, FileAttributes.Normal); }
                            catch { }
                            // The size is added only after the delete succeeds, so locked files do
                            // not inflate the total.
                            File.Delete(path);
                            total += sz;
                        }
                        catch { }
                    }
                    else
                    {
                        total += sz;
                    }
                    // A single file always gets a forced report, since no further report would
                    // follow.
                    if (progress != null) progress.Report(total, true);
                    return total;
                }
                else if (Directory.Exists(path))
                {
                    // The folder passed in is never removed itself, only its contents and empty
                    // subfolders.
                    WalkCore(path, delete, ref total, 0, progress);
                }
            }
            catch { }
            return total;
        }

        private static void WalkCore(string dir, bool delete, ref long total, int depth, ByteProgress progress)
        {
            // Depth 0 is the starting folder, so levels 0 through 32 are processed and anything
            // deeper is left untouched.
            if (depth > 32) return;
            string[] files = null;
            try { files = Directory.GetFiles(Util.LongPath(dir)); }
            catch { files = null; }
            if (files != null)
            {
                for (int i = 0; i < files.Length; i++)
                {
                    string f = files[i];
                    long sz = 0;
                    try { sz = new FileInfo(f).Length; }
                    catch { }
                    if (delete)
                    {
                        try
                        {
                            try { File.SetAttributes(f, FileAttributes.Normal); }
                            catch { }
                            File.Delete(f);
                            total += sz;
                        }
                        catch { }
                    }
                    else
                    {
                        total += sz;
                    }
                    // Reports only on files 0, 16, 32 and so on, and ByteProgress throttles again
                    // to at most about 10 calls per second.
                    if (progress != null && (i & 15) == 0) progress.Report(total, false);
                }
            }
            string[] dirs = null;
            try { dirs = Directory.GetDirectories(Util.LongPath(dir)); }
            catch { dirs = null; }
            if (dirs != null)
            {
                for (int i = 0; i < dirs.Length; i++)
                {
                    string sub = dirs[i];
                    try
                    {
                        // Junctions and symbolic links are neither followed nor removed. If the
                        // attributes cannot be read, the folder is treated as a normal one and
                        // walked.
                        FileAttributes a = File.GetAttributes(sub);
                        if ((a & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) continue;
                    }
                    catch { }
                    // The recursion runs before the removal attempt, so each subfolder is emptied
                    // first and can then be removed if nothing remained.
                    WalkCore(sub, delete, ref total, depth + 1, progress);
                    if (delete)
                    {
                        // 只删空的子目录，非空时 rmdir 会直接失败
                        try { Directory.Delete(Util.LongPath(sub), false); }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Matches only files directly inside dir. The running count starts at zero on each call,
        /// so the progress value restarts for every path of a target.
        /// </summary>
        private static void DeletePatterns(string dir, string[] patterns, Action<string> log, ByteProgress progress)
        {
            if (!Directory.Exists(dir)) return;
            long freed = 0;
            foreach (string pat in patterns)
            {
                string[] files = null;
                try { files = Directory.GetFiles(Util.LongPath(dir), pat); }
                catch { files = null; }
                if (files == null) continue;
                foreach (string f in files)
                {
                    long sz = 0;
                    try { sz = new FileInfo(f).Length; }
                    catch { }
                    try
                    {
                        try { File.SetAttributes(f, FileAttributes.Normal); }
                        catch { }
                        File.Delete(f);
                        freed += sz;
                    }
                    catch { /* 仍被占用 */ }
                    if (progress != null) progress.Report(freed, false);
                }
            }
        }

        /// <summary>
        /// Returns 0 when the drive is not ready or the name is not a valid drive.
        /// AvailableFreeSpace is the space available to the current user, which can be smaller than
        /// the drive's total free space.
        /// </summary>
        internal static long GetFreeSpace(string drive)
        {
            try
            {
                DriveInfo d = new DriveInfo(drive);
                if (d.IsReady) return d.AvailableFreeSpace;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Returns 0 for drives that are not ready or invalid names, so callers dividing by this
        /// must handle 0.
        /// </summary>
        internal static long GetTotalSpace(string drive)
        {
            try
            {
                DriveInfo d = new DriveInfo(drive);
                if (d.IsReady) return d.TotalSize;
            }
            catch { }
            return 0;
        }
    }

    /// <summary>
    /// 提权工具：界面默认普通权限运行，只有用户实际点击清理时才弹 UAC。
    /// </summary>
    internal static class Elevation
    {
        /// <summary>
        /// Checks the current process token. Any exception while reading it counts as not elevated.
        /// </summary>
        internal static bool IsAdmin()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal wp = new WindowsPrincipal(id);
                    return wp.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// 重新以管理员身份启动当前程序。
        /// 用 UseShellExecute + verb=runas，弹出标准 UAC 确认框。
        /// </summary>
        internal static bool RelaunchAsAdmin(string extraArgs, out string error)
        {
            // Returns true as soon as the elevated process has been started, without waiting for
            // it. Declining the UAC prompt surfaces as an exception, so error gets its message and
            // the result is false.
            error = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = Application.ExecutablePath;
                psi.Arguments = extraArgs ?? "";
                psi.UseShellExecute = true;          // 必须为 true 才能触发 UAC
                psi.Verb = "runas";                  // 请求管理员身份
                psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // With UseShellExecute set, output cannot be redirected; the new process runs
                // independently of this one.
                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;                  // 用户点了「否」会得到 Win32Exception
                return false;
            }
        }

        /// <summary>
        /// 弹窗说明清楚「为什么要授权」。返回 true 表示当前进程已经是管理员；
        /// 返回 false 表示用户取消、授权失败，或已拉起管理员新进程。
        /// </summary>
        internal static bool AskAndElevate(IWin32Window owner, string what, string pendingKey, string pendingValue)
        {
            // Already elevated means the caller proceeds at once, and no dialog or relaunch
            // happens.
            if (IsAdmin()) return true;

            string msg =
                "「" + what + "」需要管理员授权才能执行。\n\n" +
                "现在授权吗？授权后会自动以管理员身份重新启动，并继续完成刚才的操作。\n" +
                "（只会弹一次 Windows 的 UAC 确认框）";

            DialogResult dr = MessageBox.Show(owner, msg, "需要管理员授权",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            if (dr != DialogResult.Yes) return false;

            // The pending value is written before the relaunch, so it is stored by the time the
            // elevated copy starts with --resume-clean.
            if (!string.IsNullOrEmpty(pendingKey))
                Config.SetValue(pendingKey, pendingValue ?? "");

            string err;
            // The fixed argument tells the relaunched copy to resume cleaning. Any extra arguments
            // of the current process are not passed on.
            if (!RelaunchAsAdmin("--resume-clean", out err))
            {
                MessageBox.Show(owner, "授权失败：" + err + "\n\n请右键程序 →「以管理员身份运行」。",
                    "无法提权", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // The elevated copy now does the work: this copy exits, which releases the
            // single-instance mutex the elevated copy waits for.
            Application.Exit();
            return false; // 新进程已经拉起，旧进程不需要做清理
        }
    }
}
