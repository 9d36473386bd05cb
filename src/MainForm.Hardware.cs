/*
 * Builds and drives the hardware tab: a button bar, a health card with a battery trend chart, and
 * a grouped list of hardware items. LoadHardware collects items on a worker thread and fills the
 * list through BeginInvoke. On success it starts a second worker that builds a profile, records
 * battery health and detects changes, and then ApplyHealth scores the result on the UI thread.
 * BuildHardwarePage must run first, because LoadHardware and ApplyHealth return early while the
 * list and score label fields are still null. Sensor access goes through ShowSensorConsent, which
 * asks once, stores a flag and installs the optional pack behind a progress dialog when its
 * library file is absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using System.IO.Compression;

namespace PcCleaner
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns true at once when the consent flag is already stored, so the dialog and the
        /// install check run only until consent is saved.
        /// </summary>
        private bool ShowSensorConsent(bool interactive)
        {
            if (Config.GetFlag("sensors_consent")) { return true; }
            string hint =
                "「传感器」需要读取 CPU/主板/显卡的温度与风扇转速，这会用到开源的\n" +
                "LibreHardwareMonitor（MPL-2.0）：\n\n" +
                "· 它需要加载一个内核驱动来读 CPU 硬件寄存器（这是读核心温度的唯一办法）；\n" +
                "· 只在本机读取，**不联网、不上传**；\n" +
                "· 库文件随程序提供，同意后解压到：\n   " + OptionalPack.Dir + "\n" +
                "· 不同意也没关系：其它功能（清理/加速/硬件参数）完全不受影响。\n\n" +
                "是否启用？";
            // A non-interactive caller gets false without any dialog and without the stored flag
            // changing, so background callers never prompt the user.
            if (!interactive) { return false; }
            if (MessageBox.Show(this, hint, "启用传感器（需要授权）", MessageBoxButtons.YesNo, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            {
                // Declining saves nothing, so the next interactive call asks again.
                SetStatus("已取消启用传感器");
                return false;
            }
            // Consent is saved before the install runs. A failed or cancelled install takes it
            // back and returns false, so the next call asks and installs again.
            Config.SetFlag("sensors_consent", true);
            Log("已授权启用传感器（LibreHardwareMonitor，MPL-2.0）");
            // 组件是插件：没装就安装
            string dll = Path.Combine(OptionalPack.Dir, "LibreHardwareMonitorLib.dll");
            // The install runs only when the library file is missing; if the file is already
            // there, consent alone is enough. InstallPackWithProgress shows its own failure
            // message, so this path only resets the flag.
            if (!File.Exists(dll) && !InstallPackWithProgress()) { Config.SetFlag("sensors_consent", false); return false; }
            return true;
        }
        // ---------- 硬件参数页：本地读取，不上传 ----------
        private void BuildHardwarePage(TabPage page)
        {
            // Three stacked rows: a fixed 70 px button bar, a fixed 168 px health card, and the
            // list, which takes whatever height is left.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 3;
            root.BackColor = Brand.Bg;
            root.Margin = new Padding(0);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));   // 1 按钮栏
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 168));  // 2 健康概览
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // 3 列表
            page.Controls.Add(root);

            // 1) 按钮栏
            Panel bar = new Panel();
            bar.Dock = DockStyle.Fill;
            bar.Margin = new Padding(0);
            bar.BackColor = Brand.Card;
            // Draws hairlines along the top and bottom edges. The bottom line uses Height - 1 so
            // it stays inside the client area.
            bar.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Brand.Line))
                {
                    e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0);
                    e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
                }
            };
            // A field rather than a local, because LoadHardware rewrites this text before and
            // after each collection.
            lblHwStatus = new Label();
            lblHwStatus.Font = Util.PickFont(9, FontStyle.Regular);
            lblHwStatus.ForeColor = Brand.InMuted;
            lblHwStatus.AutoEllipsis = true;
            lblHwStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblHwStatus.Location = new Point(14, 8);
            lblHwStatus.Size = new Size(700, 22);
            lblHwStatus.Text = "本机硬件参数（全部本地读取，不上传）；换硬件后点「重新检测」";
            bar.Controls.Add(lblHwStatus);

            GradientButton btnRedetect = MakeSolidButton("重新检测", 9, FontStyle.Regular);
            btnRedetect.Size = new Size(92, 34);
            GradientButton btnCopy = MakeSolidButton("复制信息", 9, FontStyle.Regular);
            btnCopy.Size = new Size(92, 34);
            GradientButton btnReport = MakeSolidButton("生成报告", 9, FontStyle.Regular);
            btnReport.Size = new Size(92, 34);
            GradientButton btnSensor = MakeSolidButton("授权传感器", 9, FontStyle.Regular);
            btnSensor.Size = new Size(104, 34);
            btnSensor.Click += delegate
            {
                if (ShowSensorConsent(true))
                {
                    LoadHardware();
                    // The exception is swallowed so a different tab count does not break the button.
                    try { tabs.SelectedIndex = TAB_SENSOR; LoadSensors(); } catch { }
                }
            };
            // Buttons are laid out right to left in this array order, so btnReport ends up
            // rightmost and btnSensor leftmost.
            GradientButton[] btns = { btnReport, btnCopy, btnRedetect, btnSensor };
            // This first placement uses the bar's width before docking has sized it, and the
            // Resize handler below repeats the same layout once the real width is known. With a
            // 600 px bar the report button lands at x=494, copy at 394, redetect at 294 and the
            // sensor button at 182, with 8 px gaps.
            int by = 30;
            int rx = bar.Width - 14;
            for (int i = 0; i < btns.Length; i++)
            {
                rx -= btns[i].Width;
                btns[i].Location = new Point(rx, by);
                rx -= 8;
            }
            bar.Resize += delegate
            {
                int x = bar.Width - 14;
                for (int i = 0; i < btns.Length; i++)
                {
                    x -= btns[i].Width;
                    btns[i].Location = new Point(x, by);
                    x -= 8;
                }
                // The status label shrinks with the bar but never goes below 260 px; a 900 px bar
                // gives it 580 px.
                lblHwStatus.Width = Math.Max(260, bar.Width - 320);
            };

            // Redetect reruns the whole asynchronous load, and a click during a running load is
            // ignored through hwBusy.
            btnRedetect.Click += delegate { LoadHardware(); };
            btnCopy.Click += delegate { CopyHardware(); };
            btnReport.Click += delegate { SaveHardwareReport(); };

            bar.Controls.Add(lblHwStatus);
            bar.Controls.Add(btnRedetect);
            bar.Controls.Add(btnCopy);
            bar.Controls.Add(btnReport);
            bar.Controls.Add(btnSensor);
            root.Controls.Add(bar, 0, 0);

            // 2) 本机健康评估（概览卡）：评分 + 待办 + 建议
            Panel pnlHealth = new Panel();
            pnlHealth.Dock = DockStyle.Fill;
            pnlHealth.Margin = new Padding(14, 8, 14, 0);
            pnlHealth.BackColor = Brand.Card;
            // Draws a rounded border with radius 12, inset by one pixel so the right and bottom
            // strokes are not clipped.
            pnlHealth.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Brand.Line))
                using (GraphicsPath p = PaintKit.Round(new Rectangle(0, 0, pnlHealth.Width - 1, pnlHealth.Height - 1), 12))
                    e.Graphics.DrawPath(pen, p);
            };

            // Shows a dash until ApplyHealth replaces it after the first successful load.
            lblHwScore = new Label();
            lblHwScore.Text = "—";
            lblHwScore.Font = Util.PickFont(26, FontStyle.Bold);
            lblHwScore.ForeColor = Brand.GreenDark;
            lblHwScore.AutoSize = true;
            lblHwScore.Location = new Point(20, 14);
            pnlHealth.Controls.Add(lblHwScore);

            lblHwGrade = new Label();
            lblHwGrade.Text = "正在评估 ...";
            lblHwGrade.Font = Util.PickFont(9.5f, FontStyle.Regular);
            lblHwGrade.ForeColor = Brand.InMuted;
            lblHwGrade.AutoSize = true;
            lblHwGrade.Location = new Point(22, 74);
            pnlHealth.Controls.Add(lblHwGrade);

            lblHwTodos = new Label();
            lblHwTodos.Text = "";
            lblHwTodos.Font = Util.PickFont(9, FontStyle.Regular);
            lblHwTodos.ForeColor = Brand.InText;
            lblHwTodos.AutoSize = false;
            lblHwTodos.Location = new Point(150, 12);
            lblHwTodos.Size = new Size(560, 104);
            pnlHealth.Controls.Add(lblHwTodos);

            lblHwAdvice = new Label();
            lblHwAdvice.Text = "";
            lblHwAdvice.Font = Util.PickFont(8.5f, FontStyle.Regular);
            lblHwAdvice.ForeColor = Brand.InMuted;
            lblHwAdvice.AutoSize = false;
            lblHwAdvice.Location = new Point(150, 120);
            lblHwAdvice.Size = new Size(560, 40);
            pnlHealth.Controls.Add(lblHwAdvice);

            // 右侧：电池健康小折线（画在面板上）
            pnlBattery = new Panel();
            pnlBattery.BackColor = Brand.Card;
            pnlBattery.Location = new Point(760, 10);
            pnlBattery.Size = new Size(250, 148);
            pnlBattery.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pnlBattery.Paint += delegate(object s, PaintEventArgs e) { PaintBattery(e.Graphics, pnlBattery); };
            pnlHealth.Controls.Add(pnlBattery);

            pnlHealth.Resize += delegate
            {
                int bw = 264;
                pnlBattery.Left = pnlHealth.Width - bw - 14;
                lblHwTodos.Width = Math.Max(200, pnlHealth.Width - bw - 180);
                lblHwAdvice.Width = Math.Max(200, pnlHealth.Width - bw - 180);
            };
            root.Controls.Add(pnlHealth, 0, 1);

            // 3) 硬件列表
            listHw = new ListView();
            listHw.Dock = DockStyle.Fill;
            listHw.Margin = new Padding(14, 8, 14, 12);
            listHw.View = View.Details;
            listHw.FullRowSelect = true;
            listHw.GridLines = false;
            listHw.HideSelection = false;
            listHw.BorderStyle = BorderStyle.FixedSingle;
            listHw.Font = Util.PickFont(9, FontStyle.Regular);
            listHw.Columns.Add("项目", 190);
            listHw.Columns.Add("参数", 520);
            listHw.Columns.Add("备注", 190);
            // Groups must be on for the per-item groups that LoadHardware assigns to show.
            listHw.ShowGroups = true;
            root.Controls.Add(listHw, 0, 2);
        }

        /// <summary>
        /// Only one load runs at a time. hwBusy is set here and cleared either on the UI thread
        /// when results are applied or in the outer catch when BeginInvoke itself throws.
        /// </summary>
        private void LoadHardware()
        {
            if (hwBusy || listHw == null) { return; }
            hwBusy = true;
            if (lblHwStatus != null) { lblHwStatus.Text = "正在读取硬件信息 ..."; }
            // Collection runs off the UI thread. An exception is reduced to its message in err,
            // and the list is still cleared and the status shows the failure.
            new Thread(delegate()
            {
                List<HwItem> items = null;
                string err = null;
                try { items = Hardware.Collect(); }
                catch (Exception ex) { err = ex.Message; }
                try
                {
                    BeginInvoke(new Action(delegate()
                    {
                        hwBusy = false;
                        listHw.BeginUpdate();
                        listHw.Items.Clear();
                        listHw.Groups.Clear();
                        if (items != null)
                        {
                            // Groups are created lazily in order of first appearance, keyed by
                            // name, so every item with the same Group string lands in one
                            // ListViewGroup.
                            Dictionary<string, ListViewGroup> groups = new Dictionary<string, ListViewGroup>();
                            for (int i = 0; i < items.Count; i++)
                            {
                                HwItem it = items[i];
                                ListViewGroup g;
                                if (!groups.TryGetValue(it.Group, out g))
                                {
                                    g = new ListViewGroup(it.Group);
                                    groups[it.Group] = g;
                                    listHw.Groups.Add(g);
                                }
                                ListViewItem lvi = new ListViewItem(it.Name, g);
                                lvi.SubItems.Add(it.Value);
                                lvi.SubItems.Add(it.Note ?? "");
                                // Items whose note begins with the warning sign are drawn in
                                // orange.
                                if (!string.IsNullOrEmpty(it.Note) && it.Note.StartsWith("⚠")) { lvi.ForeColor = Brand.Orange; }
                                listHw.Items.Add(lvi);
                            }
                        }
                        listHw.EndUpdate();
                        if (lblHwStatus != null)
                        {
                            lblHwStatus.Text = err == null
                                ? ("共 " + (items == null ? 0 : items.Count) + " 项 · 本地读取，未上传 · " + DateTime.Now.ToString("HH:mm:ss"))
                                : ("采集失败：" + err);
                        }
                        // Health evaluation follows only a successful collection and runs on its
                        // own thread. Its errors are swallowed, so the card keeps its previous
                        // values. RecordBattery runs before ApplyHealth, so the redraw triggered
                        // there already includes the new reading.
                        if (err == null)
                        {
                            new Thread(delegate()
                            {
                                try
                                {
                                    HwProfile prof = HardwareInsight.Profile();
                                    HardwareInsight.RecordBattery(prof.BatteryHealth);
                                    List<string> changes = HardwareInsight.DetectChanges(prof);
                                    BeginInvoke(new Action(delegate()
                                    {
                                        ApplyHealth(prof, changes);
                                    }));
                                }
                                catch { }
                            }) { IsBackground = true }.Start();
                        }
                    }));
                }
                catch { hwBusy = false; }
            }) { IsBackground = true }.Start();
        }
        // ---------- 电池健康折线 ----------
        private void PaintBattery(Graphics g, Panel panel)
        {
            // The plot area leaves 12 px side margins, 30 px at the top for the title and 26 px at
            // the bottom for the footer text.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(12, 30, panel.Width - 24, panel.Height - 56);
            using (SolidBrush tb = new SolidBrush(Brand.InMuted))
            using (Font ft = Util.PickFont(8.5f, FontStyle.Regular)) { g.DrawString("电池健康趋势", ft, tb, 12f, 8f); }
            List<KeyValuePair<DateTime, int>> hist = HardwareInsight.BatteryHistory();
            using (Font f = Util.PickFont(8f, FontStyle.Regular))
            using (SolidBrush hb = new SolidBrush(Brand.InMuted))
            {
                // With fewer than two readings there is nothing to connect, so only a hint is
                // drawn, with no axes.
                if (hist.Count < 2)
                {
                    g.DrawString(hist.Count == 0 ? "还没有记录（每次启动记一次）" : "再记录一次就能画曲线", f, hb, 12f, r.Top + r.Height / 2 - 8);
                    return;
                }
                // min starts at 100 and max at 0, so the first reading replaces both when values
                // fall within 0–100.
                int min = 100, max = 0;
                for (int i = 0; i < hist.Count; i++)
                {
                    if (hist[i].Value < min) min = hist[i].Value;
                    if (hist[i].Value > max) max = hist[i].Value;
                }
                // Widens a narrow range to 10 points around its midpoint so small fluctuations do
                // not fill the whole height. Readings of 88 and 90 give mid 89 and a scale of
                // 84–94, while a spread of 10 or more is kept as it is.
                if (max - min < 10) { int mid = (max + min) / 2; min = Math.Max(0, mid - 5); max = Math.Min(100, mid + 5); }
                using (Pen axis = new Pen(Brand.Line))
                { g.DrawLine(axis, r.Left, r.Bottom, r.Right, r.Bottom); g.DrawLine(axis, r.Left, r.Top, r.Left, r.Bottom); }
                PointF[] pts = new PointF[hist.Count];
                for (int i = 0; i < hist.Count; i++)
                {
                    // Points are spaced evenly by index, and the timestamps are not used for
                    // spacing. Five readings across a 226 px plot sit 56.5 px apart.
                    float x = r.Left + (hist.Count == 1 ? 0f : i * (float)r.Width / (hist.Count - 1));
                    // Maps min to the bottom edge and max to the top, with Math.Max guarding the
                    // divisor. On a 84–94 scale and a 92 px tall plot, 89 sits 46 px above the
                    // bottom.
                    float y = r.Bottom - (hist[i].Value - min) / (float)Math.Max(1, (max - min)) * r.Height;
                    pts[i] = new PointF(x, y);
                }
                using (Pen pen = new Pen(Brand.Violet, 2f)) { if (pts.Length >= 2) g.DrawLines(pen, pts); }
                using (SolidBrush dot = new SolidBrush(Brand.Violet))
                { for (int i = 0; i < pts.Length; i++) g.FillEllipse(dot, pts[i].X - 2, pts[i].Y - 2, 4, 4); }
                // The footer labels the last entry as latest and the first as earliest, so it
                // depends on the history being returned in that order.
                g.DrawString("最近 " + hist[hist.Count - 1].Value + "%　最早 " + hist[0].Value + "%", f, hb, 12f, panel.Height - 20f);
            }
        }

        /// <summary>
        /// Runs on the UI thread. Memory load and startup count each fall back to 0 when their read
        /// throws, so a failure there never stops the evaluation.
        /// </summary>
        private void ApplyHealth(HwProfile prof, List<string> changes)
        {
            if (lblHwScore == null) { return; }
            int mem = 0; try { mem = MemCleaner.Snapshot().LoadPercent; } catch { }
            int startups = 0; try { startups = StartupManager.Load().Count; } catch { }
            HealthResult r = HardwareInsight.Evaluate(prof, startups, mem);
            lblHwScore.Text = r.Score.ToString();
            // Colour bands: 90 and above green, 75–89 blue, 60–74 orange, below 60 red; a score of
            // 82 is shown in blue.
            lblHwScore.ForeColor = r.Score >= 90 ? Brand.GreenDark : (r.Score >= 75 ? Brand.Blue : (r.Score >= 60 ? Brand.Orange : Brand.Red));
            lblHwGrade.Text = r.Grade + "　（" + DateTime.Now.ToString("HH:mm:ss") + " 评估）";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (changes.Count > 0) { sb.AppendLine("⚠ 检测到硬件变化：" + string.Join("；", changes.ToArray())); }
            if (r.Todos.Count == 0) { sb.AppendLine("✓ 没有需要立即处理的项目"); }
            else
            {
                sb.AppendLine("建议优先处理（共 " + r.Todos.Count + " 项）：");
                for (int i = 0; i < r.Todos.Count; i++) { sb.AppendLine("  " + (i + 1) + ". " + r.Todos[i].Text); }
            }
            lblHwTodos.Text = sb.ToString().TrimEnd();
            System.Text.StringBuilder ab = new System.Text.StringBuilder();
            // Only the first two advice entries fit in the 40 px advice label.
            for (int i = 0; i < r.Advice.Count && i < 2; i++) { ab.AppendLine("· " + r.Advice[i]); }
            lblHwAdvice.Text = ab.ToString().TrimEnd();
            // Repaints the chart so the reading recorded just before this call appears.
            if (pnlBattery != null) { pnlBattery.Invalidate(); }
            if (changes.Count > 0) { Log("检测到硬件变化：" + string.Join("；", changes.ToArray())); }
        }

        // 旧入口：切到传感器页并读取
        private void ReadCoreTemp()
        {
            // Tab switching failures are swallowed, but LoadSensors still runs once consent is
            // given.
            if (!ShowSensorConsent(true)) { return; }
            try { tabs.SelectedIndex = TAB_SENSOR; } catch { }
            LoadSensors();
        }

        // 进度条：显示核心温度组件的安装进度
        private bool InstallPackWithProgress()
        {
            // ok and err are written by the worker thread and read only after ShowDialog returns.
            // Close is posted only after Install has returned, so both are already set by then.
            bool ok = false;
            string err = "";
            Form dlg = new Form();
            dlg.Text = "正在安装核心温度组件";
            dlg.Size = new Size(480, 170);
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            // With no control box the user cannot close the dialog; it closes only when the worker
            // posts Close.
            dlg.ControlBox = false;
            dlg.BackColor = Brand.Card;
            ProgressBar pb = new ProgressBar();
            pb.Minimum = 0; pb.Maximum = 100; pb.Value = 0;
            pb.Location = new Point(20, 46);
            pb.Size = new Size(424, 18);
            Label lbl = new Label();
            lbl.Text = "准备中 ...";
            lbl.Font = Util.PickFont(9, FontStyle.Regular);
            lbl.ForeColor = Brand.InText;
            lbl.AutoSize = false;
            lbl.Location = new Point(20, 16);
            lbl.Size = new Size(424, 22);
            Label note = new Label();
            note.Text = "组件：LibreHardwareMonitor（开源 MPL-2.0）· 来自我们的服务器";
            note.Font = Util.PickFont(8, FontStyle.Regular);
            note.ForeColor = Brand.InMuted;
            note.AutoSize = false;
            note.Location = new Point(20, 74);
            note.Size = new Size(424, 20);
            dlg.Controls.Add(lbl);
            dlg.Controls.Add(pb);
            dlg.Controls.Add(note);
            // The worker starts in Shown so the dialog handle exists before any BeginInvoke call.
            dlg.Shown += delegate
            {
                new Thread(delegate()
                {
                    ok = OptionalPack.Install(delegate(int pct, string text)
                    {
                        try
                        {
                            dlg.BeginInvoke(new Action(delegate()
                            {
                                // Clamps pct on the UI thread because ProgressBar.Value throws
                                // outside Minimum..Maximum.
                                if (pct < 0) { pct = 0; }
                                if (pct > 100) { pct = 100; }
                                pb.Value = pct;
                                lbl.Text = text;
                            }));
                        }
                        catch { }
                    }, out err);
                    // Close is posted whatever Install returned, and a failed BeginInvoke is
                    // ignored.
                    try { dlg.BeginInvoke(new Action(delegate() { dlg.Close(); })); } catch { }
                }) { IsBackground = true }.Start();
            };
            // Blocks until the worker closes the dialog, and the dialog is disposed straight
            // after.
            dlg.ShowDialog(this);
            dlg.Dispose();
            // On failure the user sees the install error and the folder where the files could be
            // placed by hand, and the caller gets false.
            if (!ok)
            {
                MessageBox.Show(this,
                    "安装没有完成：\n\n" + err + "\n\n可以再试一次；或手动下载 LibreHardwareMonitor 解压到：\n" + OptionalPack.Dir,
                    "安装失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            SetStatus("核心温度组件已安装并启动");
            Log("核心温度组件已安装：" + OptionalPack.ExePath);
            return true;
        }

        private void CopyHardware()
        {
            try
            {
                // Collects again synchronously on the UI thread instead of reading the list, so
                // the copy reflects the hardware at click time. Any failure is reported in the
                // status line.
                string txt = Hardware.ToText(Hardware.Collect());
                Clipboard.SetText(txt);
                SetStatus("硬件信息已复制到剪贴板");
            }
            catch (Exception ex) { SetStatus("复制失败：" + ex.Message); }
        }

        private void SaveHardwareReport()
        {
            try
            {
                string dir = Config.DataDir;
                Directory.CreateDirectory(dir);
                // The file name carries a timestamp to the second, so reports made in different
                // seconds do not overwrite each other. UTF8Encoding(false) writes no byte order
                // mark.
                string f = Path.Combine(dir, "硬件报告-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                File.WriteAllText(f, Hardware.ToText(Hardware.Collect()), new System.Text.UTF8Encoding(false));
                SetStatus("已生成报告：" + f);
                Log("硬件报告已生成：" + f);
                // Opens Explorer with the new file selected, and a failure there is ignored
                // because the report is already saved.
                try { Process.Start("explorer.exe", "/select,\"" + f + "\""); } catch { }
            }
            catch (Exception ex) { SetStatus("生成报告失败：" + ex.Message); }
        }
    }
}
