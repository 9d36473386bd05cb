/*
 * Starts the program, with Main handling the command-line modes before any window is created: CLI,
 * install, uninstall, screenshot rendering, resume after upgrade and start in tray. It then keeps
 * one interactive instance per session with a named mutex and a named auto-reset event. A second
 * launch only sets the event, and the first instance's watcher thread brings its window back on
 * the UI thread. The mutex is taken in ClaimSingleInstance and released in Main's finally, both on
 * the main thread. AppIcon builds icons and logo bitmaps from embedded PNGs, loading them once and
 * falling back to a drawn square.
 */
using System;
using System.Diagnostics;
using System.Drawing;

namespace PcCleaner
{
    internal static class Program
    {
        /// <summary>
        /// The Local\ prefix scopes the name to the current logon session, so each session gets its
        /// own instance.
        /// </summary>
        private const string MutexName = @"Local\LORRONEX_PcCleaner_Mutex";
        private static System.Threading.Mutex _mutex;
        private const string ShowEventName = @"Local\LORRONEX_PcCleaner_Show";
        private static System.Threading.EventWaitHandle _showSignal;

        [STAThread]
        private static void Main(string[] args)
        {
            // Matched case-insensitively and handled before any WinForms setup; Cli.Run gets the
            // full argument array and its result becomes the exit code.
            if (args.Length >= 1 && args[0].ToLowerInvariant() == "--cli") { Environment.ExitCode = Cli.Run(args); return; }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length >= 1)
            {
                string mode = args[0].ToLowerInvariant();
                if (mode == "--install")
                {
                    // The second argument is taken as the install root unless it starts with a
                    // dash.
                    if (args.Length >= 2 && !args[1].StartsWith("-")) SelfInstall.CustomRoot = args[1];
                    Environment.ExitCode = SelfInstall.InstallFromCommandLine();
                    return;
                }
                // Unlike the other modes this only sets a flag and falls through to normal startup
                // and the single-instance check.
                if (mode == "--resume-clean") Runtime.ResumeClean = true;   // 升级重启后续做上次确认过的清理
                if (mode == "--uninstall") { SelfInstall.UninstallSilent(); return; }
            }
            // Compared case-sensitively and needs a path; the third argument picks the page.
            if (args.Length >= 2 && args[0] == "--shot")
            {
                // 测试/归档模式：渲染指定页面到 PNG 后退出
                RenderToFile(args[1], args.Length >= 3 ? args[2] : "");
                return;
            }

            // Recognised at any position, but only in this exact case.
            bool startHidden = Array.IndexOf(args, "--tray") >= 0;   // 开机自启时只缩到托盘，不弹窗

            // 单实例 + 显示信号：
            //   已在运行时，把一个具名事件置位，让主实例把窗口召回来（见 WatchShowSignal），
            //   然后第二个实例退出。
            if (!ClaimSingleInstance())
            {
                // The second instance only wakes the first one and exits, passing on no arguments.
                // A --resume-clean copy gets here only when the copy that elevated it has not
                // exited within the wait in ClaimSingleInstance.
                SignalExistingInstance();
                // Returns before the try/finally, so ReleaseSingleInstance never runs for a mutex
                // this process does not own.
                return;
            }
            try
            {
                try
                {
                    MainForm f = new MainForm(startHidden);
                    WatchShowSignal(f);
                    System.Windows.Forms.Application.Run(f);
                }
                catch (Exception ex)
                {
                    // Errors from building the form or from its message loop are shown here, and
                    // the finally still releases the mutex.
                    System.Windows.Forms.MessageBox.Show("程序运行出错：\r\n" + ex.ToString(),
                        "symeria", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
            finally
            {
                ReleaseSingleInstance();
            }
        }

        // ---------------- 单实例 ----------------

        /// <summary>返回 true 表示本进程是唯一实例（首次启动）；false 表示已经有一个在运行。</summary>
        private static bool ClaimSingleInstance()
        {
            try
            {
                bool createdNew;
                // Asks for initial ownership; createdNew false means the mutex already existed and
                // is not owned, except that a resume-clean copy waits up to 15 seconds and, if
                // WaitOne succeeds, owns it and carries on as primary.
                _mutex = new System.Threading.Mutex(true, MutexName, out createdNew);
                // The mutex is kept unreleased here on purpose; the caller exits immediately.
                // The elevated --resume-clean copy first waits for the copy that started it to exit.
                if (!createdNew && !(Runtime.ResumeClean && _mutex.WaitOne(15000))) return false;
                // 建好显示事件（自动复位：WaitOne 被触发一次就清零，避免重复召回窗口）。
                _showSignal = new System.Threading.EventWaitHandle(false,
                    System.Threading.EventResetMode.AutoReset, ShowEventName);
                // The event is created or opened only after the mutex is settled; this success
                // path is the only one that runs it.
                return true;
            }
            catch { return true; }   // 出问题宁可允许多开，也不要让程序根本打不开
        }

        /// <summary>告诉已在运行的主实例「有人想用你」—— 让它把窗口召回来。</summary>
        private static void SignalExistingInstance()
        {
            try
            {
                // OpenExisting throws when the primary has not created the event yet, and the
                // request is then lost.
                using (System.Threading.EventWaitHandle ev = System.Threading.EventWaitHandle.OpenExisting(ShowEventName))
                    ev.Set();
            }
            catch { /* 没拿到信号也没关系 */ }
        }

        /// <summary>主实例开一个后台线程等显示信号，收到就在 UI 线程召回窗口。</summary>
        private static void WatchShowSignal(MainForm f)
        {
            // Null when event creation failed inside ClaimSingleInstance, leaving nothing to
            // watch.
            if (_showSignal == null) return;
            new System.Threading.Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        _showSignal.WaitOne();  // 自动复位：阻塞直到被 Set
                        // If BeginInvoke throws because the form's handle is gone, the catch ends
                        // the thread.
                        if (f.IsDisposed) return;
                        f.BeginInvoke((Action)(() => f.ShowFromTray()));
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        private static void ReleaseSingleInstance()
        {
            // ReleaseMutex only works on the thread that acquired the mutex, which is why Main's
            // finally calls this; an exception, as when ownership was never taken, is swallowed.
            try { if (_mutex != null) { _mutex.ReleaseMutex(); _mutex.Dispose(); } }
            catch { }
        }

        private static void RenderToFile(string path, string mode)
        {
            // UI-thread exceptions are appended to path + ".error.txt", while a failure of the
            // whole render overwrites that file.
            Runtime.SelfTest = true;   // 截图测试模式
            System.Windows.Forms.Application.SetUnhandledExceptionMode(
                System.Windows.Forms.UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += (s, ea) =>
            {
                try { System.IO.File.AppendAllText(path + ".error.txt", "ThreadException: " + ea.Exception + "\r\n\r\n"); }
                catch { }
            };
            try
            {
                using (MainForm f = new MainForm(false))
                {
                    f.Show();
                    // The DoEvents calls and short sleeps let the form lay out and paint before
                    // and after the page switch.
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(500);
                    System.Windows.Forms.Application.DoEvents();
                    // An empty or unknown mode leaves the form on its initial page.
                    if (mode == "scan") f.ScanForTest();
                    else if (mode == "space") f.SpaceForTest();
                    else if (mode == "startup") f.StartupForTest();
                    else if (mode == "memory") f.MemoryForTest();
                    else if (mode == "health") f.HealthForTest();
                    else if (mode == "clean") f.CleanPageForTest();
                    else if (mode == "feedback") f.FeedbackForTest();
                    else if (mode == "hw") f.HardwareForTest();
                    else if (mode == "sensor") f.SensorForTest();
                    f.Refresh();
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(300);
                    System.Windows.Forms.Application.DoEvents();
                    // Captures the whole window at its current size and saves it as PNG to the
                    // given path.
                    using (Bitmap bmp = new Bitmap(f.Width, f.Height))
                    {
                        f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    f.Close();
                }
            }
            catch (Exception ex)
            {
                try { System.IO.File.WriteAllText(path + ".error.txt", ex.ToString()); } catch { }
            }
        }
    }

    /// <summary>
    /// 应用图标：从嵌入资源里的 PNG（LORRONEXLogo16 / LORRONEXLogo32 / LORRONEXLogo256 / LORRONEXLogoHeader）加载，
    /// 按需要的尺寸挑一张缩放成 Icon。资源缺失时退化为紫色圆角方块。
    /// </summary>
    internal static class AppIcon
    {
        private const string Res16 = "LORRONEXLogo16";
        private const string Res32 = "LORRONEXLogo32";
        private const string Res256 = "LORRONEXLogo256";
        private const string ResHeader = "LORRONEXLogoHeader";   // 顶栏专用

        /// <summary>
        /// Cached renders; each stays null when its resource is missing.
        /// </summary>
        private static Bitmap _b16, _b32, _b256, _bHeader;
        /// <summary>
        /// Set before loading so missing resources are not looked up again.
        /// </summary>
        private static bool _tried;

        /// <summary>
        /// The 64-pixel default is served from the 256 render.
        /// </summary>
        internal static Icon Create() { return Create(64); }

        /// <summary>
        /// 给窗口标题栏 / 任务栏 / 系统托盘要用的 Icon：挑最接近的原始渲染，
        /// 用高质量双三次插值等比缩放到目标尺寸。
        /// </summary>
        internal static Icon Create(int size)
        {
            // Sizes under 8 are raised to 8.
            if (size < 8) size = 8;
            Bitmap src = Pick(size);
            Bitmap bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // SourceCopy writes pixels and alpha directly instead of blending them over the
                // cleared background.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.Clear(Color.Transparent);
                if (src != null)
                {
                    // WrapMode = TileFlipXY —— 缩放时边缘不会被「延展」出条纹/接缝。
                    using (System.Drawing.Imaging.ImageAttributes wrapAttr = new System.Drawing.Imaging.ImageAttributes())
                    {
                        wrapAttr.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                        g.DrawImage(src, new Rectangle(0, 0, size, size), 0, 0, src.Width, src.Height,
                            GraphicsUnit.Pixel, wrapAttr);
                    }
                }
                else
                {
                    // Example: size 32 fills a 30×30 square at (1,1) with corner radius 5; size 8
                    // gets the minimum radius of 2.
                    using (SolidBrush sb = new SolidBrush(Brand.Purple))
                        PaintKit.FillRound(g, sb, new Rectangle(1, 1, size - 2, size - 2), Math.Max(2, size / 6));
                }
            }

            // The native handle from GetHicon is destroyed in finally and the clone returned, so
            // the caller owns only the returned Icon.
            IntPtr hIcon = bmp.GetHicon();
            try
            {
                using (Icon ico = Icon.FromHandle(hIcon))
                    return (Icon)ico.Clone();
            }
            finally
            {
                Native.DestroyIcon(hIcon);
                bmp.Dispose();
            }
        }

        /// <summary>给界面用的 Logo 原图：优先顶栏专用版，其次按尺寸从大到小。</summary>
        internal static Bitmap LogoSource()
        {
            EnsureLoaded();
            // Null when no logo resource loaded.
            return _bHeader ?? _b256 ?? _b32 ?? _b16;
        }

        /// <summary>按目标尺寸挑一张「最接近、又不至于被放得太糊」的原始渲染：
        /// ≤16 用 16 位图，17-32 用 32 位图，>32 用 256 位图。</summary>
        private static Bitmap Pick(int size)
        {
            EnsureLoaded();
            // Example: size 24 takes the 32 render, then 256, and only then 16.
            if (size <= 16) return _b16 ?? _b32 ?? _b256;
            if (size <= 32) return _b32 ?? _b256 ?? _b16;
            return _b256 ?? _b32 ?? _b16;
        }

        private static void EnsureLoaded()
        {
            if (_tried) return;
            _tried = true;
            _b16 = LoadPng(Res16);
            _b32 = LoadPng(Res32);
            _b256 = LoadPng(Res256);
            _bHeader = LoadPng(ResHeader);
        }

        /// <summary>把嵌入资源里的 PNG 读成 Bitmap。</summary>
        private static Bitmap LoadPng(string resName)
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // An unknown resource name gives a null stream and therefore a null bitmap.
                using (var s = asm.GetManifestResourceStream(resName))
                {
                    if (s == null) return null;
                    byte[] bytes = new byte[s.Length];
                    int read = 0;
                    // Read may return fewer bytes than asked, hence the loop; a zero read stops
                    // early.
                    while (read < bytes.Length)
                    {
                        int n = s.Read(bytes, read, bytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    // MemoryStream 必须比返回的 Bitmap 活得久（Bitmap 构造函数要求流可读）
                    var ms = new System.IO.MemoryStream(bytes);
                    return new Bitmap(ms);
                }
            }
            catch (Exception ex)
            {
                Trace.Write("AppIcon 资源加载失败 " + resName + ": " + ex.Message);
                return null;
            }
        }
    }
}
