/*
 * Measures how space on drive C: is used and reports it without deleting anything: overall
 * composition by top-level folder, a breakdown of selected Windows subfolders and the current
 * user's AppData, and "residue candidates". Residue candidates are first-level folders under
 * AppData Local, AppData Roaming and ProgramData that no running process or registered path points
 * into. Run drives the whole flow. It reads drive totals, calls CollectEvidence to refill the
 * shared ProcPaths and RegPaths lists, then runs FastScan.Scan and keeps the result in the static
 * _scan. After that it sizes folders through DirSize and NewestWrite, which try _scan first and
 * otherwise walk the disk. ExpandCategory is called later, fills a category's Items on demand and
 * caches them on that category. All state is static, so each Run replaces the evidence lists and
 * scan result left by the previous one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

namespace PcCleaner
{
/// <summary>
/// C: 空间分析：整体构成 + Windows 详以下拆分 + 残留候选识别。
/// 只“找”，不“删”。
/// </summary>
internal static class SpaceAnalyzer
{
    /// <summary>
    /// Chart colors for categories. C1 marks the Windows category and required Windows subfolders,
    /// C2 installed programs and AppData\Local, C3 user data and Roaming, C4 ProgramData and
    /// cleanable Windows subfolders, and C6 the others category and LocalLow.
    /// </summary>
    private static readonly Color C1 = Color.FromArgb(0x7C, 0x4D, 0xFF);
    private static readonly Color C2 = Color.FromArgb(0x2B, 0x6C, 0xFF);
    private static readonly Color C3 = Color.FromArgb(0x30, 0xA4, 0x6C);
    private static readonly Color C4 = Color.FromArgb(0xE8, 0x91, 0x2F);
    private static readonly Color C5 = Color.FromArgb(0xD1, 0x52, 0x78);
    private static readonly Color C6 = Color.FromArgb(0x78, 0x84, 0xA0);
    private static readonly Color C7 = Color.FromArgb(0x5A, 0xC8, 0xBE);

    // 证据：正在运行的进程路径、所有已登记程序的安装路径（都是小写；登记路径以 "\" 结尾）
    private static readonly List<string> ProcPaths = new List<string>();
    /// <summary>
    /// Entries are added only by AddPathValue, which stores each one as a lowercase full path
    /// ending in a backslash and skips duplicates, so EvidenceFor can use a plain ordinal prefix
    /// test.
    /// </summary>
    private static readonly List<string> RegPaths = new List<string>();

    // 结构自身掩码：这些纯系统名不算“残留”
    private static readonly string[] SystemDirNames = new string[] {
        "microsoft","windows","packages","temp","crashdumps","d3dscache","connecteddevicesplatform","comms",
        "elevateddiagnostics","fonts","history","iconcache","inetcache","inetcookies","virtualstore",
        "application data","temporary internet files","templates","start menu","systemappdatabroker","package cache",
        "packagestate","schemas","diagnostics","diagtrack","usoPrivate","usoshared","windowsapps","windows nt",
        "common files","windows powerShell","windows photo viewer","windows media player","internet explorer",
        "reference assemblies","msbuild","microsoft.net"
    };

    /// <summary>
    /// Result of the scan started in Run. It is null until Run reaches the scan, so DirSize and
    /// NewestWrite walk the disk until then. It stays set after Run returns, also when the scan was
    /// cancelled, so later ExpandCategory calls read sizes from the same scan.
    /// </summary>
    private static FastScanResult _scan;

    /// <summary>目录大小：有扫描缓存就直接取，没有才退回逐层调用。</summary>
    internal static long DirSize(string path, int maxDepth)
    {
        // maxDepth is not passed to TrySize, so it only limits the fallback walk.
        long v;
        if (_scan != null && _scan.TrySize(path, out v)) return v;
        return DirSizeSlow(path, maxDepth);
    }

    private static long DirSizeSlow(string path, int maxDepth)
    {
        // Depth starts at 0 and a level is skipped only when depth > maxDepth, so maxDepth + 1
        // levels are counted. With maxDepth 0, only files directly inside path are counted.
        long total = 0;
        DirSizeCore(path, ref total, 0, maxDepth);
        return total;
    }

    private static void DirSizeCore(string dir, ref long total, int depth, int maxDepth)
    {
        if (depth > maxDepth) return;
        string[] files = null;
        // A folder that cannot be listed adds nothing, and the walk continues with its siblings
        // instead of failing the whole total.
        try { files = Directory.GetFiles(Util.LongPath(dir)); } catch { files = null; }
        // Each unreadable file is skipped on its own, so the total is a lower bound whenever
        // access is denied.
        if (files!=null) for (int i=0;i<files.Length;i++){ try { total += new System.IO.FileInfo(files[i]).Length; } catch {} }
        string[] dirs = null;
        try { dirs = Directory.GetDirectories(Util.LongPath(dir)); } catch { dirs = null; }
        if (dirs == null) return;
        for (int i = 0; i < dirs.Length; i++)
        {
            try
            {
                // If the attributes cannot be read, the reparse test is skipped and the folder is
                // still descended.
                FileAttributes a = File.GetAttributes(dirs[i]);
                // 符号链接/联接点（如旧版 PowerShell 的 WindowsPowerShell）会套娃，必须跳过
                if ((a & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) continue;
            } catch {}
            // total is passed by ref, so every level adds into one running sum.
            DirSizeCore(dirs[i], ref total, depth + 1, maxDepth);
        }
    }

    private static DateTime NewestWrite(string dir, int maxDepth)
    {
        DateTime v;
        // As with DirSize, a cache hit ignores maxDepth.
        if (_scan != null && _scan.TryNewest(dir, out v)) return v;
        return NewestSlow(dir, maxDepth);
    }

    private static DateTime NewestSlow(string dir, int maxDepth)
    {
        // DateTime.MinValue is the result when nothing under dir can be read, so callers see it as
        // "no timestamp".
        DateTime newest = DateTime.MinValue;
        NewestCore(dir, ref newest, 0, maxDepth);
        return newest;
    }

    private static void NewestCore(string dir, ref DateTime newest, int depth, int maxDepth)
    {
        if (depth > maxDepth) return;
        DateTime t;
        // The folder's own write time also counts, so an empty folder still returns its own
        // timestamp.
        try { t = Directory.GetLastWriteTime(dir); if (t > newest) newest = t; } catch {}
        string[] files = null;
        try { files = Directory.GetFiles(Util.LongPath(dir)); } catch { files = null; }
        if (files != null) for (int i = 0; i < files.Length; i++) { try { t = File.GetLastWriteTime(files[i]); if (t > newest) newest = t; } catch {} }
        string[] dirs = null;
        try { dirs = Directory.GetDirectories(Util.LongPath(dir)); } catch { dirs = null; }
        if (dirs == null) return;
        for (int i = 0; i < dirs.Length; i++)
        {
            try
            {
                FileAttributes a = File.GetAttributes(dirs[i]);
                // 符号链接/联接点（如旧版 PowerShell 的 WindowsPowerShell）会套娃，必须跳过
                if ((a & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) continue;
            } catch {}
            // newest is passed by ref, and each level only raises it, so the result is the maximum
            // over every readable folder and file down to maxDepth.
            NewestCore(dirs[i], ref newest, depth + 1, maxDepth);
        }
    }

    private static void CollectEvidence(Action<string> log)
    {
        // Both lists are cleared first, so evidence from an earlier Run never leaks into this one.
        ProcPaths.Clear();
        RegPaths.Clear();

        // 1) 正在运行的进程（小写，方便 StartsWith 判断）
        Process[] procs;
        // If the process list cannot be read, the run continues with no process evidence.
        try { procs = Process.GetProcesses(); } catch { procs = new Process[0]; }
        foreach (Process p in procs)
        {
            try
            {
                string m;
                // Reading MainModule can throw for processes this one may not inspect. Those
                // processes are skipped silently, so the count only covers readable ones.
                try { m = p.MainModule.FileName; if (!string.IsNullOrEmpty(m)) ProcPaths.Add(m.ToLowerInvariant()); }
                catch { }
            }
            finally { try { p.Dispose(); } catch { } }
        }
        if (log != null) log("已采集运行中进程路径 " + ProcPaths.Count + " 条");

        // 2) 已登记的安装路径（Uninstall / 服务 / 计划任务）
        //    命中就说明“某程序还引用着这个目录”
        AddRegPaths(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        AddRegPaths(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
        AddRegPaths(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        AddServicePaths();
        AddTaskPaths();
        if (log != null) log("已采集已登记程序/服务/任务路径 " + RegPaths.Count + " 条（去重后）");
    }

    private static void AddRegPaths(RegistryKey root, string sub)
    {
        try
        {
            // A missing key returns early. Any exception ends the whole enumeration silently, but
            // paths added before the exception are kept.
            using (RegistryKey key = root.OpenSubKey(sub))
            {
                if (key == null) return;
                foreach (string n in key.GetSubKeyNames())
                {
                    RegistryKey k = key.OpenSubKey(n);
                    try
                    {
                        if (k == null) continue;
                        // These values may hold a folder, an executable, a command line with
                        // arguments, or an icon reference. AddPathValue reduces each one to a
                        // path. A file path becomes "…\app.exe\", which still starts with its
                        // folder, so EvidenceFor's prefix test still matches the folder.
                        AddPathValue(k.GetValue("InstallLocation"));
                        AddPathValue(k.GetValue("DisplayIcon"));
                        AddPathValue(k.GetValue("UninstallString"));
                        AddPathValue(k.GetValue("InstallSource"));
                    }
                    finally { if (k != null) k.Dispose(); }
                }
            }
        }
        catch { }
    }

    private static void AddServicePaths()
    {
        try
        {
            using (RegistryKey sk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                if (sk == null) return;
                foreach (string n in sk.GetSubKeyNames())
                {
                    RegistryKey k = sk.OpenSubKey(n);
                    try
                    {
                        if (k == null) continue;
                        // ImagePath values written without a drive letter, such as ones starting
                        // with a system-root variable, are rejected in AddPathValue because they
                        // lack ":\".
                        AddPathValue(k.GetValue("ImagePath"));
                    }
                    finally { if (k != null) k.Dispose(); }
                }
            }
        }
        catch { }
    }

    private static void AddTaskPaths()
    {
        // The task definitions folder under the Windows directory.
        string tasks = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\Tasks");
        if (!Directory.Exists(tasks)) return;
        string[] files = null;
        // With AllDirectories, one inaccessible subfolder makes GetFiles throw. In that case no
        // task evidence is collected at all.
        try { files = Directory.GetFiles(tasks, "*", SearchOption.AllDirectories); } catch { files = null; }
        if (files == null) return;
        for (int i = 0; i < files.Length; i++)
        {
            try
            {
                if (new FileInfo(files[i]).Length > 256 * 1024) continue; // 任务 xml 都很小
                string x = File.ReadAllText(files[i]);
                // 任务定义是 XML，这里按标签粗取出可执行路径
                int from = 0;
                while (true)
                {
                    // Every Command element in a file is collected. For example,
                    // "<Command>C:\a\b.exe</Command>" moves a past the opening tag, finds b at the
                    // closing tag, and passes "C:\a\b.exe" on. Commands built from environment
                    // variables have no ":\" and are dropped later.
                    int a = x.IndexOf("<Command>", from, StringComparison.OrdinalIgnoreCase);
                    if (a < 0) break;
                    a += "<Command>".Length;
                    int b = x.IndexOf("</Command>", a, StringComparison.OrdinalIgnoreCase);
                    if (b < 0) break;
                    AddPathValue(x.Substring(a, b - a));
                    // Searching resumes just past the start of this closing tag, so the next match
                    // cannot be the same element.
                    from = b + 1;
                }
            }
            catch { }
        }
    }

    private static void AddPathValue(object raw)
    {
        // Non-string registry values such as DWORDs become null through "as" and are ignored.
        string s = raw as string;
        if (string.IsNullOrEmpty(s)) return;
        // Whitespace is trimmed first, then surrounding quotes. For the input "\"C:\Prog\a.exe\"
        // /x", only the leading quote goes, because the string ends in 'x'. The later quote search
        // then cuts it to C:\Prog\a.exe.
        s = s.Trim().Trim('"');
        if (s.Length < 4) return;
        // 必须含有盘符路径
        int c = s.IndexOf(":\\", StringComparison.Ordinal);
        // c < 1 requires ":\" somewhere after the first character. For example, "C:\x" gives c = 1
        // and passes.
        if (c < 1) return;
        // The search for a closing quote below starts at index 1, so a quote in the first
        // character is never treated as the end.
        // 有些字段是 "路径" 后面跟参数
        int q = s.IndexOf('"', 1); if (q > 0) s = s.Substring(0, q);
        // 去掉 DisplayIcon 的逗号图标号等
        int comma = s.IndexOf(',');
        // A DisplayIcon such as "C:\App\app.exe,0" becomes "C:\App\app.exe".
        if (comma > 0) s = s.Substring(0, comma);
        // GetFullPath resolves relative segments and separators. If it throws, the value is
        // dropped, not stored raw.
        try { s = Path.GetFullPath(s); } catch { return; }
        // The trailing backslash makes every entry compare like a folder in EvidenceFor.
        if (!s.EndsWith("\\")) s += "\\";
        s = s.ToLowerInvariant();
        // Duplicates are checked with a linear Contains. The list is small, and keeping order has
        // no effect on matching.
        if (!RegPaths.Contains(s)) RegPaths.Add(s);
    }

    /// <summary>判断某目录是否仍被引用。</summary>
    private static string EvidenceFor(string dir, out bool byProcess, out bool byRegistry)
    {
        byProcess = false; byRegistry = false;
        string d = dir.ToLowerInvariant();
        // Appending "\" keeps a candidate "…\app" from matching "…\application\x.exe". Only
        // "…\app\…" matches.
        if (!d.EndsWith("\\")) d += "\\";
        for (int i = 0; i < ProcPaths.Count; i++)
        {
            // Both sides are already lowercase, so an ordinal comparison is enough. Only the first
            // hit in each list matters.
            if (ProcPaths[i].StartsWith(d, StringComparison.Ordinal)) { byProcess = true; break; }
        }
        for (int i = 0; i < RegPaths.Count; i++)
        {
            if (RegPaths[i].StartsWith(d, StringComparison.Ordinal)) { byRegistry = true; break; }
        }
        // Null means neither list points inside dir. Run treats that as a residue candidate.
        if (byProcess && byRegistry) return "有进程运行 + 已登记";
        if (byRegistry) return "已被程序登记";
        if (byProcess) return "有进程运行，但【无安装登记】";
        return null; // 无证据
    }

    internal static SpaceReport Run(Action<string> log, Action<int> progress)
    {
        SpaceReport rep = new SpaceReport();

        System.IO.DriveInfo di = new System.IO.DriveInfo("C");
        rep.Total = di.TotalSize;
        // Used is total size minus the free space available to the current user, and is the figure
        // that later categories are reconciled against.
        rep.Used = di.TotalSize - di.AvailableFreeSpace;
        rep.Free = di.AvailableFreeSpace;
        if (log != null) log("C 盘已用 " + Util.Fmt(rep.Used) + " / 共 " + Util.Fmt(rep.Total));
        // Progress milestones: 3 after the drive totals, 10 after evidence, 10–35 during the scan,
        // 35–45 for root folders, 45–55 for Windows subfolders, 60 after AppData, 60–95 for
        // candidates, and 100 at the end.
        if (progress != null) progress(3);

        // 先采集证据，后面的目录检查都直接用内存里的列表，不再反复读注册表/读进程
        CollectEvidence(log);
        if (progress != null) progress(10);

        // C:\ 下的顶级目录
        string[] rootKids = null;
        // If C:\ cannot be listed, the run continues with no root folders. Composition then comes
        // mostly from the unclassified remainder.
        try { rootKids = Directory.GetDirectories("C:\\"); } catch { rootKids = new string[0]; }

        // ===== 单遍并行扫描 =====
        // 先造出会用到的目录路径做白名单，再交给多个工作线程扫描。
        FastScan.Threads = Config.GetInt("scan_threads", FastScan.DetectThreads());
        // Any configured value below 1 is raised to 1.
        if (FastScan.Threads < 1) FastScan.Threads = 1;
        int lastPct = -1;
        object pGate = new object();
        // Scan percentages 0–100 are mapped onto 10–35. For example, pct 50 gives 10 + 1250/100 =
        // 22. The lock around lastPct drops repeated values reported by different worker threads.
        _scan = FastScan.Scan("C:\\", BuildWanted(rootKids), rep.Used, delegate(int pct) {
            if (progress == null) return;
            int p = 10 + pct * 25 / 100;   // 单遍扫描占 10% → 35%
            lock (pGate) { if (p == lastPct) return; lastPct = p; }
            progress(p);
        });
        if (log != null && _scan != null)
            log("单遍扫描：" + _scan.Files + " 个文件 / " + _scan.Dirs + " 个目录 / " +
                _scan.Seconds.ToString("0.0") + " 秒 / 读不到 " + _scan.Errors + " 个目录（并行度 " + FastScan.Threads + "）");
        // A cancelled scan returns a report that has only drive totals and the Cancelled flag.
        // Composition and all lists stay empty.
        if (_scan != null && _scan.Cancelled)
        {
            rep.Cancelled = true;
            if (log != null) log("扫描已被用户取消");
            return rep;
        }
        if (progress != null) progress(35);

        // Case-insensitive keys let the Get lookups below match folder names whatever their casing
        // on disk.
        Dictionary<string, long> top = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        List<SpaceItem> othersList = new List<SpaceItem>();
        long othersSum = 0;

        // 根目录逐个读大小
        for (int r = 0; r < rootKids.Length; r++)
        {
            string name = System.IO.Path.GetFileName(rootKids[r]);
            // With the scan cache this is a lookup. Otherwise it walks up to 64 levels. Progress
            // then moves 10 points across the roots, so with 20 roots, r = 9 reports 35 + 5 = 40.
            long sz = DirSize(rootKids[r], 64);
            top[name] = sz;
            if (progress != null) progress(35 + (int)(10.0 * (r + 1) / System.Math.Max(1, rootKids.Length)));
            if (log != null) log("  扫描 " + name + " → " + Util.Fmt(sz));
            // 不是 Windows / Program Files / ProgramData / Users 的顶级目录归入「其他」
            if (!IsMainTop(name) && sz > 0)
            {
                // Only folders outside the five main names with a nonzero size go into Others.
                // Zero-size ones are dropped.
                othersList.Add(MakeRootItem(name, rootKids[r], sz));
                othersSum += sz;
            }
        }
        // Large files sitting directly in C:\ are not covered by any folder size, so they are
        // added to Others one by one. Missing, empty or unreadable ones are skipped.
        string[] extraFiles = new string[] { "pagefile.sys", "hiberfil.sys", "swapfile.sys", "DumpStack.log.tmp" };
        for (int ei = 0; ei < extraFiles.Length; ei++)
        {
            string n = extraFiles[ei];
            try
            {
                string full = System.IO.Path.Combine("C:\\", n);
                if (!File.Exists(full)) continue;
                long sz = new System.IO.FileInfo(full).Length;
                if (sz <= 0) continue;
                othersList.Add(MakeRootItem(n, full, sz));
                othersSum += sz;
            }
            catch { }
        }

        // Get returns 0 for a missing folder, so a drive without Program Files (x86) still adds
        // up.
        long sWin = Get(top, "Windows");
        long sPfx = Get(top, "Program Files") + Get(top, "Program Files (x86)");
        long sPd = Get(top, "ProgramData");
        long sUsr = Get(top, "Users");
        long known = sWin + sPfx + sPd + sUsr + othersSum;

        // The gap between Used and the measured sizes is shown only when it exceeds 50 MiB. For
        // example, Used 100 GiB and known 99.9 GiB leave about 102 MiB, so an entry is added. When
        // known is at or above Used, no entry appears.
        if (rep.Used > known + 50L * 1024 * 1024)
        {
            long unk = rep.Used - known;
            othersList.Add(new SpaceItem("未归类空间", "—", unk, "系统占用", "系统元数据、无权限读取的目录等，无法细化到具体文件"));
            othersSum += unk;
        }

        // Kind selects the branch in ExpandCategory. The Others category gets Items here, and
        // Windows gets them after its breakdown. The other three keep Items null until they are
        // expanded.
        SpaceCategory csW = new SpaceCategory("Windows 系统", sWin, C1, "系统本体，绝大多数不能动"); csW.Kind = "windows";
        SpaceCategory csU = new SpaceCategory("用户数据", sUsr, C3, "含 AppData 里各程序的缓存与数据"); csU.Kind = "users";
        SpaceCategory csP = new SpaceCategory("已安装", sPfx, C2, "Program Files 两处"); csP.Kind = "programs";
        SpaceCategory csD = new SpaceCategory("ProgramData", sPd, C4, "共享数据"); csD.Kind = "programdata";
        SpaceCategory csO = new SpaceCategory("其他（回收站/还原点/升级残留等）", othersSum, C6, "页面文件、休眠文件、回收站、系统还原点、升级残留等"); csO.Kind = "others";
        csO.Items = othersList;
        // Composition order is fixed: Windows, user data, installed programs, ProgramData, Others.
        rep.Composition.Add(csW); rep.Composition.Add(csU); rep.Composition.Add(csP); rep.Composition.Add(csD); rep.Composition.Add(csO);
        if (progress != null) progress(45);

        // ===== Windows 详：WinSxS / System32 等 =====
        string win = Path.Combine("C:\\", "Windows");
        // Only these named Windows subfolders are broken down, and missing ones are skipped. Their
        // sum need not equal the Windows total.
        string[] kids = new string[] { "WinSxS", "System32", "SysWOW64", "Microsoft.NET", "SoftwareDistribution", "Fonts", "SystemApps", "Installer", "servicing", "assembly", "Logs", "Temp" };
        List<SpaceItem> wlist = new List<SpaceItem>();
        for (int i = 0; i < kids.Length; i++)
        {
            string p = Path.Combine(win, kids[i]);
            if (!Directory.Exists(p)) continue;
            long sz = DirSize(p, 32);
            // Only SoftwareDistribution, Logs and Temp are marked as cleanable; every other listed
            // subfolder is 「系统必需」, the verdict CleanActionText refuses to clean.
            bool must = !(kids[i] == "SoftwareDistribution" || kids[i] == "Logs" || kids[i] == "Temp");
            string verdict = must ? "系统必需" : "可清理";
            wlist.Add(new SpaceItem(kids[i], p, sz, verdict, ""));
            // The same sizes are also kept as colored categories for the breakdown chart. Required
            // folders use C1 and cleanable ones C4.
            rep.WindowsDetail.Add(new SpaceCategory(kids[i], sz, must ? C1 : C4, must ? "必需" : "可清理"));
            // This loop moves progress from 45 to 55.
            if (progress != null) progress(45 + (int)(10.0 * (i + 1) / kids.Length));
        }
        csW.Items = wlist;

        // ===== 用户数据 =====
        string ad = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Two levels up from Roaming is the profile folder. For example,
        // …\Users\name\AppData\Roaming gives …\Users\name.
        string udir = Path.GetDirectoryName(Path.GetDirectoryName(ad));
        rep.UserDetail.Add(new SpaceCategory("AppData\\Roaming", DirSize(ad, 32), C3, "程序数据"));
        rep.UserDetail.Add(new SpaceCategory("AppData\\Local", DirSize(lad, 32), C2, "程序数据"));
        // LocalLow has no SpecialFolder value, so it is built from the profile folder.
        rep.UserDetail.Add(new SpaceCategory("AppData\\LocalLow", DirSize(Path.Combine(udir, "AppData\\LocalLow"), 32), C6, "程序数据"));
        if (progress != null) progress(60);

        // ===== 残留候选识别 =====
        // 逐个检查这几个父目录下的一级子目录
        List<string> parents = new List<string>();
        // Only the current user's Local and Roaming plus ProgramData are searched, and only their
        // direct children.
        parents.Add(lad);
        parents.Add(ad);
        parents.Add(Path.Combine("C:\\", "ProgramData"));

        int sub = 0;
        for (int pi = 0; pi < parents.Count; pi++)
        {
            string parent = parents[pi];
            string[] arrKids = null;
            try { arrKids = Directory.GetDirectories(parent); }
            catch { arrKids = null; }
            if (arrKids == null) continue;
            if (log != null) log("扫描残留候选：" + parent + "（" + arrKids.Length + " 个子目录）");
            foreach (string kid in arrKids)
            {
                string name = Path.GetFileName(kid);
                if (name.Length < 3) continue;        // 名称过短的跳过
                if (IsSystemName(name)) continue;     // 系统结构白名单

                // The total number of candidates is not known in advance, so progress uses
                // 35·sub/(sub+20). It approaches but never reaches 95. For example, sub = 20 gives
                // 60 + 17 = 77.
                sub++;
                if (progress != null) progress(60 + (int)(35.0 * sub / Math.Max(1, sub + 20)));

                ResidueCandidate cand = new ResidueCandidate();
                cand.Path = kid;

                // ---- 判断“某程序还需不需要它” ----
                bool byProc, byReg;
                // Fills byProc and byReg from the lists built by CollectEvidence at the start of
                // this Run.
                string evidence = EvidenceFor(kid, out byProc, out byReg);

                // Referenced folders never become residue candidates, whatever their size.
                if (evidence != null)
                {
                    // 还在用：不进“可删除残留”，单独进 InUseList 供参考
                    cand.InUse = true;
                    cand.Evidence = evidence;
                    cand.Unregistered = byProc && !byReg;   // 运行中但没装过 → 最可疑
                    cand.Bytes = DirSize(kid, 32);
                    // Only in-use folders of at least 1 MiB are listed, but every in-use folder's
                    // bytes are added to InUseCandidateBytes.
                    if (cand.Bytes >= 1024 * 1024)
                    {
                        cand.LastWrite = NewestWrite(kid, 32);
                        rep.InUseList.Add(cand);
                    }
                    rep.InUseCandidateBytes += cand.Bytes;
                    continue;
                }

                cand.Bytes = DirSize(kid, 32);
                // Unreferenced folders under 1 MiB are dropped entirely. They are neither listed
                // nor counted.
                if (cand.Bytes < 1024 * 1024) continue;

                // The newest write time is computed only for folders that stay in the report.
                cand.LastWrite = NewestWrite(kid, 32);

                cand.InUse = false;
                cand.Evidence = "无进程、无登记";
                rep.Candidates.Add(cand);
                rep.ResidueBytes += cand.Bytes;
            }
        }

        rep.RegisteredCount = RegPaths.Count;
        rep.RunningPathCount = ProcPaths.Count;
        // This counts only the listed in-use folders, those of at least 1 MiB.
        for (int i = 0; i < rep.InUseList.Count; i++) if (rep.InUseList[i].Unregistered) rep.UnregisteredCount++;

        // Both lists are sorted by size, largest first.
        rep.Candidates.Sort(delegate(ResidueCandidate a, ResidueCandidate b) { return b.Bytes.CompareTo(a.Bytes); });
        rep.InUseList.Sort(delegate(ResidueCandidate a, ResidueCandidate b) { return b.Bytes.CompareTo(a.Bytes); });
        if (progress != null) progress(100);
        if (log != null) log("分析完成：候选 " + rep.Candidates.Count + " 个，合计 " + Util.Fmt(rep.ResidueBytes));
        return rep;
    }

    /// <summary>结构自身掩码：纯系统名不算残留</summary>
    private static bool IsSystemName(string name)
    {
        // Both the name and each list entry are lowercased before comparing, so mixed-case entries
        // such as "usoPrivate" still match.
        string lo = name.ToLowerInvariant();
        for (int i = 0; i < SystemDirNames.Length; i++)
            if (lo == SystemDirNames[i].ToLowerInvariant()) return true;
        // Names starting with "microsoft", "windows" or "{" are excluded even when they are not in
        // the list.
        if (lo.StartsWith("microsoft")) return true;
        if (lo.StartsWith("windows")) return true;
        if (lo.StartsWith("{")) return true;
        return false;
    }

    /// <summary>把会用到的目录全造出来，做扫描白名单。</summary>
    private static List<string> BuildWanted(string[] roots)
    {
        // Holds every path that Run and ExpandCategory later size: root folders, each main folder
        // and its children, every user profile with its children and its AppData subfolders, and
        // the current user's AppData. DirSize falls back to the recursive walk whenever TrySize
        // reports no entry, so any newly sized path belongs here too. Duplicates can occur; for
        // example, the current user's Roaming is added twice.
        List<string> w = new List<string>(512);
        int i;
        for (i = 0; i < roots.Length; i++) w.Add(roots[i]);

        // 各主目录本身及其下一层子目录
        AddChildren(w, Path.Combine("C:\\", "Windows"));
        AddChildren(w, Path.Combine("C:\\", "Program Files"));
        AddChildren(w, Path.Combine("C:\\", "Program Files (x86)"));
        AddChildren(w, Path.Combine("C:\\", "ProgramData"));

        string usersDir = Path.Combine("C:\\", "Users");
        // Covers every profile under C:\Users, not just the current user.
        string[] ukids = SafeDirs(usersDir);
        for (i = 0; i < ukids.Length; i++)
        {
            w.Add(ukids[i]);
            AddChildren(w, ukids[i]);
            string ad = Path.Combine(ukids[i], "AppData");
            AddChildren(w, Path.Combine(ad, "Local"));
            AddChildren(w, Path.Combine(ad, "Roaming"));
            AddChildren(w, Path.Combine(ad, "LocalLow"));
        }

        string apd = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string lpd = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        w.Add(apd); w.Add(lpd);
        // LocalLow is derived from the profile folder, the same way Run builds it.
        w.Add(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(apd)), "AppData\\LocalLow"));
        return w;
    }

    private static void AddChildren(List<string> w, string dir)
    {
        if (string.IsNullOrEmpty(dir)) return;
        // dir is added even if it does not exist. Only its children depend on it being listable.
        w.Add(dir);
        string[] kids = SafeDirs(dir);
        for (int i = 0; i < kids.Length; i++) w.Add(kids[i]);
    }

    private static string[] SafeDirs(string dir)
    {
        // Missing or unreadable folders give an empty array, never an exception.
        try { return Directory.Exists(dir) ? Directory.GetDirectories(dir) : new string[0]; }
        catch { return new string[0]; }
    }

/// <summary>
/// These five names are exactly the folders summed into the four main categories. Any other
/// top-level folder goes to Others.
/// </summary>
private static bool IsMainTop(string name)
    {
        return name.Equals("Windows", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Program Files", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Program Files (x86)", StringComparison.OrdinalIgnoreCase)
            || name.Equals("ProgramData", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Users", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>给「其他」里的顶级项（C:\ 下的 pagefile.sys / $Recycle.Bin 等）配上说明文案：
    /// 可释放/可清理/可调整/系统必需/需人工判断。
    /// 文案说清“是什么 + 能不能删 + 怎么安全操作”；信息不够就写“需人工判断”。
    /// </summary>
    private static SpaceItem MakeRootItem(string name, string path, long bytes)
    {
        // The name is lowercased and tested top to bottom, and the first match wins. Some tests
        // are prefix checks, so whole families of folder names share one verdict.
        string verdict;
        string note = "";
        string lo = name.ToLowerInvariant();
        if (lo == "pagefile.sys") { verdict = "系统必需"; note = "虚拟内存文件，不能直接删；可在「系统属性 → 高级 → 性能选项」里调整大小或移到其他盘"; }
        else if (lo == "swapfile.sys") { verdict = "系统必需"; note = "UWP 应用用的交换文件，不能删"; }
        else if (lo == "hiberfil.sys") { verdict = "可释放"; note = "休眠文件：关闭休眠即可释放（命令 powercfg -h off），想恢复用 powercfg -h on"; }
        else if (lo == "dumpstack.log.tmp") { verdict = "可清理"; note = "系统崩溃记录临时文件"; }
        else if (lo == "$recycle.bin") { verdict = "可清理"; note = "回收站：清空即释放；但清空后不可恢复，请先确认没有要还原的文件"; }
        else if (lo == "system volume information") { verdict = "可调整"; note = "系统还原点：不能直接删。可在「系统属性 → 系统保护」里删除旧还原点或调小配额"; }
        else if (lo.StartsWith("$windows.~")) { verdict = "可清理"; note = "系统升级留下的备份。确认不打算回退旧版本即可删（本工具「系统升级残留」会清）"; }
        else if (lo == "$getcurrent" || lo == "$winreagent") { verdict = "可清理"; note = "系统升级临时目录（本工具「系统升级残留」会清）"; }
        else if (lo == "recovery" || lo == "boot") { verdict = "系统必需"; note = "启动与恢复相关，不能删"; }
        else if (lo == "documents and settings") { verdict = "系统必需"; note = "兼容性链接，删了会出问题"; }
        else if (lo == "perflogs") { verdict = "可清理"; note = "性能日志目录，通常为空"; }
        else if (lo == "temp") { verdict = "可清理"; note = "临时目录"; }
        else if (lo.StartsWith("$360")) { verdict = "需人工判断"; note = "360 相关目录，确认不再使用 360 后可清理"; }
        else if (lo == "intel") { verdict = "需人工判断"; note = "Intel 驱动/组件残留，删前请确认"; }
        else { verdict = "需人工判断"; note = "无法自动判定是否必需，请自行确认"; }
        // Verdict strings match those used in the Windows breakdown, such as 系统必需 and 可清理.
        return new SpaceItem(name, path, bytes, verdict, note);
    }

    /// <summary>展开「构成」区段的下级项。
    /// users：逐个用户；programs：逐个已安装程序；programdata：逐个顶级目录。
    /// Windows 细分已在扫描时一并算好（缓存），无需展开。</summary>
    internal static List<SpaceItem> ExpandCategory(SpaceCategory c, Action<string> log)
    {
        // A null category gets a fresh empty list that is not cached anywhere.
        if (c == null) return new List<SpaceItem>();
        // Items already set are returned as the same list instance. This covers Windows and
        // Others, filled during Run, and any category expanded before, so none of them is
        // recomputed.
        if (c.Items != null) return c.Items;
        List<SpaceItem> items = new List<SpaceItem>();
        // 其他 已在扫描时预填 Items；若没填上就返回空列表，避免花屏式 fan-out。
        if (c.Kind == "users")
        {
            string apd = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Only the current user's profile is expanded, unlike BuildWanted, which lists all
            // profiles.
            string userDir = Path.GetDirectoryName(Path.GetDirectoryName(apd));
            // Folders with these names are still listed. Only their verdict changes to 个人文件.
            string[] skip = new string[] { "Desktop", "Documents", "Downloads", "Pictures", "Videos", "Music", "Favorites" };
            try
            {
                string[] ukids = Directory.GetDirectories(userDir);
                // AppData is excluded here and replaced by the three summary items below.
                // Zero-size folders are dropped.
                for (int i=0;i<ukids.Length;i++){ string nm = Path.GetFileName(ukids[i]); if (nm.Equals("AppData", StringComparison.OrdinalIgnoreCase)) continue; long sz = DirSize(ukids[i], 32); if (sz<=0) continue; bool personal = Array.IndexOf(skip, nm)>=0; items.Add(new SpaceItem(nm, ukids[i], sz, personal?"个人文件":"需人工判断", "")); }
            } catch { }
            // AppData 不逐项展开，只给三个汇总项
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The three AppData summary items are added even when their size is 0.
            items.Add(new SpaceItem("AppData\\Roaming", apd, DirSize(apd, 32), "程序数据", "点「空间分析」下方的候选清单可逐项处理"));
            items.Add(new SpaceItem("AppData\\Local", lad, DirSize(lad, 32), "程序数据", ""));
            items.Add(new SpaceItem("AppData\\LocalLow", Path.Combine(userDir, "AppData\\LocalLow"), DirSize(Path.Combine(userDir,"AppData\\LocalLow"),32), "程序数据", ""));
        }
        else if (c.Kind == "programs")
        {
            string[] pd = new string[] { "C:\\Program Files", "C:\\Program Files (x86)" };
            foreach (string root in pd)
            {
                if (!Directory.Exists(root)) continue;
                try
                {
                    string[] kids = Directory.GetDirectories(root);
                    for (int i=0;i<kids.Length;i++)
                    {
                        string nm = Path.GetFileName(kids[i]);
                        // WindowsApps is always listed, even at size 0, and is sized only 4 levels
                        // deep when there is no cache entry.
                        if (nm.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase)) { items.Add(new SpaceItem(nm, kids[i], DirSize(kids[i],4), "商店应用", "")); continue; }
                        long sz = DirSize(kids[i], 32);
                        if (sz <= 0) continue;
                        items.Add(new SpaceItem(nm, kids[i], sz, "已安装", "请用「程序和功能」正规卸载，不要直接删目录"));
                    }
                }
                catch { }
            }
        }
        else if (c.Kind == "programdata")
        {
            try
            {
                string[] kids = Directory.GetDirectories("C:\\ProgramData");
                // Each nonzero ProgramData child becomes one item whose owner is left for the user
                // to judge.
                for (int i=0;i<kids.Length;i++){ long sz = DirSize(kids[i], 32); if (sz<=0) continue; items.Add(new SpaceItem(Path.GetFileName(kids[i]), kids[i], sz, "共享数据", "需人工判断归属")); }
            } catch { }
        }
        // Items are sorted largest first. They are then cached on the category, so later calls
        // skip the disk. An unknown Kind caches an empty list.
        items.Sort(delegate(SpaceItem a, SpaceItem b) { return b.Bytes.CompareTo(a.Bytes); });
        c.Items = items;
        if (log != null) log("  展开「" + c.Name + "」→ " + items.Count + " 项");
        return items;
    }

    private static long Get(Dictionary<string, long> d, string k)
    {
        // A missing key counts as 0, so an absent folder adds nothing to its category.
        long v; return d.TryGetValue(k, out v) ? v : 0;
    }
}
}
