/*
 * Lists Windows startup entries from the registry Run/RunOnce keys and from the startup folders,
 * including the ones this program has disabled, and labels each with a keep-or-disable suggestion.
 * Load produces StartupItem records. Disable and Enable rely on the fields Load sets (Kind, Hive,
 * SubKey, ValueName, Source, FilePath, OrigPath) to find both ends of each move. CountDisableable
 * turns the suggestions into a count and a memory figure. Backup reads the same list to find
 * disabled items that can still be restored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PcCleaner
{
    // 开机启动项：注册表 Run / RunOnce（HKCU、HKLM，含 WOW6432Node）+ 启动文件夹（当前用户、所有用户）。
    // 禁用是可逆的：
    //   · 注册表值原样（名称、数据、类型）搬到 HKCU\Software\symeria\DisabledStartup\<HKCU|HKLM>\<原子键>，启用时搬回；
    //   · 启动文件夹里的文件移到 DataDir\DisabledStartup\<user|common>\，启用时移回。
    // 所以已禁用的项仍能在 Load 里列出来（Enabled = false）。
    internal static class StartupManager
    {
        /// <summary>
        /// The backup lives under HKCU for both hives, so disabling an HKLM entry writes its copy
        /// into the current user's registry.
        /// </summary>
        internal const string BackupKey = @"Software\symeria\DisabledStartup";
        /// <summary>
        /// Disable compares Source with this constant to choose the user or common backup folder,
        /// so the label and that test must stay the same text.
        /// </summary>
        const string UserSource = "启动文件夹（当前用户）";

        /// <summary>
        /// The four subkeys are read under both hives. A key that does not exist contributes
        /// nothing.
        /// </summary>
        static readonly string[] RunKeys = {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
            @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce" };

        // 这些关键词出现在命令里时建议保留：安全软件、驱动托盘、输入法、系统组件、本程序自己。
        static readonly string[] KeepWords = {
            "securityhealth", "defender", "msmpeng", "antivirus", "360tray", "360safe", "huorong", "hipstray", "kaspersky", "avast", "mcafee", "norton",
            "igfx", "nvidia", "nvcpl", "radeon", "realtek", "rtkaud", "rthdvcpl", "synaptics", "dolby", "waves", "bluetooth",
            "ctfmon", "sogou", "baidupinyin", "qqpinyin", "\\windows\\system32\\", "\\windows\\syswow64\\", "symeria" };

        // 这些关键词是典型的「开机不必立刻运行」：更新器、启动器、聊天 / 游戏 / 网盘 / 音乐客户端等。
        static readonly string[] DelayWords = {
            "update", "launcher", "helper", "assistant", "steam", "epicgames", "ubisoft", "battle.net", "wegame",
            "teams", "skype", "discord", "spotify", "qq", "wechat", "weixin", "dingtalk", "feishu", "lark", "thunder", "xunlei", "baidunetdisk",
            "onedrive", "dropbox", "googledrive", "icloud", "adobe", "acrobat", "itunes", "cloudmusic", "kugou", "kuwo", "zoom", "msedge", "chrome", "opera" };

        internal static string UserStartupDir
        {
            get
            {
                string d = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                // Falls back to the conventional path under roaming AppData when the
                // special-folder lookup returns an empty string.
                return d != "" ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Start Menu\Programs\Startup");
            }
        }

        internal static string CommonStartupDir
        {
            get
            {
                string d = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
                return d != "" ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\Start Menu\Programs\Startup");
            }
        }

        static string DisabledDir(string which) { return Path.Combine(Path.Combine(Config.DataDir, "DisabledStartup"), which); }

        internal static List<StartupItem> Load()
        {
            var list = new List<StartupItem>();
            // Two hives times four subkeys, each read live and from the backup, makes 16 key reads
            // before the four folder scans.
            foreach (string hive in new[] { "HKCU", "HKLM" })
                foreach (string sub in RunKeys)
                {
                    AddValues(list, hive, sub, hive == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine, sub, true);
                    // Disabled entries keep the original hive and subkey in Hive and SubKey, which
                    // is what Enable needs to move them back.
                    AddValues(list, hive, sub, Registry.CurrentUser, BackupKey + "\\" + hive + "\\" + sub, false);
                }
            // For enabled files, FilePath and OrigPath are the same path. For disabled ones,
            // FilePath is in the data folder and OrigPath is where the file goes back.
            AddFiles(list, "user", UserStartupDir, UserStartupDir, true);
            AddFiles(list, "common", CommonStartupDir, CommonStartupDir, true);
            AddFiles(list, "user", DisabledDir("user"), UserStartupDir, false);
            AddFiles(list, "common", DisabledDir("common"), CommonStartupDir, false);
            // Suggestions are assigned only after the whole list is built, for enabled and
            // disabled items alike.
            foreach (StartupItem it in list) Suggest(it);
            return list;
        }

        static void AddValues(List<StartupItem> list, string hive, string sub, RegistryKey root, string path, bool enabled)
        {
            try
            {
                // The key is opened read-only. Any exception ends the scan of this key, but items
                // already added from it stay in the list.
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    if (key == null) return;
                    foreach (string vn in key.GetValueNames())
                    {
                        // The unnamed default value of a Run key is not a startup entry.
                        if (vn == "") continue;
                        var it = new StartupItem();
                        it.Kind = "注册表"; it.Hive = hive; it.SubKey = sub; it.ValueName = vn; it.Name = vn;
                        // DoNotExpandEnvironmentNames keeps %VAR% text as stored. Together with
                        // ValueKind, this lets a later move write the value back unchanged.
                        object v = key.GetValue(vn, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        it.ValueData = v == null ? "" : v.ToString();
                        // If the kind cannot be read, String is assumed.
                        try { it.ValueKind = (int)key.GetValueKind(vn); } catch { it.ValueKind = (int)RegistryValueKind.String; }
                        it.Command = it.ValueData;
                        // For example, the WOW6432Node RunOnce key under HKLM gives the source
                        // "HKLM\RunOnce（32 位）".
                        it.Source = hive + "\\" + (sub.IndexOf("RunOnce", StringComparison.OrdinalIgnoreCase) >= 0 ? "RunOnce" : "Run")
                            + (sub.IndexOf("WOW6432Node", StringComparison.OrdinalIgnoreCase) >= 0 ? "（32 位）" : "");
                        it.Enabled = enabled;
                        list.Add(it);
                    }
                }
            }
            catch { }
        }

        static void AddFiles(List<StartupItem> list, string which, string dir, string origDir, bool enabled)
        {
            string[] files = null;
            // A missing folder or a listing error yields no items instead of an exception.
            try { if (Directory.Exists(dir)) files = Directory.GetFiles(dir); } catch { files = null; }
            if (files == null) return;
            foreach (string f in files)
            {
                string fn = Path.GetFileName(f);
                if (fn.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                var it = new StartupItem();
                it.Kind = "启动文件夹"; it.Name = Path.GetFileNameWithoutExtension(f);
                it.FilePath = f; it.OrigPath = Path.Combine(origDir, fn);
                it.Source = which == "user" ? UserSource : "启动文件夹（所有用户）";
                // Non-shortcut files get their own quoted path as the command.
                it.Command = f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? LnkTarget(f) : "\"" + f + "\"";
                it.Enabled = enabled;
                list.Add(it);
            }
        }

        /// <summary>Target and arguments of a .lnk through WScript.Shell; the shortcut path itself (quoted) where that is not available.</summary>
        static string LnkTarget(string lnk)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return "\"" + lnk + "\"";
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                string target = (string)sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null);
                string args = (string)sc.GetType().InvokeMember("Arguments", System.Reflection.BindingFlags.GetProperty, null, sc, null);
                if (string.IsNullOrEmpty(target)) return "\"" + lnk + "\"";
                // Only a target containing a space is quoted. Target C:\Program Files\A\a.exe with
                // arguments -m becomes "C:\Program Files\A\a.exe" -m.
                return (target.IndexOf(' ') >= 0 ? "\"" + target + "\"" : target) + (string.IsNullOrEmpty(args) ? "" : " " + args);
            }
            catch { return "\"" + lnk + "\""; }
        }

        /// <summary>The program a command line starts: the quoted part, or up to ".exe", or up to the first space; environment variables expanded.</summary>
        internal static string ExePath(string cmd)
        {
            // Null is treated as an empty command, which returns an empty string.
            string c = Environment.ExpandEnvironmentVariables((cmd ?? "").Trim());
            if (c.StartsWith("\""))
            {
                int q = c.IndexOf('"', 1);
                // A quote that is never closed yields everything after the opening quote.
                return q > 0 ? c.Substring(1, q - 1) : c.Substring(1);
            }
            int e = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // e > 0 takes everything through ".exe", so "C:\App\a.exe /s" gives "C:\App\a.exe". A
            // command starting with ".exe" falls through to the space rule.
            if (e > 0) return c.Substring(0, e + 4);
            int sp = c.IndexOf(' ');
            // "rundll32 x.dll,Run" gives "rundll32"; with no space, the whole command is returned.
            return sp > 0 ? c.Substring(0, sp) : c;
        }

        /// <summary>The command names a full path and nothing is there any more.</summary>
        internal static bool Missing(StartupItem it)
        {
            string exe = ExePath(it.Command);
            // Bare names like "rundll32" are not rooted, so they never count as missing. Paths
            // that make the file checks throw also count as present.
            try { return Path.IsPathRooted(exe) && !File.Exists(exe) && !Directory.Exists(exe); } catch { return false; }
        }

        static void Suggest(StartupItem it)
        {
            // The keyword lists are lowercase and matched by ordinal substring, over both the item
            // name and the command.
            string low = (it.Name + " " + it.Command).ToLowerInvariant();
            // Order decides the result: a missing target always wins, then keep words beat delay
            // words. A command containing both "nvidia" and "update" is therefore "建议保留".
            if (Missing(it)) { it.Suggestion = "可禁用"; it.Reason = "指向的程序已不存在（失效项）"; return; }
            foreach (string w in KeepWords)
                if (low.IndexOf(w, StringComparison.Ordinal) >= 0) { it.Suggestion = "建议保留"; it.Reason = "安全软件、驱动、输入法或系统组件，禁用可能影响正常使用"; return; }
            foreach (string w in DelayWords)
                if (low.IndexOf(w, StringComparison.Ordinal) >= 0) { it.Suggestion = "可禁用"; it.Reason = "更新器或常用软件的自启，开机不必立刻运行，需要时手动打开即可"; return; }
            it.Suggestion = "按需"; it.Reason = "不常见的启动项：确认用不到再禁用（禁用后可随时再启用）";
        }

        internal static bool Disable(StartupItem item, out string note)
        {
            try
            {
                if (item.Kind == "启动文件夹")
                {
                    // Files are only moved, never copied, so a disabled item exists in exactly one
                    // place.
                    string dir = DisabledDir(item.Source == UserSource ? "user" : "common");
                    string dest = Path.Combine(dir, Path.GetFileName(item.FilePath));
                    // An already-disabled file of the same name is never overwritten; the call
                    // fails with a note instead.
                    if (File.Exists(dest)) { note = "已禁用的同名项已存在：" + dest; return false; }
                    Directory.CreateDirectory(dir);
                    File.Move(item.FilePath, dest);
                    note = "已禁用「" + item.Name + "」（快捷方式移到 " + dest + "，可再启用）";
                    return true;
                }
                // MoveValue supplies its own failure note; on success the note is replaced with a
                // friendlier one.
                if (!MoveValue(RootOf(item.Hive), item.SubKey, Registry.CurrentUser, BackupKey + "\\" + item.Hive + "\\" + item.SubKey, item.ValueName, out note)) return false;
                note = "已禁用「" + item.Name + "」（" + item.Source + "，原值已保存，可再启用）";
                return true;
            }
            catch (Exception ex) { note = Why(ex); return false; }
        }

        internal static bool Enable(StartupItem item, out string note)
        {
            try
            {
                if (item.Kind == "启动文件夹")
                {
                    // Enabling likewise refuses to overwrite a file that reappeared in the startup
                    // folder.
                    if (File.Exists(item.OrigPath)) { note = "启动文件夹里已有同名文件：" + item.OrigPath; return false; }
                    Directory.CreateDirectory(Path.GetDirectoryName(item.OrigPath));
                    File.Move(item.FilePath, item.OrigPath);
                    note = "已启用「" + item.Name + "」（放回 " + item.OrigPath + "）";
                    return true;
                }
                if (!MoveValue(Registry.CurrentUser, BackupKey + "\\" + item.Hive + "\\" + item.SubKey, RootOf(item.Hive), item.SubKey, item.ValueName, out note)) return false;
                note = "已启用「" + item.Name + "」（" + item.Source + "）";
                return true;
            }
            catch (Exception ex) { note = Why(ex); return false; }
        }

        /// <summary>
        /// Any hive text other than "HKLM" maps to HKCU.
        /// </summary>
        static RegistryKey RootOf(string hive) { return hive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser; }

        static string Why(Exception ex)
        {
            // Both access exceptions are explained as missing administrator rights, because
            // all-users entries live in HKLM and the common startup folder.
            if (ex is UnauthorizedAccessException || ex is System.Security.SecurityException) return "没有权限（所有用户的启动项需要以管理员身份运行）：" + ex.Message;
            return ex.Message;
        }

        // 把一个值（数据与类型原样）从 from\fromSub 移到 to\toSub：先写目标，再删来源。
        static bool MoveValue(RegistryKey from, string fromSub, RegistryKey to, string toSub, string name, out string note)
        {
            // The source is opened writable because its value is deleted once it has been copied.
            using (RegistryKey src = from.OpenSubKey(fromSub, true))
            {
                object v = src == null ? null : src.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (v == null) { note = "找不到该值：" + fromSub + "\\" + name; return false; }
                RegistryValueKind kind = src.GetValueKind(name);
                using (RegistryKey dst = to.CreateSubKey(toSub))
                {
                    // An existing value at the destination is never overwritten; nothing is
                    // changed and false is returned.
                    if (dst.GetValue(name) != null) { note = "目标位置已有同名值：" + toSub + "\\" + name; return false; }
                    dst.SetValue(name, v, kind);
                    try { src.DeleteValue(name); }
                    catch { dst.DeleteValue(name, false); throw; }
                }
            }
            note = "";
            return true;
        }

        /// <summary>
        /// Enabled items suggested as 「可禁用」, and the memory (working sets) their programs use right now —
        /// what stopping them at the next boot gives back. Returns how many startup items there are in all.
        /// </summary>
        internal static int CountDisableable(out int disableable, out long bytes)
        {
            disableable = 0; bytes = 0;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<StartupItem> all = Load();
            foreach (StartupItem it in all)
            {
                if (!it.Enabled || it.Suggestion != "可禁用") continue;
                disableable++;
                // Names are file names without extension, matching Process.ProcessName. For
                // example, "C:\A\foo.exe /x" gives "foo".
                try { names.Add(Path.GetFileNameWithoutExtension(ExePath(it.Command))); } catch { }
            }
            // With no names to match, the process scan is skipped and bytes stays 0.
            if (names.Count == 0) return all.Count;
            foreach (Process p in Process.GetProcesses())
            {
                // Every running process with a matching name adds its working set, so several
                // instances add up. Processes that throw are skipped, and each Process is
                // disposed.
                try { if (names.Contains(p.ProcessName)) bytes += p.WorkingSet64; }
                catch { }
                finally { p.Dispose(); }
            }
            // The total counts all items, enabled and disabled, not just the ones counted as
            // disableable.
            return all.Count;
        }
    }

    /// <summary>One thing the program has put aside and can still restore.</summary>
    sealed class StatusRow { }

    // 程序放在一边、还能恢复的东西。目前就是被禁用的启动项。
    internal static class Backup
    {
        /// <summary>
        /// Loads the full startup list on every call and returns true at the first disabled item.
        /// </summary>
        internal static bool HasAny()
        {
            foreach (StartupItem it in StartupManager.Load())
                if (!it.Enabled) return true;
            return false;
        }

        /// <summary>
        /// Rows for the disabled startup items that can still be restored. A row is dropped when its item was
        /// put back by other means (the original value or file is there again) or its program no longer exists.
        /// </summary>
        internal static List<StatusRow> ReconcileState()
        {
            var rows = new List<StatusRow>();
            foreach (StartupItem it in StartupManager.Load())
            {
                if (it.Enabled) continue;
                bool restored = false;
                try
                {
                    // For registry items, the original hive and subkey are checked for the value
                    // name; a value present there means the item was restored outside this
                    // program.
                    if (it.Kind == "启动文件夹") restored = File.Exists(it.OrigPath);
                    else
                        using (RegistryKey k = (it.Hive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(it.SubKey))
                            restored = k != null && k.GetValue(it.ValueName) != null;
                }
                catch { }
                // One row is added for each disabled item that is neither restored nor pointing at
                // a vanished program.
                if (restored || StartupManager.Missing(it)) continue;
                rows.Add(new StatusRow());
            }
            return rows;
        }
    }
}
