/*
 * Covers the window's outer life: the footer strip, the tray icon and its menu, the auto-start
 * toggle, the one-time install offer, and closing. Closing is steered by three flags.
 * trayAvailable comes from adding the icon, exitOnClose from the menu check, and reallyExit is set
 * by the menu's exit item and by self-uninstall. A user close with a working tray and neither exit
 * flag set is cancelled, and the window hides instead. Any other close goes through, and
 * OnFormClosed then stops the live timer and disposes the tray icon.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PcCleaner
{
    // ---------------------------------------------------------------------
    // 页脚、托盘、开机自启、首次安装询问、关闭到托盘
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Footer with a left label and a version label.
        /// </summary>
        private Control BuildFooter()
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Fill;
            p.Margin = new Padding(0);
            p.BackColor = Brand.Bg;
            Label left = new Label();
            left.Text = "云南银澜商业管理有限公司　·　fenmelin HYPERNOVA 极超星系列";
            left.Font = Util.PickFont(8f, FontStyle.Regular);
            left.ForeColor = Brand.MutedLight;
            left.AutoSize = true;
            left.Location = new Point(22, 7);
            p.Controls.Add(left);
            Label right = new Label();
            right.Text = "symeria " + AppInfo.VersionText;
            right.Font = Util.PickFont(8f, FontStyle.Regular);
            right.ForeColor = Brand.MutedLight;
            right.AutoSize = true;
            p.Controls.Add(right);
            // Recomputed on each resize so the version label stays 22 pixels from the panel's
            // right edge.
            p.Resize += delegate { right.Location = new Point(p.Width - right.Width - 22, 7); };
            return p;
        }

        private void SetUpTray()
        {
            trayMenu = new ContextMenuStrip();
            trayMenu.Font = Util.PickFont(9f, FontStyle.Regular);
            trayMenu.Items.Add("打开 symeria", null, delegate { ShowFromTray(); });
            trayMenu.Items.Add("立即加速", null, delegate { DoBoost(true); });
            trayMenu.Items.Add(new ToolStripSeparator());
            miAutoStart = new ToolStripMenuItem("开机自动启动");
            miAutoStart.Click += delegate { ToggleAutoStart(); };
            trayMenu.Items.Add(miAutoStart);
            miCloseMode = new ToolStripMenuItem("关闭窗口时直接退出");
            miCloseMode.CheckOnClick = true;
            // CheckOnClick toggles the check by itself; this only mirrors the check into
            // exitOnClose, which OnFormClosing reads.
            miCloseMode.CheckedChanged += delegate { exitOnClose = miCloseMode.Checked; };
            trayMenu.Items.Add(miCloseMode);
            trayMenu.Items.Add("问题反馈", null, delegate { ShowFeedbackTab(); });
            trayMenu.Items.Add("一键卸载 / 清理自身 ...", null, delegate { DoSelfUninstall(); });
            trayMenu.Items.Add(new ToolStripSeparator());
            // reallyExit makes OnFormClosing let this Close through instead of hiding.
            trayMenu.Items.Add("退出", null, delegate { reallyExit = true; Close(); });

            // If icon creation throws, trayIcon keeps its earlier value and adding the tray still
            // goes ahead.
            try { trayIcon = AppIcon.Create(SystemInformation.SmallIconSize.Width); } catch { }
            tray = new TrayIcon();
            tray.DoubleClick += delegate { ShowFromTray(); };
            tray.RightClick += delegate { trayMenu.Show(Cursor.Position); };
            // Only a successful add makes the close button hide to the tray; otherwise closing
            // exits.
            trayAvailable = tray.Add(trayIcon, AppInfo.Title);
            _lastTip = AppInfo.Title;
            Trace.Write("SetUpTray: 托盘可用=" + trayAvailable + " 错误码=" + tray.LastError);
        }

        /// <summary>在后台查一次计划任务，把结果反映到托盘菜单的勾选上。</summary>
        private void InitAutoStart()
        {
            // The query runs off the UI thread, and any failure reads as off.
            new Thread(() =>
            {
                bool on = false;
                try { on = AutoStart.IsEnabled(); } catch { }
                // The menu item may not exist yet, hence the null check on the UI thread.
                try { BeginInvoke((Action)(() => { if (miAutoStart != null) miAutoStart.Checked = on; })); } catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Acts on the current check, then re-reads the real state instead of flipping the check,
        /// so a change that didn't take effect leaves the menu truthful.
        /// </summary>
        private void ToggleAutoStart()
        {
            string note;
            if (miAutoStart.Checked) AutoStart.Disable(out note);
            else AutoStart.Enable(Application.ExecutablePath, out note);
            miAutoStart.Checked = AutoStart.IsEnabled();
            Log("开机自动启动：" + (miAutoStart.Checked ? "已开启" : "已关闭") + (string.IsNullOrEmpty(note) ? "" : "（" + note + "）"));
        }

        /// <summary>
        /// Hides the window to the tray. The hint balloon is shown once, the first time the user
        /// closes the window; a start in the tray (first) stays quiet.
        /// </summary>
        private void HideToTray(bool first)
        {
            Hide();
            Trace.Write("HideToTray: first=" + first);
            // first is true for a start that goes straight to the tray; only later user closes can
            // show the balloon, and only once per run.
            if (!first && !trayHintShown)
            {
                trayHintShown = true;
                ShowBalloon("symeria 仍在后台运行", "双击托盘图标打开，右键可退出或设置「关闭窗口时直接退出」。");
            }
        }

        internal void ShowFromTray()
        {
            // 开机自启时窗口不在任务栏；只在需要时改，改它会重建窗口句柄
            if (!ShowInTaskbar) ShowInTaskbar = true;
            // Show, restore from minimized, then Activate and BringToFront, so a hidden or
            // minimized window comes up in front.
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        private void DoSelfUninstall()
        {
            string msg = "将清理 symeria 在本机留下的安装痕迹：\r\n\r\n· 开机自启（计划任务 symeria）\r\n· 桌面 / 开始菜单快捷方式\r\n· 安装目录与「应用和功能」里的卸载登记\r\n\r\n完成后程序会退出。确定继续吗？";
            // Brings the window up first so the confirmation has a visible owner.
            ShowFromTray();
            if (MessageBox.Show(this, msg, "一键卸载 / 清理自身", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            Log("开始清理自身 ...");
            // Runs synchronously on the UI thread before the form closes.
            SelfInstall.UninstallSilent();
            // Set before Close so that OnFormClosing doesn't turn the exit into hiding.
            reallyExit = true;
            Close();
        }

        /// <summary>首次运行时问一次是否安装到本机；自检模式和已安装时不问。</summary>
        private void MaybeOfferInstall()
        {
            // The flag is stored before asking, so declining or a failed install still counts as
            // asked.
            if (Runtime.SelfTest || Config.GetFlag(InstallPromptKey) || SelfInstall.IsInstalled) return;
            Config.SetFlag(InstallPromptKey, true);
            string msg = "要把 symeria 安装到本机吗？\r\n\r\n安装后会创建桌面和开始菜单快捷方式，并可在「应用和功能」里卸载。\r\n不安装也能照常使用（只问这一次）。";
            if (MessageBox.Show(this, msg, "安装到本机", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            int code = SelfInstall.InstallFromCommandLine();
            // Code 0 is logged as success with the installed path; any other value is logged as
            // not completed.
            Log(code == 0 ? "已安装到本机：" + SelfInstall.InstalledExe : "安装未完成（代码 " + code + "）");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 有托盘时，点 × 只是藏到托盘；托盘「退出」或勾选了「关闭窗口时直接退出」才真正退出。
            if (trayAvailable && !reallyExit && !exitOnClose && e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling keeps the form and its tray icon alive.
                e.Cancel = true;
                HideToTray(false);
                return;
            }
            // Any other close reason, such as Windows shutting down, proceeds normally.
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (liveTimer != null) liveTimer.Stop();
            // The field is cleared after disposal so nothing touches the disposed icon afterwards.
            if (tray != null) { tray.Dispose(); tray = null; }
            base.OnFormClosed(e);
        }
    }
}
