/*
 * Installs the running program into a local folder, and later removes everything the install
 * created. InstallDir picks the folder, in order: an explicit --install root, the InstallLocation
 * recorded in the HKCU uninstall entry, Program Files when running as administrator, or the user's
 * LocalAppData\Programs. Installing copies the files, makes desktop and Start-menu shortcuts
 * through the late-bound WScript.Shell COM object, and writes the uninstall entry. That entry's
 * UninstallString runs the installed exe with --uninstall. Uninstalling disables autostart,
 * deletes the shortcuts found by FindShortcuts and removes the entry. It then deletes the folder,
 * either directly or through a delayed cmd when the running exe sits inside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PcCleaner
{
    // 把绿色版装到本机：复制程序、建桌面和开始菜单快捷方式、在「应用和功能」里登记卸载项（HKCU，不需要管理员）。
    // 卸载（--uninstall）把这些全部撤掉，开机自启的计划任务也一起删。
    internal static class SelfInstall
    {
        /// <summary>Install root given as <c>--install &lt;root&gt;</c>; the program goes to &lt;root&gt;\symeria.</summary>
        internal static string CustomRoot;

        /// <summary>
        /// The file name the program gets in the install folder; shortcuts and the uninstall entry
        /// point at this name.
        /// </summary>
        internal const string ExeName = "symeria.exe";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\symeria";

        /// <summary>
        /// CustomRoot\symeria when given; else where the uninstall entry says it was installed; else Program Files\symeria
        /// (as administrator) or %LOCALAPPDATA%\Programs\symeria.
        /// </summary>
        static string InstallDir
        {
            get
            {
                // An explicit root wins even over a recorded InstallLocation, so --install <root>
                // can place a new copy somewhere else.
                if (!string.IsNullOrEmpty(CustomRoot)) return Path.Combine(CustomRoot, "symeria");
                string loc = RegValue("InstallLocation");
                if (!string.IsNullOrEmpty(loc)) return loc;
                string root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // Program Files is used only with administrator rights. An empty special-folder
                // path also falls back to LocalAppData\Programs.
                if (root == "" || !Util.IsAdmin()) root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
                return Path.Combine(root, "symeria");
            }
        }

        internal static string InstalledExe { get { return Path.Combine(InstallDir, ExeName); } }

        internal static bool IsInstalled { get { return File.Exists(InstalledExe); } }

        /// <summary>
        /// Only the UninstallString value is checked, not whether the exe still exists; IsInstalled
        /// covers that.
        /// </summary>
        internal static bool IsRegistered { get { return !string.IsNullOrEmpty(RegValue("UninstallString")); } }

        /// <summary>
        /// Returns null when the key or value is absent, when the value is not a string, or when
        /// reading throws.
        /// </summary>
        static string RegValue(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    return k == null ? null : k.GetValue(name) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reports go both to the trace and to the console, because these paths run from the
        /// command line.
        /// </summary>
        static void Say(string s) { Trace.Write("安装: " + s); Console.WriteLine(s); }

        /// <summary>--install: copy, shortcuts, uninstall entry. 0 when the program was copied and registered.</summary>
        internal static int InstallFromCommandLine()
        {
            try
            {
                string src = Application.ExecutablePath;
                string srcDir = Path.GetDirectoryName(src);
                string dir = InstallDir;
                string exe = Path.Combine(dir, ExeName);
                Directory.CreateDirectory(dir);
                // The exe, its .config and the DLLs beside it; not the rest of the folder it runs from (often Downloads).
                if (!string.Equals(Path.GetFullPath(srcDir).TrimEnd('\\', '/'), Path.GetFullPath(dir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(src, exe, true);
                    if (File.Exists(src + ".config")) File.Copy(src + ".config", exe + ".config", true);
                    // Only DLLs directly beside the exe are copied, not those in subfolders.
                    foreach (string dll in Directory.GetFiles(srcDir, "*.dll"))
                        File.Copy(dll, Path.Combine(dir, Path.GetFileName(dll)), true);
                }
                Say("已复制到：" + dir);

                // Shortcuts go to the current user's desktop and Start-menu Programs folder. A
                // failed shortcut is only reported and does not fail the install.
                foreach (string folder in new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
                {
                    if (folder == "") continue;
                    string note;
                    MakeShortcut(Path.Combine(folder, "symeria.lnk"), exe, out note);
                    Say(note);
                }

                // CreateSubKey opens an existing entry as well, so reinstalling overwrites the
                // same values. TrimStart turns a version text like "v1.2" into "1.2".
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    k.SetValue("DisplayName", "symeria");
                    k.SetValue("DisplayVersion", AppInfo.VersionText.TrimStart('v'));
                    k.SetValue("Publisher", "evrarex");
                    k.SetValue("DisplayIcon", exe);
                    k.SetValue("InstallLocation", dir);
                    // The exe path is quoted so that an install folder with spaces still parses as
                    // one argument.
                    k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
                Say("已登记卸载项：HKCU\\" + UninstallKey);
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure returns 1. Files already copied or shortcuts already made are left
                // in place.
                Say("安装失败：" + ex.Message);
                return 1;
            }
        }

        /// <summary>A .lnk through WScript.Shell; where that COM object is not available nothing is made.</summary>
        static bool MakeShortcut(string lnk, string target, out string note)
        {
            try
            {
                // The COM object is bound late by ProgID, so every member below is reached through
                // InvokeMember and no interop assembly is needed.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) { note = "本机没有 WScript.Shell，跳过快捷方式：" + lnk; return false; }
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
                // ",0" selects the first icon resource in the exe.
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { AppInfo.Title });
                // The shortcut file is written only by Save; the property sets before it change
                // nothing on disk.
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                note = "已创建快捷方式：" + lnk;
                return true;
            }
            catch (Exception ex) { note = "跳过快捷方式 " + lnk + "：" + ex.Message; return false; }
        }

        /// <summary>--uninstall: autostart task, shortcuts, uninstall entry and the installed folder.</summary>
        internal static void UninstallSilent()
        {
            string note;
            // The note from disabling autostart is not used; uninstall continues whatever it says.
            AutoStart.Disable(out note);
            // FindShortcuts also searches the all-users and startup folders, so the uninstall
            // removes more shortcut locations than the install creates.
            foreach (string lnk in MainForm.FindShortcuts())
            {
                try { File.Delete(lnk); Trace.Write("卸载: 已删除快捷方式 " + lnk); }
                catch (Exception ex) { Trace.Write("卸载: 删除快捷方式失败 " + lnk + ": " + ex.Message); }
            }
            // Read before the entry that names it is removed.
            string dir = InstallDir;
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch (Exception ex) { Trace.Write("卸载: 删除卸载项失败: " + ex.Message); }
            // Once the entry is deleted, InstallDir could resolve elsewhere, so the value read
            // above is the one used.
            if (!Directory.Exists(dir)) return;
            string running = Path.GetDirectoryName(Application.ExecutablePath) ?? "";
            // A separator is appended to both sides so a sibling folder does not match by prefix.
            // For example, "C:\P\app2\" does not start with "C:\P\app\", but "C:\P\app\bin\" does.
            bool inside = (running.TrimEnd('\\', '/') + "\\").StartsWith(dir.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase);
            // Off the NT platform, the code falls through to direct deletion even when running
            // from inside the folder.
            if (inside && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // The running exe cannot delete its own folder: cmd waits 3 seconds for this process to exit, then removes it.
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + dir + "\"");
                // Cmd's working directory is set to the temp folder so that the cmd process itself
                // does not hold the folder being removed.
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WorkingDirectory = Path.GetTempPath();
                try { Process.Start(psi); Trace.Write("卸载: 退出后删除 " + dir); } catch (Exception ex) { Trace.Write("卸载: 安排删除失败: " + ex.Message); }
                return;
            }
            // Files are deleted one at a time first so that each one that cannot be removed is
            // logged. Directory.Delete then takes what is left, including the subfolders.
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                try { File.Delete(f); } catch (Exception ex) { Trace.Write("卸载: 删不掉 " + f + ": " + ex.Message); }
            }
            try { Directory.Delete(dir, true); Trace.Write("卸载: 已删除 " + dir); } catch (Exception ex) { Trace.Write("卸载: 目录未删净 " + dir + ": " + ex.Message); }
        }
    }

    internal sealed partial class MainForm
    {
        /// <summary>The program's own shortcuts (symeria.lnk) on the desktop, in the start menu and in the startup folders.</summary>
        internal static List<string> FindShortcuts()
        {
            // Collects the shortcuts that exist in the six folders. Empty folder paths are
            // skipped, and a path is added once even if two special folders resolve to the same
            // place.
            var found = new List<string>();
            foreach (string folder in new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                StartupManager.UserStartupDir,
                StartupManager.CommonStartupDir })
            {
                if (folder == "") continue;
                string lnk = Path.Combine(folder, "symeria.lnk");
                if (File.Exists(lnk) && !found.Contains(lnk)) found.Add(lnk);
            }
            return found;
        }
    }
}
