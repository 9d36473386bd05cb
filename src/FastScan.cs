using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PcCleaner
{
    /// <summary>
    /// One scan's results: counts plus the size and newest write time under each wanted folder
    /// (subfolders included). Paths compare case-insensitively.
    /// </summary>
    internal sealed class FastScanResult
    {
        internal long Files, Dirs;
        internal int Errors;
        internal double Seconds;
        internal bool Cancelled;

        internal Dictionary<string, int> Index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        internal long[] Sizes, NewestTicks;
        internal bool[] Seen;

        /// <summary>False when the folder was not wanted or the scan never reached it.</summary>
        internal bool TrySize(string path, out long bytes)
        {
            bytes = 0;
            int i;
            if (path == null || !Index.TryGetValue(FastScan.Key(path), out i) || !Seen[i]) return false;
            bytes = Interlocked.Read(ref Sizes[i]);
            return true;
        }

        internal bool TryNewest(string path, out DateTime newest)
        {
            newest = DateTime.MinValue;
            int i;
            if (path == null || !Index.TryGetValue(FastScan.Key(path), out i) || !Seen[i]) return false;
            long t = Interlocked.Read(ref NewestTicks[i]);
            if (t > 0) newest = new DateTime(t);
            return true;
        }
    }

    // =====================================================================
    //  FastScan —— 单遍并行扫描：多个线程共用一个目录栈，整棵树只读一次，
    //  顺路把每个“关心的目录”的总大小与最新写入时间记下来。
    //  联接点 / 符号链接一律不跟进。
    // =====================================================================
    internal static class FastScan
    {
        internal static int Threads = DetectThreads();

        /// <summary>界面 / 命令行置 true 后，扫描在处理下一个目录前停下。</summary>
        internal static volatile bool Cancel;

        private sealed class Job { internal string Path; internal int[] Owners; internal long Ticks; }

        /// <summary>按 CPU 数取并行度（2~8）；settings.ini 的 scan_threads 可覆盖。</summary>
        internal static int DetectThreads()
        {
            return Math.Max(2, Math.Min(8, Environment.ProcessorCount));
        }

        internal static string Key(string path)
        {
            return path.TrimEnd('\\', '/');
        }

        /// <summary>文件返回其长度，目录返回其下全部文件之和；读不到的部分按 0 计。</summary>
        internal static long MeasureTree(string path)
        {
            try { if (File.Exists(path)) return new FileInfo(path).Length; } catch { return 0; }
            long total = 0;
            Stack<string> stack = new Stack<string>();
            stack.Push(path);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                try
                {
                    foreach (FileSystemInfo fi in new DirectoryInfo(Util.LongPath(dir)).EnumerateFileSystemInfos())
                    {
                        try
                        {
                            if ((fi.Attributes & FileAttributes.Directory) == 0) total += ((FileInfo)fi).Length;
                            else if ((fi.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(Path.Combine(dir, fi.Name));
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return total;
        }

        /// <summary>
        /// Walks everything under root once with Threads workers. progress gets 0–100 as the bytes
        /// seen approach expectedBytes (may be null).
        /// </summary>
        internal static FastScanResult Scan(string root, IList<string> wanted, long expectedBytes, Action<int> progress)
        {
            Stopwatch sw = Stopwatch.StartNew();
            FastScanResult res = new FastScanResult();
            foreach (string w in wanted)
                if (!string.IsNullOrEmpty(w) && !res.Index.ContainsKey(Key(w))) res.Index[Key(w)] = res.Index.Count;
            res.Sizes = new long[res.Index.Count];
            res.NewestTicks = new long[res.Index.Count];
            res.Seen = new bool[res.Index.Count];

            Stack<Job> work = new Stack<Job>();
            object gate = new object();
            int busy = 0, lastPct = -1;
            bool stopped = false;
            long seenBytes = 0;
            Job first = new Job();
            first.Path = root; first.Owners = new int[0];
            try { first.Ticks = Directory.GetLastWriteTime(root).Ticks; } catch { }
            work.Push(first);

            ThreadStart worker = delegate
            {
                while (true)
                {
                    Job j;
                    lock (gate)
                    {
                        while (work.Count == 0 && busy > 0 && !Cancel) Monitor.Wait(gate);
                        if (work.Count == 0 || Cancel)
                        {
                            if (work.Count > 0) stopped = true;
                            Monitor.PulseAll(gate);
                            return;
                        }
                        j = work.Pop();
                        busy++;
                    }
                    List<Job> kids = new List<Job>();
                    long bytes = 0, newest = j.Ticks, files = 0;
                    int[] owners = j.Owners;
                    int me;
                    if (res.Index.TryGetValue(Key(j.Path), out me))
                    {
                        owners = new int[j.Owners.Length + 1];
                        j.Owners.CopyTo(owners, 0);
                        owners[j.Owners.Length] = me;
                        res.Seen[me] = true;
                    }
                    try
                    {
                        foreach (FileSystemInfo fi in new DirectoryInfo(Util.LongPath(j.Path)).EnumerateFileSystemInfos())
                        {
                            try
                            {
                                FileAttributes a = fi.Attributes;
                                if ((a & FileAttributes.Directory) == 0)
                                {
                                    files++;
                                    bytes += ((FileInfo)fi).Length;
                                    long t = fi.LastWriteTime.Ticks;
                                    if (t > newest) newest = t;
                                    continue;
                                }
                                Job k = new Job();
                                k.Path = Path.Combine(j.Path, fi.Name);
                                // 联接点本身登记为 0 字节，不跟进
                                if ((a & FileAttributes.ReparsePoint) != 0)
                                {
                                    int ri;
                                    if (res.Index.TryGetValue(Key(k.Path), out ri)) res.Seen[ri] = true;
                                    continue;
                                }
                                k.Owners = owners;
                                k.Ticks = fi.LastWriteTime.Ticks;
                                kids.Add(k);
                            }
                            catch { }
                        }
                    }
                    catch { Interlocked.Increment(ref res.Errors); }

                    for (int i = 0; i < owners.Length; i++)
                    {
                        Interlocked.Add(ref res.Sizes[owners[i]], bytes);
                        Max(ref res.NewestTicks[owners[i]], newest);
                    }
                    Interlocked.Add(ref res.Files, files);
                    Interlocked.Increment(ref res.Dirs);
                    long total = Interlocked.Add(ref seenBytes, bytes);
                    if (progress != null && expectedBytes > 0)
                    {
                        int pct = (int)Math.Min(100, total * 100 / expectedBytes);
                        if (pct != lastPct) { lastPct = pct; progress(pct); }
                    }
                    lock (gate)
                    {
                        foreach (Job k in kids) work.Push(k);
                        busy--;
                        Monitor.PulseAll(gate);
                    }
                }
            };

            int n = Math.Max(1, Threads);
            Thread[] pool = new Thread[n];
            for (int i = 0; i < n; i++) { pool[i] = new Thread(worker); pool[i].IsBackground = true; pool[i].Start(); }
            for (int i = 0; i < n; i++) pool[i].Join();

            res.Cancelled = stopped;
            if (!res.Cancelled && progress != null) progress(100);
            res.Seconds = sw.Elapsed.TotalSeconds;
            return res;
        }

        private static void Max(ref long slot, long v)
        {
            long cur = Interlocked.Read(ref slot);
            while (v > cur)
            {
                long was = Interlocked.CompareExchange(ref slot, v, cur);
                if (was == cur) return;
                cur = was;
            }
        }
    }
}
