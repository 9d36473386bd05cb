/*
 * Removes a program folder together with the Windows entries that still point into it, in two
 * steps. BuildPlan scans without changing anything: it records the folder size, running processes
 * whose executable lies inside the folder, and matching Uninstall entries (which only set flags).
 * It also collects Run values, Startup-folder shortcuts, scheduled tasks and services into one
 * AutoRef list, and every scanner receives the lowercased folder path with a trailing backslash.
 * Execute takes that plan and works in a fixed order: it kills the processes, removes each
 * AutoRef, then sends the folder to the Recycle Bin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace PcCleaner
{
    // 「卸载残留配置」：删掉某个程序安装目录，以及 Windows 里关联着该目录的残留项。
    // 先列出要删的项（可预览 / 取消），再一次性删除。
    //
    // 匹配规则：注册表里 InstallLocation 位于目标目录、开机启动项 / 计划任务 / 服务的命令含该目录路径、
    //   启动文件夹里名称与目录名相同或内容含该目录路径的 .lnk 快捷方式。
    internal static class ProgramRemover
    {
        // ── 扫描 ─────────────────────────────────────────────────────────────
        internal static RemovalPlan BuildPlan(string dir)
        {
            var p = new RemovalPlan();
            p.Dir = dir;
            // The folder size is recorded before anything is touched, so the plan can show how
            // much space will be freed.
            p.Bytes = SpaceAnalyzer.DirSize(dir, 32);
            // The trailing backslash keeps the process, uninstall-entry, Run-value, shortcut, task
            // and service checks from matching a sibling folder. For example, C:\App\ must not
            // match C:\App2\x.exe.
            string low = dir.ToLowerInvariant();
            if (!low.EndsWith("\\")) low += "\\";

            // 正在运行的进程（仅完整路径落在该目录下的才列出）
            Process[] all;
            // If the process list cannot be read, the scan continues with an empty list, so the
            // plan simply shows nothing running.
            try { all = Process.GetProcesses(); } catch { all = new Process[0]; }
            foreach (Process x in all)
            {
                try
                {
                    // MainModule throws for processes this one cannot open, such as protected or
                    // system processes; the catch below skips them instead of ending the scan.
                    string full = x.MainModule.FileName;
                    if (string.IsNullOrEmpty(full)) continue;
                    if (!full.ToLowerInvariant().StartsWith(low, StringComparison.Ordinal)) continue;
                    var pr = new ProcRef();
                    pr.Pid = x.Id;
                    // ProcessName has no extension, so ".exe" is appended for the log line that
                    // Execute writes.
                    pr.Name = x.ProcessName + ".exe";
                    pr.Path = full;
                    p.Procs.Add(pr);
                }
                catch { }
                finally { try { x.Dispose(); } catch { } }
            }
            // Running is derived from the list, so it is true exactly when at least one process
            // path fell under the folder.
            p.Running = p.Procs.Count > 0;

            // 1) 控制面板 / 设置「应用」里的注册项（不列入删除计划，仅标记）
            foreach (string hive in new[] { "HKLM", "HKCU" })
            {
                foreach (string sub in new[] {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                {
                    try
                    {
                        // Each combination of hive and view (native and WOW6432Node) is opened
                        // separately, so a missing key only skips that one combination.
                        RegistryKey root = hive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
                        using (RegistryKey key = root.OpenSubKey(sub))
                        {
                            if (key == null) continue;
                            foreach (string sk in key.GetSubKeyNames())
                            {
                                using (RegistryKey k = key.OpenSubKey(sk))
                                {
                                    if (k == null) continue;
                                    string loc = k.GetValue("InstallLocation") as string;
                                    if (string.IsNullOrEmpty(loc)) continue;
                                    string val = loc.ToLowerInvariant().TrimEnd('\\');
                                    // The location gets its trailing backslash back, so an
                                    // InstallLocation equal to the folder itself matches as well
                                    // as any subfolder, but a sibling such as C:\App2 does not.
                                    // Matches only set flags; nothing is added to the removal lists.
                                    if (!(val + "\\").StartsWith(low, StringComparison.Ordinal)) continue;
                                    p.Registered = true;
                                    // When several entries match, the last one visited sets
                                    // RegisteredName; Registered stays true.
                                    p.RegisteredName = k.GetValue("DisplayName") as string;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // 2) 注册表「开机自启」项（Run / RunOnce 里命令指向该目录的）
            FindRunKeys(low, p);
            // 3) 启动文件夹里的快捷方式
            FindStartupFolder(low, p);
            // 4) 计划任务（XML 内容里含该目录路径）
            FindScheduledTasks(low, p);
            // 5) Windows 服务（ImagePath 含该目录路径）
            FindServices(low, p);
            return p;
        }

        // ── 各类自启动项扫描 ──────────────────────────────────────────────────
        private static void FindRunKeys(string dir, RemovalPlan p)
        {
            string[] subs = {
                @"Software\Microsoft\Windows\CurrentVersion\Run",
                @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
                @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run" };
            foreach (string sub in subs)
            {
                // The same subkey path is checked under both hives, so a value can be reported
                // from HKCU and HKLM separately.
                AddRunFrom(Registry.CurrentUser, "HKCU", sub, dir, p);
                AddRunFrom(Registry.LocalMachine, "HKLM", sub, dir, p);
            }
        }
        private static void AddRunFrom(RegistryKey root, string hive, string sub, string dir, RemovalPlan p)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(sub))
                {
                    if (key == null) return;
                    foreach (string vn in key.GetValueNames())
                    {
                        string cmd = key.GetValue(vn) as string; if (string.IsNullOrEmpty(cmd)) continue;
                        // This is a plain substring test on the whole command line, so quoted
                        // paths and paths followed by arguments also match, e.g. "c:\app\run.exe"
                        // /min contains c:\app\.
                        if (cmd.ToLowerInvariant().IndexOf(dir.ToLowerInvariant(), StringComparison.Ordinal) < 0) continue;
                        var a = new AutoRef();
                        // KeyPath is stored as hive + backslash + subkey, because RemoveAuto later
                        // splits it at that exact prefix to reopen the key for writing.
                        a.Kind = "注册表启动项"; a.KeyPath = hive + "\\" + sub; a.ValueName = vn;
                        a.Display = a.KeyPath + "  →  " + vn + " = " + cmd;
                        p.Autos.Add(a);
                    }
                }
            }
            catch { }
        }

        private static void FindStartupFolder(string dir, RemovalPlan p)
        {
            // The trailing backslash must be trimmed first, or GetFileName returns an empty
            // string; e.g. c:\program files\app\ gives "app".
            string target = Path.GetFileName(dir.TrimEnd('\\')).ToLowerInvariant();
            var folders = new List<string>();
            try
            {
                folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.Startup));
                folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                  @"Microsoft\Windows\Start Menu\Programs\Startup"));
            }
            catch { }
            foreach (string fd in folders)
            {
                if (!Directory.Exists(fd)) continue;
                // A Startup folder that cannot be listed is skipped; the other folder is still
                // checked.
                string[] files = null; try { files = Directory.GetFiles(fd, "*.lnk"); } catch { files = null; }
                if (files == null) continue;
                foreach (string f in files)
                {
                    bool hit = false;
                    try
                    {
                        string nameLow = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                        // 快捷方式名(去后缀) = 安装目录名
                        if (nameLow.Length >= 3 && nameLow == target) hit = true;
                        // 兜底：.lnk 原始字节里出现过该目录路径（多数 .lnk 以 UTF-16 存路径）
                        if (!hit)
                        {
                            byte[] b = File.ReadAllBytes(f);
                            // The bytes are decoded twice, once as the default code page and once
                            // as UTF-16, so a path is found whichever way the shortcut stores it;
                            // both texts are lowercased before the ordinal search.
                            string asciiLow = Encoding.Default.GetString(b).ToLowerInvariant();
                            string uniLow = Encoding.Unicode.GetString(b).ToLowerInvariant();
                            string d = dir.ToLowerInvariant();
                            if (asciiLow.IndexOf(d, StringComparison.Ordinal) >= 0
                             || uniLow.IndexOf(d, StringComparison.Ordinal) >= 0) hit = true;
                        }
                    }
                    catch { }
                    if (!hit) continue;
                    var a = new AutoRef();
                    a.Kind = "启动文件夹"; a.LnkPath = f;
                    a.Display = f;
                    p.Autos.Add(a);
                }
            }
        }

        // 计划任务：Windows\System32\Tasks 下的任务 XML，内容里含该目录路径（任务的 <Command> 等）。
        // 不实现 schtasks 解析——直接读 XML 文本做包含匹配。
        private static void FindScheduledTasks(string dir, RemovalPlan p)
        {
            // Task definitions are read straight from the Tasks folder, where each file's path
            // below the root is the task's name.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\Tasks");
            if (!Directory.Exists(root)) return;
            string[] files = null;
            // Any error while listing the tree, such as a subfolder that cannot be read, drops the
            // whole scan because the exception aborts GetFiles.
            try { files = Directory.GetFiles(root, "*", SearchOption.AllDirectories); } catch { files = null; }
            if (files == null) return;
            string low = dir.ToLowerInvariant();
            foreach (string f in files)
            {
                try
                {
                    // Files larger than 262144 bytes (256 KB) are skipped without being read.
                    FileInfo fi = new FileInfo(f); if (fi.Length > 262144) continue; // 单个任务 XML 不会超过几 KB
                    string content = File.ReadAllText(f);
                    if (content.ToLowerInvariant().IndexOf(low, StringComparison.Ordinal) < 0) continue;
                    // The task name is the relative path, e.g. ...\System32\Tasks\Vendor\Updater
                    // gives "Vendor\Updater", shown as \Vendor\Updater; a trailing .xml is removed
                    // if present.
                    string name = f.Substring(root.Length).TrimStart('\\'); if (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
                    if (name.Length == 0) continue;
                    var a = new AutoRef();
                    a.Kind = "计划任务"; a.TaskName = name;
                    a.Display = "\\" + name;
                    p.Autos.Add(a);
                }
                catch { }
            }
        }

        // Windows 服务：HKLM\SYSTEM\CurrentControlSet\Services\* \ ImagePath 含该目录
        private static void FindServices(string dir, RemovalPlan p)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                {
                    if (key == null) return;
                    foreach (string sn in key.GetSubKeyNames())
                    {
                        using (RegistryKey k = key.OpenSubKey(sn))
                        {
                            if (k == null) continue;
                            // GetValue expands environment variables in REG_EXPAND_SZ values by
                            // default, so an ImagePath written with %ProgramFiles% is compared in
                            // its expanded form.
                            string img = k.GetValue("ImagePath") as string; if (string.IsNullOrEmpty(img)) continue;
                            // A service matches when the folder path occurs anywhere in ImagePath,
                            // including inside quotes or before arguments.
                            if (img.ToLowerInvariant().IndexOf(dir.ToLowerInvariant(), StringComparison.Ordinal) < 0) continue;
                            var a = new AutoRef();
                            a.Kind = "服务"; a.ServiceName = sn;
                            a.Display = "服务 " + sn + "  →  " + img;
                            p.Autos.Add(a);
                        }
                    }
                }
            }
            catch { }
        }

        // ── 删除计划 ───────────────────────────────────────────────────────────
        internal static void Execute(RemovalPlan p, Action<string> log)
        {
            // (1) 先结束进程（否则目录/快捷方式等都删不掉）
            foreach (ProcRef pr in p.Procs)
            {
                bool killed = false;
                // Up to three attempts are made. If Kill throws, the catch looks the PID up again:
                // a lookup that fails means the process is gone and counts as killed, while one
                // that succeeds leaves killed false so the loop retries.
                for (int i = 0; i < 3 && !killed; i++)
                {
                    try
                    {
                        Process pp = Process.GetProcessById(pr.Pid);
                        // killed is set once Kill and the wait return without throwing; the result
                        // of the three-second wait is not checked.
                        try { pp.Kill(); pp.WaitForExit(3000); killed = true; }
                        finally { if (pp != null) pp.Dispose(); }
                    }
                    catch { try { Process pp = Process.GetProcessById(pr.Pid); killed = false; pp.Dispose(); } catch { killed = true; } }
                }
                if (log != null) log((killed ? "  已结束进程：" : "  结束失败：") + pr.Name + "（PID " + pr.Pid + "）");
            }
            // A short pause comes after any kill so exiting processes can release their files
            // before the shortcuts and the folder are removed.
            if (p.Procs.Count > 0) System.Threading.Thread.Sleep(800);

            // (2) 自启动项
            foreach (AutoRef a in p.Autos)
            {
                // Each entry is attempted independently, so one failure does not stop the rest.
                bool removed = RemoveAuto(a);
                if (log != null) log((removed ? "  已移除" : "  移除失败") + a.Kind + "：" + a.Display);
            }
            // (3) 安装目录 → 回收站
            if (Native.MoveToRecycleBin(p.Dir, IntPtr.Zero))
            {
                if (log != null) log("  已移入回收站：" + p.Dir);
            }
            else
            {
                if (log != null) log("  移入回收站失败：" + p.Dir);
            }
            // Recycling can leave some files behind, for example ones still held open, so the
            // folder is measured again and any remaining bytes are reported.
            if (Directory.Exists(p.Dir))
            {
                long leftover = SpaceAnalyzer.DirSize(p.Dir, 32);
                if (leftover > 0 && log != null) log("  仍有残留 " + Util.Fmt(leftover) + "（可能被其他进程占用，可稍后重试）");
            }
        }

        private static bool RemoveAuto(AutoRef a)
        {
            try
            {
                // The branches compare against the exact Kind strings the scanners assign; a Kind
                // matching none of them falls through and returns false.
                if (a.Kind == "注册表启动项")
                {
                    // This reverses the KeyPath format, e.g.
                    // HKLM\Software\Microsoft\Windows\CurrentVersion\Run gives hive HKLM and
                    // subkey Substring(5).
                    string h = a.KeyPath.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) ? "HKLM" : "HKCU";
                    string sub = a.KeyPath.Substring(h.Length + 1);
                    RegistryKey root = (h == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser);
                    using (RegistryKey key = root.OpenSubKey(sub, true))
                    {
                        if (key == null) return false;
                        // With throwOnMissingValue set to false, a value that is already gone does
                        // not throw, so this still returns true.
                        key.DeleteValue(a.ValueName, false);
                    }
                    return true;
                }
                if (a.Kind == "启动文件夹")
                {
                    return Native.MoveToRecycleBin(a.LnkPath, IntPtr.Zero);
                }
                if (a.Kind == "计划任务")
                {
                    // The name is wrapped in double quotes on the command line, so a name that
                    // itself contains a quote is refused rather than passed on.
                    if ((a.TaskName ?? "").IndexOf('"') >= 0) return false;
                    return RunTool("schtasks.exe", "/Delete /TN \"" + a.TaskName + "\" /F") == 0;
                }
                if (a.Kind == "服务")
                {
                    if ((a.ServiceName ?? "").IndexOf('"') >= 0) return false;
                    // The stop result is ignored, since a service that is already stopped also
                    // fails this call; only the exit code of delete decides success.
                    RunTool("sc.exe", "stop \"" + a.ServiceName + "\"");
                    return RunTool("sc.exe", "delete \"" + a.ServiceName + "\"") == 0;
                }
            }
            catch (Exception ex) { Trace.Write("RemoveAuto 异常: " + ex.Message); }
            return false;
        }

        // 通过 System32 下的内置工具做服务/计划任务操作
        private static int RunTool(string exe, string args)
        {
            try
            {
                // The tool is started from the full System32 path rather than being looked up on
                // PATH.
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exe), args);
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true; psi.RedirectStandardInput = true;
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                using (Process pr = Process.Start(psi))
                {
                    // Closing the redirected input gives the tool end-of-input at once if it ever
                    // prompts.
                    try { pr.StandardInput.Close(); } catch { }
                    string o = pr.StandardOutput.ReadToEnd() + pr.StandardError.ReadToEnd();
                    pr.WaitForExit();
                    Trace.Write(exe + " " + args + " → " + pr.ExitCode + " " + o.Trim().Replace("\r\n", " | "));
                    // An exit code of 0 counts as success for callers; failing to start the tool
                    // returns -1 from the catch.
                    return pr.ExitCode;
                }
            }
            catch (Exception ex) { Trace.Write(exe + " 调用异常: " + ex.Message); return -1; }
        }

    }
}
