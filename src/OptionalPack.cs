/*
 * Manages an optional hardware-monitor component that is downloaded from the configured server
 * instead of being shipped with the program. In Install, Download streams the zip to the temp
 * folder while reporting 0–82 percent, and the file's SHA-256 must match Sha256 before the install
 * directory is wiped and the archive extracted. EnsureRunning then starts the executable unless
 * the no-launch variable is set. EnsureRunning and LaunchWithSize treat any process with the
 * component's name as the running instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace PcCleaner
{
    /// <summary>
    /// 「可选功能包」：检测 CPU/显卡/风扇温度依赖开源的 LibreHardwareMonitor。
    /// 它不编进主程序，而是做成可选的独立组件：需要时再下载、校验、解压到数据目录并单独运行。
    /// </summary>
    internal static class OptionalPack
    {
        /// <summary>官网（Online.BaseUrl，可由 settings.ini 的 server= 改指）上的组件包。</summary>
        internal static string Url { get { return Online.BaseUrl + "/static/downloads/LibreHardwareMonitor.zip"; } }
        /// <summary>
        /// Expected digest in uppercase hex, compared case-insensitively with the hash of the whole
        /// downloaded file.
        /// </summary>
        internal const string Sha256 = "086D9F1B5A99E643EDC2CFAAAC16051685B551E4C5AC0B32A57C58C0E529C001";
        internal const string DisplayName = "核心温度组件（LibreHardwareMonitor，开源 MPL-2.0）";

        /// <summary>
        /// Install deletes and recreates this directory, so anything else stored in it is lost.
        /// </summary>
        internal static string Dir { get { return Path.Combine(Config.DataDir, "lhm"); } }
        internal static string ExePath { get { return Path.Combine(Dir, "LibreHardwareMonitor.exe"); } }
        /// <summary>
        /// Only the executable's presence is checked.
        /// </summary>
        internal static bool IsInstalled { get { try { return File.Exists(ExePath); } catch { return false; } } }

        /// <summary>打开独立运行的 LHM（不打开就读不到温度）。已有实例则直接返回成功。</summary>
        internal static bool EnsureRunning(out string msg)
        {
            msg = "";
            try
            {
                if (!IsInstalled) { msg = "未安装"; return false; }
                Process[] running = Process.GetProcessesByName("LibreHardwareMonitor");
                // Returns on the first match, so any process with this name, from any path, counts
                // as running.
                foreach (Process p in running) { msg = "已在运行"; return true; }
                ProcessStartInfo psi = new ProcessStartInfo(ExePath) { WorkingDirectory = Dir, UseShellExecute = true };
                Process.Start(psi);
                msg = "已启动";
                return true;
            }
            catch (Exception ex) { msg = "启动失败：" + ex.Message; return false; }
        }

        /// <summary>
        /// 启动 LHM 并把主窗口尺寸改掉：启动之后拿到它的主窗口句柄，用 SetWindowPos 改尺寸。
        /// 找不到窗口时退化为普通启动，不算失败。
        /// </summary>
        internal static bool LaunchWithSize(int width, int height, out string msg)
        {
            msg = "";
            try
            {
                if (!IsInstalled) { msg = "未安装"; return false; }
                bool running = false;
                foreach (Process p0 in Process.GetProcessesByName("LibreHardwareMonitor")) { running = true; break; }
                if (!running)
                    Process.Start(new ProcessStartInfo(ExePath) { WorkingDirectory = Dir, UseShellExecute = true });
                // 等主窗口句柄出现（最多约 8 秒）。UseShellExecute 会把真正的启动转交给别的进程，
                // 所以 Process.Start 返回的对象句柄常常是 0，只能按进程名反查。
                for (int i = 0; i < 20; i++)
                {
                    // Twenty polls of 400 ms give the roughly 8-second wait; even an already
                    // running instance is resized only after the first sleep.
                    System.Threading.Thread.Sleep(400);
                    foreach (Process p in Process.GetProcessesByName("LibreHardwareMonitor"))
                    {
                        if (p.MainWindowHandle == IntPtr.Zero) continue;
                        // Example: 1920×1080 is capped to 1600×1000, while 800×600 is kept.
                        int w = Math.Min(width, 1600), h = Math.Min(height, 1000);
                        // SWP_NOMOVE | SWP_NOZORDER | SWP_SHOWWINDOW
                        Native.SetWindowPos(p.MainWindowHandle, IntPtr.Zero, 0, 0, w, h,
                            0x0002 | 0x0004 | 0x0040);
                        msg = "已打开并调整到 " + w + "×" + h; return true;
                    }
                }
                msg = "已启动（没拿到窗口句柄，尺寸未调整）";
                // No window still counts as success because the process was started or already
                // running.
                return true;
            }
            catch (Exception ex) { msg = "启动失败：" + ex.Message; return false; }
        }

        /// <summary>
        /// 下载并安装。progress(percent, text) —— percent 0-100。
        /// 下载到 %TEMP%，SHA256 校验通过后才解压。
        /// </summary>
        internal static bool Install(Action<int, string> progress, out string error)
        {
            error = "";
            string zip = null;
            try
            {
                Directory.CreateDirectory(Config.DataDir);
                // Ticks give each attempt its own temp file; the finally block deletes it on every
                // outcome.
                zip = Path.Combine(Path.GetTempPath(), "lorronex-lhm-" + DateTime.Now.Ticks + ".zip");
                if (progress != null) progress(0, "正在下载 " + DisplayName + " ...");
                if (!Download(zip, progress, out error)) return false;

                // After the download's 0–82, progress moves in fixed steps: 88 verify, 92 extract,
                // 96 launch, 100 ready.
                if (progress != null) progress(88, "正在校验文件完整性 ...");
                string actual;
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(zip))
                { actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", ""); }
                // A mismatch returns before Dir is touched, so an existing installation stays
                // intact.
                if (!string.Equals(actual, Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    error = "校验失败（文件可能不完整）：期望 " + Sha256.Substring(0, 12) + "…，实际 " + actual.Substring(0, 12) + "…";
                    return false;
                }

                if (progress != null) progress(92, "正在解压 ...");
                // ExtractToDirectory throws when a file it would write already exists, hence the
                // wipe; a failed delete is ignored here.
                try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); } catch { }
                Directory.CreateDirectory(Dir);
                System.IO.Compression.ZipFile.ExtractToDirectory(zip, Dir);
                if (!File.Exists(ExePath))
                {
                    error = "解压后没有找到 LibreHardwareMonitor.exe";
                    return false;
                }
                // Setting LORRONEX_NO_LAUNCH=1 skips starting the component, e.g. for unattended
                // runs.
                if (Environment.GetEnvironmentVariable("LORRONEX_NO_LAUNCH") != "1")
                {
                    if (progress != null) progress(96, "正在启动组件 ...");
                    // The start result is discarded, so a launch failure does not fail the
                    // install.
                    string m; EnsureRunning(out m);
                }
                // The 3.5-second sleep after this blocks the caller, even when launching was
                // skipped.
                if (progress != null) progress(100, "组件已就绪，正在读取温度 ...");
                // 给 LHM 一点时间把传感器初始化完。
                System.Threading.Thread.Sleep(3500);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
            finally { try { if (zip != null && File.Exists(zip)) File.Delete(zip); } catch { } }
        }

        private static bool Download(string dest, Action<int, string> progress, out string error)
        {
            error = "";
            try
            {
                // Sets the protocols directly, not through Online.PrepareTls.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
                catch { }
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Url);
                r.UserAgent = Online.UserAgent;
                // 30 seconds to get the response, 60 seconds for each read or write.
                r.Timeout = 30000; r.ReadWriteTimeout = 60000;
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                {
                    // ContentLength is -1 when the server sends no length; then no progress is
                    // reported until step 88.
                    long total = resp.ContentLength;
                    using (Stream src = resp.GetResponseStream())
                    using (FileStream dst = File.Create(dest))
                    {
                        byte[] buf = new byte[65536];
                        long done = 0; int n; int lastPct = -1;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            dst.Write(buf, 0, n);
                            done += n;
                            if (total > 0 && progress != null)
                            {
                                // Example: 5 MB of 10 MB gives 5*82/10 = 41; reports fire only
                                // when this integer changes, and the MB figures are truncated.
                                int pct = (int)(done * 82 / total);
                                if (pct != lastPct)
                                {
                                    lastPct = pct;
                                    progress(pct, "正在下载 " + DisplayName + " ... " + done / 1024 / 1024 + " / " + total / 1024 / 1024 + " MB");
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // A partly written file is deleted by Install's finally block.
                error = "下载失败：" + ex.Message + "（可以手动安装，或稍后重试）";
                return false;
            }
        }
    }
}
