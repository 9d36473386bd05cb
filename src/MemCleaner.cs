/*
 * Frees physical memory and reports the effect. Clean takes a before snapshot, enables two token
 * privileges, and trims the working set of each process it can open. Then, depending on a strength
 * from 0 to 2, it asks the kernel through NtSetSystemInformation to trim the system file cache,
 * flush the modified page list and purge the standby list. Each step's status and counts go into a
 * MemoryCleanReport, and also into text lines through the optional log callback. Snapshot and
 * TopProcesses are read-only helpers for the memory figures and the process ranking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PcCleaner
{
    /// <summary>内存页进程排行的一行。</summary>
    internal sealed class ProcessMemInfo { internal int Pid; internal string Name; internal long WorkingSet; }

    // =====================================================================
    //  MemCleaner —— 内存加速：回收各进程工作集，再按强度回收系统工作集、
    //  刷新已修改页面、清空待机列表（NtSetSystemInformation）。
    // =====================================================================
    internal static class MemCleaner
    {
        /// <summary>
        /// Bytes per gigabyte in binary units; every GB value here is computed with it.
        /// </summary>
        private const double GB = 1024.0 * 1024 * 1024;

        // NtSetSystemInformation 的信息类与 SYSTEM_MEMORY_LIST_COMMAND
        private const int SystemFileCacheInformation = 21;
        private const int SystemMemoryListInformation = 80;
        private const int MemoryFlushModifiedList = 3;
        private const int MemoryPurgeStandbyList = 4;

        /// <summary>
        /// Token access rights and the enabled-attribute flag used by EnablePrivilege.
        /// </summary>
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint SE_PRIVILEGE_ENABLED = 0x0002;

        /// <summary>Status of a step the chosen strength does not run (prints as 0xFFFFFFFF).</summary>
        private const int NotRun = -1;
        // 找不到 DLL / 入口时记下加载器自己会报的 NTSTATUS
        private const int STATUS_DLL_NOT_FOUND = unchecked((int)0xC0000135);
        private const int STATUS_PROCEDURE_NOT_FOUND = unchecked((int)0xC000007A);

        /// <summary>
        /// Sequential layout so the fields land where the native call expects them. The IntPtr
        /// fields follow the process's pointer size, so the length passed to the call differs
        /// between 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_FILECACHE_INFORMATION
        {
            internal IntPtr CurrentSize, PeakSize;
            internal uint PageFaultCount;
            internal IntPtr MinimumWorkingSet, MaximumWorkingSet;
            internal IntPtr CurrentSizeIncludingTransitionInPages, PeakSizeIncludingTransitionInPages;
            internal uint TransitionRePurposeCount, Flags;
        }

        /// <summary>
        /// Removes as many pages as possible from the given process's working set.
        /// </summary>
        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EmptyWorkingSet(IntPtr hProcess);

        /// <summary>
        /// Passing -1 for both sizes asks Windows to trim the working set; used when
        /// EmptyWorkingSet fails.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessWorkingSetSize(IntPtr hProcess, IntPtr min, IntPtr max);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string system, string name, out LUID luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, int len, IntPtr prev, IntPtr retLen);

        /// <summary>
        /// Two overloads of the same export: one sends the file-cache structure, the other a single
        /// int command.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtSetSystemInformation(int infoClass, ref SYSTEM_FILECACHE_INFORMATION info, int len);

        [DllImport("ntdll.dll")]
        private static extern int NtSetSystemInformation(int infoClass, ref int command, int len);

        /// <summary>物理内存现状（ComputerInfo 在 Windows 上读 GlobalMemoryStatusEx）。</summary>
        internal static MemoryInfo Snapshot()
        {
            // Both byte counts are read once, and every figure below is derived from them.
            Microsoft.VisualBasic.Devices.ComputerInfo ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
            double total = ci.TotalPhysicalMemory, avail = ci.AvailablePhysicalMemory;
            MemoryInfo m = new MemoryInfo();
            m.TotalGB = total / GB;
            m.AvailGB = avail / GB;
            m.UsedGB = (total - avail) / GB;
            // For example, 16 GB total with 4 GB available gives 12 × 100 / 16 = 75. A total of 0
            // yields 0 instead of dividing by zero.
            m.LoadPercent = total > 0 ? (int)Math.Round((total - avail) * 100 / total) : 0;
            return m;
        }

        /// <summary>内存页选的强度（0 轻度 / 1 标准 / 2 强力）。</summary>
        internal static int StrengthFromConfig()
        {
            // Out-of-range settings are clamped: 5 becomes 2 and -3 becomes 0. A missing setting
            // gives 1.
            int s = Config.GetInt("mem_strength", 1);
            if (s < 0) s = 0; if (s > 2) s = 2;
            return s;
        }

        internal static string StrengthName(int n)
        {
            // Values below 0 get the lightest name and values above 2 the strongest, matching the
            // clamp above.
            if (n <= 0) return "轻度";
            if (n == 1) return "标准";
            return "强力";
        }

        /// <summary>
        /// Uses the strength saved in the configuration.
        /// </summary>
        internal static MemoryCleanReport Clean(Action<string> log)
        {
            return Clean(log, StrengthFromConfig());
        }

        /// <summary>
        /// 0 = every process's working set only; 1 = also the system (file cache) working set;
        /// 2 = also flush the modified list and purge the standby list.
        /// </summary>
        internal static MemoryCleanReport Clean(Action<string> log, int strength)
        {
            // Elapsed time covers the whole run, including both snapshots.
            Stopwatch sw = Stopwatch.StartNew();
            MemoryCleanReport rep = new MemoryCleanReport();
            // Preset so that steps the strength skips show as NotRun rather than 0, which NTSTATUS
            // uses for success.
            rep.SystemTrimStatus = NotRun; rep.FlushStatus = NotRun; rep.StandbyStatus = NotRun;
            rep.Before = Snapshot();

            // 1) 先启用特权：清待机/已修改列表要 Profile，调系统缓存大小要 IncreaseQuota
            rep.ProfilePrivilege = EnablePrivilege("SeProfileSingleProcessPrivilege", log);
            // Only the Profile privilege's result is stored in the report; this one's result
            // appears only in the log.
            EnablePrivilege("SeIncreaseQuotaPrivilege", log);

            // 2) 逐个进程回收工作集（打不开的进程计为跳过）
            Process[] procs = new Process[0];
            // If enumeration fails, the array stays empty and all counts stay 0.
            try { procs = Process.GetProcesses(); }
            catch (Exception ex) { Say(log, "枚举进程失败：" + ex.Message); }
            rep.Enumerated = procs.Length;
            string apiError = null;
            foreach (Process p in procs)
            {
                try
                {
                    // Once the API is known to be missing, the remaining processes are counted as
                    // skipped without another call. Each Process is still disposed in the finally
                    // block.
                    if (apiError != null) { rep.Skipped++; continue; }
                    // Reading Handle opens the process and throws for processes that can't be
                    // opened; the catch counts those as skipped.
                    IntPtr h = p.Handle;
                    // SetProcessWorkingSetSize is tried only when EmptyWorkingSet fails, and
                    // either success counts the process once.
                    if (EmptyWorkingSet(h) || SetProcessWorkingSetSize(h, new IntPtr(-1), new IntPtr(-1))) rep.Trimmed++;
                    else rep.Skipped++;
                }
                catch (Exception ex)
                {
                    // 系统 API 不在时不再逐个重试
                    if (ex is DllNotFoundException || ex is EntryPointNotFoundException) apiError = ex.Message;
                    rep.Skipped++;
                }
                finally { p.Dispose(); }
            }
            if (apiError != null) Say(log, "进程工作集回收不可用：" + apiError);
            Say(log, "进程工作集：枚举 " + rep.Enumerated + " 个，回收 " + rep.Trimmed + " 个，跳过 " + rep.Skipped + " 个");

            // 3) 按强度做系统级回收
            if (strength >= 1)
            {
                // Always reported as a hexadecimal NTSTATUS, whether the call ran or a missing DLL
                // was mapped to a code.
                rep.SystemTrimStatus = SetFileCache();
                Say(log, "系统工作集回收：NTSTATUS 0x" + rep.SystemTrimStatus.ToString("X8"));
            }
            if (strength >= 2)
            {
                rep.FlushStatus = MemoryListCommand(MemoryFlushModifiedList);
                Say(log, "已修改页面刷新：NTSTATUS 0x" + rep.FlushStatus.ToString("X8"));
                rep.StandbyStatus = MemoryListCommand(MemoryPurgeStandbyList);
                Say(log, "待机列表清理：NTSTATUS 0x" + rep.StandbyStatus.ToString("X8"));
            }

            rep.After = Snapshot();
            // For example, 4.0 GB available before and 4.5 GB after gives 0.5 × 1073741824 =
            // 536870912 bytes. A drop in available memory is reported as 0, never negative.
            rep.FreedBytes = Math.Max(0, (long)((rep.After.AvailGB - rep.Before.AvailGB) * GB));
            rep.ElapsedMs = sw.ElapsedMilliseconds;
            Say(log, "完成：释放 " + Util.Fmt(rep.FreedBytes) + "，用时 " + rep.ElapsedMs + " ms");
            return rep;
        }

        /// <summary>按工作集从大到小取前 n 个进程。</summary>
        internal static List<ProcessMemInfo> TopProcesses(int n)
        {
            // Processes whose name or working set can't be read are left out, and each Process is
            // disposed.
            List<ProcessMemInfo> list = new List<ProcessMemInfo>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    ProcessMemInfo it = new ProcessMemInfo();
                    it.Pid = p.Id; it.Name = p.ProcessName; it.WorkingSet = p.WorkingSet64;
                    list.Add(it);
                }
                catch { }
                finally { p.Dispose(); }
            }
            // Compares b with a, so the largest working set comes first.
            list.Sort(delegate(ProcessMemInfo a, ProcessMemInfo b) { return b.WorkingSet.CompareTo(a.WorkingSet); });
            // Keeps the first n rows; n must not be negative, and 0 returns an empty list.
            if (list.Count > n) list.RemoveRange(n, list.Count - n);
            return list;
        }

        /// <summary>
        /// Enables one named privilege in this process's token and returns true only when it was
        /// really granted. Every failure path logs its reason and returns false.
        /// </summary>
        private static bool EnablePrivilege(string name, Action<string> log)
        {
            IntPtr token = IntPtr.Zero;
            try
            {
                // Needs both adjust and query rights on the token.
                if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
                {
                    Say(log, "启用 " + name + " 失败：无法打开进程令牌（错误 " + Marshal.GetLastWin32Error() + "）");
                    return false;
                }
                TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES();
                tp.PrivilegeCount = 1;
                tp.Privileges.Attributes = SE_PRIVILEGE_ENABLED;
                if (!LookupPrivilegeValue(null, name, out tp.Privileges.Luid))
                {
                    Say(log, "启用 " + name + " 失败：查不到该特权（错误 " + Marshal.GetLastWin32Error() + "）");
                    return false;
                }
                // 成功返回但没有全部分配时，GetLastError 是 ERROR_NOT_ALL_ASSIGNED（1300）
                bool ok = AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                // Read right after the call, before Say runs anything else that could change the
                // last error.
                int err = Marshal.GetLastWin32Error();
                // AdjustTokenPrivileges also succeeds when the privilege isn't held, so a nonzero
                // error counts as failure.
                ok = ok && err == 0;
                Say(log, ok ? "已启用 " + name : "启用 " + name + " 失败（错误 " + err + "，需要管理员权限）");
                return ok;
            }
            catch (Exception ex)
            {
                Say(log, "启用 " + name + " 失败：" + ex.Message);
                return false;
            }
            finally
            {
                // Once the token has been opened, its handle is closed on every path.
                if (token != IntPtr.Zero) try { CloseHandle(token); } catch { }
            }
        }

        /// <summary>系统文件缓存工作集最小/最大都设为 -1，即把它整个清掉。</summary>
        private static int SetFileCache()
        {
            // Returns the call's NTSTATUS, which is 0 on success. A missing DLL or export is
            // mapped to the matching status, so the caller logs a code either way.
            try
            {
                SYSTEM_FILECACHE_INFORMATION info = new SYSTEM_FILECACHE_INFORMATION();
                info.MinimumWorkingSet = new IntPtr(-1);
                info.MaximumWorkingSet = new IntPtr(-1);
                return NtSetSystemInformation(SystemFileCacheInformation, ref info, Marshal.SizeOf(typeof(SYSTEM_FILECACHE_INFORMATION)));
            }
            catch (DllNotFoundException) { return STATUS_DLL_NOT_FOUND; }
            catch (EntryPointNotFoundException) { return STATUS_PROCEDURE_NOT_FOUND; }
        }

        /// <summary>
        /// Same mapping of a missing DLL or export as SetFileCache.
        /// </summary>
        private static int MemoryListCommand(int command)
        {
            // The command is passed by reference as a 4-byte buffer.
            try { return NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int)); }
            catch (DllNotFoundException) { return STATUS_DLL_NOT_FOUND; }
            catch (EntryPointNotFoundException) { return STATUS_PROCEDURE_NOT_FOUND; }
        }

        private static void Say(Action<string> log, string s)
        {
            // Logging is optional; with a null callback the messages are dropped.
            if (log != null) log(s);
        }
    }
}
