using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PcCleaner
{
    // ---------------------------------------------------------------------
    // 通用：后台执行、忙碌状态、日志 / 状态栏 / 进度
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Runs work on a background thread with the busy state on. Exceptions are logged, and busy
        /// is turned off on the UI thread when the work ends.
        /// </summary>
        private void RunAsync(Action work)
        {
            SetBusy(true);
            Thread th = new Thread(() =>
            {
                try { work(); }
                catch (Exception ex)
                {
                    Log("操作出错：" + ex.Message);
                    Trace.Write("后台任务异常: " + ex);
                }
                finally
                {
                    try { BeginInvoke((Action)(() => SetBusy(false))); } catch { }
                }
            });
            th.IsBackground = true;
            // 回收站等 Shell 文件操作需要 STA 线程
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        /// <summary>
        /// Turns the action buttons off while busy. The analysis cancel button is always turned off
        /// here; DoAnalyze turns it on for the analysis it starts.
        /// </summary>
        private void SetBusy(bool on)
        {
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<bool>)SetBusy, on); } catch { }
                return;
            }
            busy = on;
            Control[] btns = { btnScan, btnClean, btnAll, btnNone, btnBoost, btnAnalyze, btnSelAll, btnSelNone, btnCheckRun, btnCheckScan };
            foreach (Control b in btns) if (b != null) b.Enabled = !on;
            if (btnCancel != null) btnCancel.Enabled = false;
            UpdateRecycleButton();
            UpdateCleanItemButton();
        }

        /// <summary>带时间戳写一行日志；空串写一个空行。任何线程都可调用。</summary>
        private void Log(string s)
        {
            LogRaw(string.IsNullOrEmpty(s) ? "" : "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s);
        }

        /// <summary>原样写一行日志。任何线程都可调用。</summary>
        private void LogRaw(string s)
        {
            if (IsDisposed || txtLog == null) return;
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<string>)LogRaw, s); } catch { }
                return;
            }
            txtLog.AppendText((s ?? "") + "\r\n");
        }

        private void SetStatus(string s)
        {
            if (IsDisposed || lblStatus == null) return;
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<string>)SetStatus, s); } catch { }
                return;
            }
            lblStatus.Text = s;
        }

        private void SetProgress(int percent)
        {
            if (IsDisposed || barTask == null) return;
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<int>)SetProgress, percent); } catch { }
                return;
            }
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            barTask.Percent = percent;
            lblPercent.Text = percent + "%";
        }
    }

    // ---------------------------------------------------------------------
    // 加速清理页：清理项列表
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
        private void FillList()
        {
            suppressCheck = true;
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                foreach (CleanTarget t in targets)
                {
                    t.Checked = t.DefaultChecked;
                    ListViewItem it = new ListViewItem(t.Advanced ? t.Name + "（高级）" : t.Name);
                    it.SubItems.Add(SizeText(t));
                    it.Tag = t;
                    it.Checked = t.Checked;
                    it.ToolTipText = t.Note ?? "";
                    // 高级项默认不勾选，用橙色提醒它会影响系统回退能力
                    if (t.Advanced) it.ForeColor = Brand.Orange;
                    list.Items.Add(it);
                }
            }
            finally
            {
                list.EndUpdate();
                suppressCheck = false;
            }
        }

        private static string SizeText(CleanTarget t)
        {
            if (t.Size > 0) return Util.Fmt(t.Size);
            return t.Kind == TargetKind.Command ? "需执行后确定" : "—";
        }

        private void ListItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (suppressCheck || !ready) return;
            CleanTarget t = e.Item.Tag as CleanTarget;
            if (t == null) return;
            t.Checked = e.Item.Checked;
            UpdateSummary();
        }

        private void SetAllChecked(bool on)
        {
            suppressCheck = true;
            list.BeginUpdate();
            try
            {
                foreach (ListViewItem it in list.Items)
                {
                    it.Checked = on;
                    CleanTarget t = it.Tag as CleanTarget;
                    if (t != null) t.Checked = on;
                }
            }
            finally
            {
                list.EndUpdate();
                suppressCheck = false;
            }
            UpdateSummary();
        }

        private long SelectedSize()
        {
            long sum = 0;
            foreach (CleanTarget t in targets) if (t.Checked) sum += t.Size;
            return sum;
        }

        private void UpdateListSizes()
        {
            if (list == null) return;
            foreach (ListViewItem it in list.Items)
            {
                CleanTarget t = it.Tag as CleanTarget;
                if (t != null) it.SubItems[1].Text = SizeText(t);
            }
        }
    }

    // ---------------------------------------------------------------------
    // 内存状态条：实时内存、温度、自动加速
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
        [DllImport("user32.dll")] private static extern IntPtr GetDesktopWindow();
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        private void UpdateMemoryUi(MemoryInfo m)
        {
            if (m == null || lblMemUsed == null) return;
            lblMemUsed.Text = "已用 " + m.UsedGB.ToString("0.0") + " GB";
            lblMemPercent.Text = "占用 " + m.LoadPercent + "%";
            lblMemPercent.ForeColor = m.LoadPercent >= 90 ? Brand.Red : (m.LoadPercent >= 75 ? Brand.Orange : Brand.InText);
            bar.Percent = m.LoadPercent;
            lblMemAvail.Text = "可用 " + m.AvailGB.ToString("0.0") + " / " + m.TotalGB.ToString("0.0") + " GB";
            // 托盘提示：勾选了「显示内存占用」时带上百分比；内容没变就不重复提交
            if (tray != null && trayAvailable)
            {
                string t = AppInfo.Title;
                if (chkTrayPercent != null && chkTrayPercent.Checked) t = "内存占用 " + m.LoadPercent + "%　·　" + t;
                if (t != _lastTip) { _lastTip = t; tray.SetTip(t); }
            }
        }

        private void LiveTick()
        {
            liveTick++;
            MemoryInfo m = null;
            try { m = MemCleaner.Snapshot(); } catch { }
            UpdateMemoryUi(m);
            if ((DateTime.Now - _lastTempSample).TotalSeconds >= 3) SampleTemps();
            if (m != null) MaybeAutoBoost(m);
        }

        /// <summary>在后台读一次温度；上一次还没读完就跳过。</summary>
        private void SampleTemps()
        {
            if (tempBusy) return;
            tempBusy = true;
            _lastTempSample = DateTime.Now;
            new Thread(() =>
            {
                List<SensorReading> rs = null;
                try { rs = Sensors.Read(null); } catch { }
                try { BeginInvoke((Action)(() => { tempBusy = false; ApplyTemps(rs); })); }
                catch { tempBusy = false; }
            }) { IsBackground = true }.Start();
        }

        private void DoManualRefresh()
        {
            try { UpdateMemoryUi(MemCleaner.Snapshot()); } catch { }
            SampleTemps();
            SetStatus("内存与温度已刷新（" + DateTime.Now.ToString("HH:mm:ss") + "）");
        }

        private void ApplyTemps(List<SensorReading> readings)
        {
            for (int i = 0; i < lblTemps.Length; i++)
            {
                Label l = lblTemps[i];
                if (readings == null || i >= readings.Count) { l.Visible = false; l.Text = ""; continue; }
                SensorReading r = readings[i];
                l.Text = r.Name + " " + r.Celsius.ToString("0") + "°C";
                // 越热越红：≥80 红，≥65 橙，其余绿
                l.ForeColor = r.Celsius >= 80 ? Brand.Red : (r.Celsius >= 65 ? Brand.Orange : Brand.GreenDark);
                tip.SetToolTip(l, r.Source + (string.IsNullOrEmpty(r.Detail) ? "" : "：" + r.Detail));
                l.Visible = true;
            }
        }

        /// <summary>
        /// Auto-boost: when the load reaches the threshold, boosts at most once every 5 minutes, and
        /// not while a full-screen program is in front if the memory page asks so.
        /// </summary>
        private void MaybeAutoBoost(MemoryInfo m)
        {
            if (busy || chkAutoBoost == null || !chkAutoBoost.Checked) return;
            if (m.LoadPercent < (int)numThreshold.Value) return;
            if ((DateTime.Now - _lastAutoBoost).TotalMinutes < 5) return;
            bool fs = chkFullscreen.Checked && ForegroundIsFullscreen();
            if (fs != _lastFullscreen)
            {
                _lastFullscreen = fs;
                if (fs) Log("有全屏程序在前台，暂不自动加速");
            }
            if (fs) return;
            _lastAutoBoost = DateTime.Now;
            Log("内存占用 " + m.LoadPercent + "% 已达到 " + numThreshold.Value + "%，自动加速");
            DoBoost(false);
        }

        private bool ForegroundIsFullscreen()
        {
            try
            {
                IntPtr h = GetForegroundWindow();
                if (h == IntPtr.Zero || h == Handle || h == GetShellWindow() || h == GetDesktopWindow()) return false;
                RECT r;
                if (!GetWindowRect(h, out r)) return false;
                Rectangle s = Screen.FromHandle(h).Bounds;
                return r.Left <= s.Left && r.Top <= s.Top && r.Right >= s.Right && r.Bottom >= s.Bottom;
            }
            catch { return false; }
        }
    }

    // ---------------------------------------------------------------------
    // 内存页：占用排行 + 加速设置
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
        private void BuildMemoryPage(TabPage page)
        {
            TableLayoutPanel tl = new TableLayoutPanel();
            tl.Dock = DockStyle.Fill;
            tl.ColumnCount = 1; tl.RowCount = 3;
            tl.BackColor = Brand.Bg; tl.Margin = new Padding(0);
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));    // 标题与按钮
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));   // 加速设置
            tl.RowStyles.Add(new RowStyle(SizeType.Percent, 100));    // 进程排行
            page.Controls.Add(tl);

            Panel bar = new Panel(); bar.Dock = DockStyle.Fill; bar.Margin = new Padding(0); bar.BackColor = Brand.Card;
            bar.Paint += delegate(object s, PaintEventArgs e) { using (Pen lp = new Pen(Brand.Line)) e.Graphics.DrawLine(lp, 0, bar.Height - 1, bar.Width, bar.Height - 1); };
            Label t = new Label();
            t.Text = "内存占用排行";
            t.Font = Util.PickFont(10f, FontStyle.Bold);
            t.ForeColor = Brand.InText;
            t.AutoSize = true;
            t.Location = new Point(14, 10);
            bar.Controls.Add(t);

            lblMemStatus = new Label();
            lblMemStatus.Text = "按占用内存从大到小列出正在运行的程序";
            lblMemStatus.Font = Util.PickFont(8.5f, FontStyle.Regular);
            lblMemStatus.ForeColor = Brand.InMuted;
            lblMemStatus.AutoSize = true;
            lblMemStatus.Location = new Point(16, 36);
            bar.Controls.Add(lblMemStatus);

            btnMemKill = MakeSolidButton("结束进程", 9f, FontStyle.Regular);
            btnMemKill.Size = new Size(96, 32);
            btnMemKill.Enabled = false;
            btnMemRefresh = MakeSolidButton("刷新", 9f, FontStyle.Regular);
            btnMemRefresh.Size = new Size(72, 32);
            GradientButton[] btns = new GradientButton[] { btnMemKill, btnMemRefresh };
            int by = 18;
            bar.Resize += delegate
            {
                int x = bar.Width - 14;
                for (int i = 0; i < btns.Length; i++) { x -= btns[i].Width; btns[i].Location = new Point(x, by); x -= 8; }
            };
            btnMemRefresh.Click += delegate { LoadMemoryRank(); };
            btnMemKill.Click += delegate { KillSelectedProcess(); };
            bar.Controls.Add(btnMemKill);
            bar.Controls.Add(btnMemRefresh);
            tl.Controls.Add(bar, 0, 0);

            // ---- 加速设置（保存在 settings.ini）----
            _memLoading = true;
            FlowLayoutPanel set = new FlowLayoutPanel();
            set.Dock = DockStyle.Fill;
            set.Margin = new Padding(14, 8, 14, 0);
            set.Padding = new Padding(12, 8, 12, 4);
            set.BackColor = Brand.Card;
            set.FlowDirection = FlowDirection.LeftToRight;
            set.WrapContents = true;

            set.Controls.Add(MakeSettingLabel("加速强度"));
            cmbMemStrength = new ComboBox();
            cmbMemStrength.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMemStrength.Font = Util.PickFont(9f, FontStyle.Regular);
            cmbMemStrength.Width = 110;
            for (int i = 0; i <= 2; i++) cmbMemStrength.Items.Add(MemCleaner.StrengthName(i));
            cmbMemStrength.SelectedIndex = MemCleaner.StrengthFromConfig();
            cmbMemStrength.SelectedIndexChanged += delegate
            {
                if (_memLoading) return;
                Config.SetValue("mem_strength", cmbMemStrength.SelectedIndex.ToString());
                Log("内存加速强度：" + MemCleaner.StrengthName(cmbMemStrength.SelectedIndex));
            };
            set.Controls.Add(cmbMemStrength);
            Label hint = MakeSettingLabel("轻度只回收各程序的工作集；标准再回收系统缓存；强力再清空待机列表（需管理员）");
            hint.ForeColor = Brand.InMuted;
            set.Controls.Add(hint);
            set.SetFlowBreak(hint, true);

            chkAutoBoost = MakeSettingCheck("内存占用达到", Config.GetBool("mem_auto_boost", false));
            set.Controls.Add(chkAutoBoost);
            numThreshold = new NumericUpDown();
            numThreshold.Minimum = 50; numThreshold.Maximum = 98;
            numThreshold.Width = 56;
            numThreshold.Font = Util.PickFont(9f, FontStyle.Regular);
            numThreshold.Value = Math.Max(50, Math.Min(98, Config.GetInt("mem_auto_threshold", 85)));
            numThreshold.Enabled = chkAutoBoost.Checked;
            numThreshold.Margin = new Padding(0, 3, 4, 3);
            set.Controls.Add(numThreshold);
            Label after = MakeSettingLabel("% 时自动加速（最多每 5 分钟一次）");
            set.Controls.Add(after);
            set.SetFlowBreak(after, true);
            chkAutoBoost.CheckedChanged += delegate
            {
                numThreshold.Enabled = chkAutoBoost.Checked;
                if (_memLoading) return;
                Config.SetFlag("mem_auto_boost", chkAutoBoost.Checked);
                Log("自动加速：" + (chkAutoBoost.Checked ? "已开启（阈值 " + numThreshold.Value + "%）" : "已关闭"));
            };
            numThreshold.ValueChanged += delegate
            {
                if (!_memLoading) Config.SetValue("mem_auto_threshold", ((int)numThreshold.Value).ToString());
            };

            chkFullscreen = MakeSettingCheck("有全屏程序（游戏 / 视频）在前台时不自动加速", Config.GetBool("mem_avoid_fullscreen", true));
            chkFullscreen.CheckedChanged += delegate { if (!_memLoading) Config.SetFlag("mem_avoid_fullscreen", chkFullscreen.Checked); };
            set.Controls.Add(chkFullscreen);
            chkTrayPercent = MakeSettingCheck("托盘图标提示里显示内存占用", Config.GetBool("mem_tray_percent", false));
            chkTrayPercent.CheckedChanged += delegate
            {
                if (_memLoading) return;
                Config.SetFlag("mem_tray_percent", chkTrayPercent.Checked);
                try { UpdateMemoryUi(MemCleaner.Snapshot()); } catch { }
            };
            set.Controls.Add(chkTrayPercent);
            tl.Controls.Add(set, 0, 1);
            _memLoading = false;

            listMemTop = new ListView();
            listMemTop.Dock = DockStyle.Fill;
            listMemTop.Margin = new Padding(14, 8, 14, 12);
            listMemTop.View = View.Details;
            listMemTop.FullRowSelect = true;
            listMemTop.MultiSelect = false;
            listMemTop.HideSelection = false;
            listMemTop.BorderStyle = BorderStyle.FixedSingle;
            listMemTop.Font = Util.PickFont(9f, FontStyle.Regular);
            listMemTop.Columns.Add("程序", 320);
            listMemTop.Columns.Add("PID", 90, HorizontalAlignment.Right);
            listMemTop.Columns.Add("占用内存", 140, HorizontalAlignment.Right);
            listMemTop.SelectedIndexChanged += delegate { btnMemKill.Enabled = listMemTop.SelectedItems.Count > 0; };
            tl.Controls.Add(listMemTop, 0, 2);
        }

        private static Label MakeSettingLabel(string text)
        {
            Label l = new Label();
            l.Text = text;
            l.Font = Util.PickFont(9f, FontStyle.Regular);
            l.ForeColor = Brand.InText;
            l.AutoSize = true;
            l.Margin = new Padding(0, 7, 8, 3);
            return l;
        }

        private static CheckBox MakeSettingCheck(string text, bool on)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.Font = Util.PickFont(9f, FontStyle.Regular);
            c.ForeColor = Brand.InText;
            c.AutoSize = true;
            c.Checked = on;
            c.Margin = new Padding(0, 5, 12, 3);
            return c;
        }

        private void LoadMemoryRank()
        {
            if (memBusy || listMemTop == null) return;
            memBusy = true;
            lblMemStatus.Text = "正在读取 ...";
            new Thread(() =>
            {
                List<ProcessMemInfo> rows = null;
                try { rows = MemCleaner.TopProcesses(30); } catch { }
                try { BeginInvoke((Action)(() => { memBusy = false; FillMemoryRank(rows); })); }
                catch { memBusy = false; }
            }) { IsBackground = true }.Start();
        }

        private void FillMemoryRank(List<ProcessMemInfo> rows)
        {
            if (listMemTop == null) return;
            listMemTop.BeginUpdate();
            listMemTop.Items.Clear();
            long sum = 0;
            if (rows != null)
            {
                foreach (ProcessMemInfo p in rows)
                {
                    ListViewItem it = new ListViewItem(p.Name);
                    it.SubItems.Add(p.Pid.ToString());
                    it.SubItems.Add(Util.Fmt(p.WorkingSet));
                    it.Tag = p;
                    listMemTop.Items.Add(it);
                    sum += p.WorkingSet;
                }
            }
            listMemTop.EndUpdate();
            btnMemKill.Enabled = false;
            lblMemStatus.Text = rows == null
                ? "读取进程列表失败"
                : "占用最多的 " + rows.Count + " 个程序合计 " + Util.Fmt(sum) + " · " + DateTime.Now.ToString("HH:mm:ss") + " 读取";
        }

        private void KillSelectedProcess()
        {
            if (listMemTop.SelectedItems.Count == 0) return;
            ProcessMemInfo p = listMemTop.SelectedItems[0].Tag as ProcessMemInfo;
            if (p == null) return;
            string msg = "结束「" + p.Name + "」（PID " + p.Pid + "，占用 " + Util.Fmt(p.WorkingSet) + "）？\r\n\r\n它未保存的内容会丢失。";
            if (MessageBox.Show(this, msg, "结束进程", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try
            {
                using (Process pr = Process.GetProcessById(p.Pid))
                {
                    pr.Kill();
                    pr.WaitForExit(3000);
                }
                Log("已结束进程：" + p.Name + "（PID " + p.Pid + "）");
            }
            catch (Exception ex)
            {
                Log("结束进程失败：" + p.Name + "（" + ex.Message + "）");
                MessageBox.Show(this, "没能结束「" + p.Name + "」：" + ex.Message, "结束进程", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            LoadMemoryRank();
        }

        /// <summary>当前可用物理内存（字节）；读不到时为 0。</summary>
        private long TryGetMemoryStatus()
        {
            try { return (long)(MemCleaner.Snapshot().AvailGB * 1024 * 1024 * 1024); }
            catch { return 0; }
        }
    }

    // ---------------------------------------------------------------------
    // 启动项页
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
        private void BuildStartupPage(TabPage page)
        {
            TableLayoutPanel tl = new TableLayoutPanel();
            tl.Dock = DockStyle.Fill;
            tl.ColumnCount = 1; tl.RowCount = 2;
            tl.BackColor = Brand.Bg; tl.Margin = new Padding(0);
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            tl.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(tl);

            Panel bar = new Panel(); bar.Dock = DockStyle.Fill; bar.Margin = new Padding(0); bar.BackColor = Brand.Card;
            bar.Paint += delegate(object s, PaintEventArgs e) { using (Pen lp = new Pen(Brand.Line)) e.Graphics.DrawLine(lp, 0, bar.Height - 1, bar.Width, bar.Height - 1); };
            Label t = new Label();
            t.Text = "开机启动项";
            t.Font = Util.PickFont(10f, FontStyle.Bold);
            t.ForeColor = Brand.InText;
            t.AutoSize = true;
            t.Location = new Point(14, 10);
            bar.Controls.Add(t);

            lblStartupStatus = new Label();
            lblStartupStatus.Text = "禁用只是暂停开机自启，随时可以恢复";
            lblStartupStatus.Font = Util.PickFont(8.5f, FontStyle.Regular);
            lblStartupStatus.ForeColor = Brand.InMuted;
            lblStartupStatus.AutoSize = true;
            lblStartupStatus.Location = new Point(16, 36);
            bar.Controls.Add(lblStartupStatus);

            btnStartupEnable = MakeSolidButton("恢复启动", 9f, FontStyle.Regular);
            btnStartupEnable.Size = new Size(92, 32);
            btnStartupDisable = MakeSolidButton("禁用选中", 9f, FontStyle.Bold);
            btnStartupDisable.Size = new Size(92, 32);
            btnStartupRefresh = MakeSolidButton("刷新", 9f, FontStyle.Regular);
            btnStartupRefresh.Size = new Size(72, 32);
            GradientButton[] btns = new GradientButton[] { btnStartupEnable, btnStartupDisable, btnStartupRefresh };
            int by = 18;
            bar.Resize += delegate
            {
                int x = bar.Width - 14;
                for (int i = 0; i < btns.Length; i++) { x -= btns[i].Width; btns[i].Location = new Point(x, by); x -= 8; }
            };
            btnStartupRefresh.Click += delegate { LoadStartupItems(); };
            btnStartupDisable.Click += delegate { SetSelectedStartup(false); };
            btnStartupEnable.Click += delegate { SetSelectedStartup(true); };
            foreach (GradientButton b in btns) bar.Controls.Add(b);
            tl.Controls.Add(bar, 0, 0);

            listStartup = new ListView();
            listStartup.Dock = DockStyle.Fill;
            listStartup.Margin = new Padding(14, 8, 14, 12);
            listStartup.View = View.Details;
            listStartup.FullRowSelect = true;
            listStartup.HideSelection = false;
            listStartup.ShowItemToolTips = true;
            listStartup.BorderStyle = BorderStyle.FixedSingle;
            listStartup.Font = Util.PickFont(9f, FontStyle.Regular);
            listStartup.Columns.Add("名称", 200);
            listStartup.Columns.Add("状态", 70);
            listStartup.Columns.Add("建议", 80);
            listStartup.Columns.Add("来源", 180);
            listStartup.Columns.Add("命令", 460);
            tl.Controls.Add(listStartup, 0, 1);
        }

        private void LoadStartupItems()
        {
            if (startupBusy || listStartup == null) return;
            startupBusy = true;
            lblStartupStatus.Text = "正在读取启动项 ...";
            new Thread(() =>
            {
                List<StartupItem> rows = null;
                string err = null;
                try { rows = StartupManager.Load(); }
                catch (Exception ex) { err = ex.Message; }
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        startupBusy = false;
                        if (rows != null) FillStartupList(rows);
                        else lblStartupStatus.Text = "读取启动项失败：" + err;
                    }));
                }
                catch { startupBusy = false; }
            }) { IsBackground = true }.Start();
        }

        private void FillStartupList(List<StartupItem> rows)
        {
            Color gray = Color.FromArgb(150, 152, 160);
            int off = 0, can = 0;
            listStartup.BeginUpdate();
            listStartup.Items.Clear();
            foreach (StartupItem s in rows)
            {
                ListViewItem it = new ListViewItem(s.Name);
                it.SubItems.Add(s.Enabled ? "已启用" : "已禁用");
                it.SubItems.Add(s.Suggestion ?? "");
                it.SubItems.Add(s.Source ?? "");
                it.SubItems.Add(s.Command ?? "");
                it.ToolTipText = s.Reason ?? "";
                it.Tag = s;
                if (!s.Enabled) { it.ForeColor = gray; off++; }
                else if (s.Suggestion == "可禁用") { it.ForeColor = Brand.GreenDark; can++; }
                listStartup.Items.Add(it);
            }
            listStartup.EndUpdate();
            lblStartupStatus.Text = "共 " + rows.Count + " 项，已禁用 " + off + " 项，建议可禁用 " + can + " 项（绿色）· 禁用后随时可恢复";
        }

        /// <summary>禁用或恢复选中的启动项，然后重新读取列表。</summary>
        private void SetSelectedStartup(bool enable)
        {
            if (listStartup.SelectedItems.Count == 0)
            {
                lblStartupStatus.Text = "请先在列表里选中要" + (enable ? "恢复" : "禁用") + "的启动项";
                return;
            }
            int done = 0;
            foreach (ListViewItem it in listStartup.SelectedItems)
            {
                StartupItem s = it.Tag as StartupItem;
                if (s == null || s.Enabled == enable) continue;
                string note;
                bool ok = enable ? StartupManager.Enable(s, out note) : StartupManager.Disable(s, out note);
                if (ok) done++;
                Log((enable ? "恢复启动项「" : "禁用启动项「") + s.Name + "」：" + (ok ? "成功" : "失败") + (string.IsNullOrEmpty(note) ? "" : "（" + note + "）"));
            }
            SetStatus((enable ? "已恢复 " : "已禁用 ") + done + " 个启动项");
            LoadStartupItems();
        }
    }

    // ---------------------------------------------------------------------
    // 空间分析页：残留目录的勾选、移入回收站、强制清除
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
        private void ResidueItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (suppressCheck) return;
            ResidueCandidate c = e.Item.Tag as ResidueCandidate;
            // 在用的目录不允许勾选
            if (c != null && c.InUse && e.Item.Checked)
            {
                suppressCheck = true;
                e.Item.Checked = false;
                suppressCheck = false;
            }
            UpdateRecycleButton();
        }

        private void SetResidueChecked(bool on)
        {
            suppressCheck = true;
            listResidue.BeginUpdate();
            try
            {
                foreach (ListViewItem it in listResidue.Items)
                {
                    ResidueCandidate c = it.Tag as ResidueCandidate;
                    it.Checked = on && c != null && !c.InUse;
                }
            }
            finally
            {
                listResidue.EndUpdate();
                suppressCheck = false;
            }
            UpdateRecycleButton();
        }

        private List<ResidueCandidate> CheckedResidue()
        {
            List<ResidueCandidate> r = new List<ResidueCandidate>();
            if (listResidue == null) return r;
            foreach (ListViewItem it in listResidue.Items)
            {
                ResidueCandidate c = it.Tag as ResidueCandidate;
                if (it.Checked && c != null && !c.InUse) r.Add(c);
            }
            return r;
        }

        private void UpdateRecycleButton()
        {
            if (btnRecycle == null || btnForce == null) return;
            int n = CheckedResidue().Count;
            btnRecycle.Text = "加入回收站 (" + n + ")";
            btnForce.Text = "强制清除 (" + n + ")";
            btnRecycle.Enabled = n > 0 && !busy;
            btnForce.Enabled = n > 0 && !busy;
        }

        private void DoRecycleSelected()
        {
            List<ResidueCandidate> chosen = CheckedResidue();
            if (chosen.Count == 0) return;
            long bytes = 0;
            StringBuilder names = new StringBuilder();
            foreach (ResidueCandidate c in chosen)
            {
                bytes += c.Bytes;
                names.AppendLine("· " + c.Path + "　" + Util.Fmt(c.Bytes));
            }
            string msg = "即将把以下 " + chosen.Count + " 个目录（合计 " + Util.Fmt(bytes) + "）移入回收站：\r\n\r\n" + names
                + "\r\n绿色版 / 便携版程序不写安装登记，请确认这些目录不属于你在用的程序。\r\n移入回收站后可以还原。\r\n\r\n确定继续吗？";
            if (MessageBox.Show(this, msg, "移入回收站", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            RunAsync(() =>
            {
                List<ResidueCandidate> gone = new List<ResidueCandidate>();
                long freed = 0;
                foreach (ResidueCandidate c in chosen)
                {
                    bool ok = Native.MoveToRecycleBin(c.Path, IntPtr.Zero);
                    Log((ok ? "已移入回收站：" : "移入回收站失败：") + c.Path);
                    if (ok) { gone.Add(c); freed += c.Bytes; }
                }
                long f = freed;
                BeginInvoke((Action)(() =>
                {
                    RemoveResidueRows(gone);
                    SetStatus("已移入回收站 " + gone.Count + "/" + chosen.Count + " 个目录，约 " + Util.Fmt(f));
                }));
            });
        }

        private void DoForceRemove()
        {
            List<ResidueCandidate> chosen = CheckedResidue();
            if (chosen.Count == 0) return;
            RunAsync(() =>
            {
                SetStatus("正在清点要清除的内容 ...");
                List<RemovalPlan> plans = new List<RemovalPlan>();
                foreach (ResidueCandidate c in chosen) plans.Add(ProgramRemover.BuildPlan(c.Path));
                BeginInvoke((Action)(() => ConfirmForceRemove(chosen, plans)));
            });
        }

        /// <summary>列出清除计划（进程、自启动项、目录），确认后逐个执行。</summary>
        private void ConfirmForceRemove(List<ResidueCandidate> chosen, List<RemovalPlan> plans)
        {
            StringBuilder sb = new StringBuilder();
            foreach (RemovalPlan p in plans)
            {
                sb.AppendLine(p.Dir + "　" + Util.Fmt(p.Bytes) + (p.Registered ? "（有安装登记：" + (p.RegisteredName ?? "未命名") + "）" : ""));
                foreach (ProcRef pr in p.Procs) sb.AppendLine("   结束进程：" + pr.Name + "（PID " + pr.Pid + "）");
                foreach (AutoRef a in p.Autos) sb.AppendLine("   移除" + a.Kind + "：" + a.Display);
                sb.AppendLine("   目录移入回收站");
            }
            SetStatus("清点完成，等待确认");
            bool procs = false;
            foreach (RemovalPlan p in plans) if (p.Procs.Count > 0) procs = true;
            string msg = "强制清除会按下面的计划执行：\r\n\r\n" + sb + (procs ? "\r\n进程会被直接结束，未保存的内容会丢失。" : "") + "\r\n确定继续吗？";
            if (MessageBox.Show(this, msg, "强制清除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            RunAsync(() =>
            {
                List<ResidueCandidate> gone = new List<ResidueCandidate>();
                for (int i = 0; i < plans.Count; i++)
                {
                    Log("强制清除：" + plans[i].Dir);
                    ProgramRemover.Execute(plans[i], (string s) => LogRaw(s));
                    if (!Directory.Exists(plans[i].Dir)) gone.Add(chosen[i]);
                }
                BeginInvoke((Action)(() =>
                {
                    RemoveResidueRows(gone);
                    SetStatus("强制清除完成：" + gone.Count + "/" + plans.Count + " 个目录已移入回收站");
                    Log("");
                }));
            });
        }

        /// <summary>把已处理的目录从列表和本次分析结果里去掉。</summary>
        private void RemoveResidueRows(List<ResidueCandidate> gone)
        {
            suppressCheck = true;
            try
            {
                for (int i = listResidue.Items.Count - 1; i >= 0; i--)
                {
                    ResidueCandidate c = listResidue.Items[i].Tag as ResidueCandidate;
                    if (c != null && gone.Contains(c)) listResidue.Items.RemoveAt(i);
                }
            }
            finally { suppressCheck = false; }
            if (spaceReport != null)
            {
                foreach (ResidueCandidate c in gone)
                    if (spaceReport.Candidates.Remove(c)) spaceReport.ResidueBytes -= c.Bytes;
            }
            UpdateRecycleButton();
        }
    }

    // ---------------------------------------------------------------------
    // 页脚、托盘、开机自启、首次安装询问、关闭到托盘
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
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
            miCloseMode.CheckedChanged += delegate { exitOnClose = miCloseMode.Checked; };
            trayMenu.Items.Add(miCloseMode);
            trayMenu.Items.Add("问题反馈", null, delegate { ShowFeedbackTab(); });
            trayMenu.Items.Add("一键卸载 / 清理自身 ...", null, delegate { DoSelfUninstall(); });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("退出", null, delegate { reallyExit = true; Close(); });

            try { trayIcon = AppIcon.Create(SystemInformation.SmallIconSize.Width); } catch { }
            tray = new TrayIcon();
            tray.DoubleClick += delegate { ShowFromTray(); };
            tray.RightClick += delegate { trayMenu.Show(Cursor.Position); };
            trayAvailable = tray.Add(trayIcon, AppInfo.Title);
            _lastTip = AppInfo.Title;
            Trace.Write("SetUpTray: 托盘可用=" + trayAvailable + " 错误码=" + tray.LastError);
        }

        /// <summary>在后台查一次计划任务，把结果反映到托盘菜单的勾选上。</summary>
        private void InitAutoStart()
        {
            new Thread(() =>
            {
                bool on = false;
                try { on = AutoStart.IsEnabled(); } catch { }
                try { BeginInvoke((Action)(() => { if (miAutoStart != null) miAutoStart.Checked = on; })); } catch { }
            }) { IsBackground = true }.Start();
        }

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
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        private void DoSelfUninstall()
        {
            string msg = "将清理 symeria 在本机留下的安装痕迹：\r\n\r\n· 开机自启（计划任务 symeria）\r\n· 桌面 / 开始菜单快捷方式\r\n· 安装目录与「应用和功能」里的卸载登记\r\n\r\n完成后程序会退出。确定继续吗？";
            ShowFromTray();
            if (MessageBox.Show(this, msg, "一键卸载 / 清理自身", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            Log("开始清理自身 ...");
            SelfInstall.UninstallSilent();
            reallyExit = true;
            Close();
        }

        /// <summary>首次运行时问一次是否安装到本机；自检模式和已安装时不问。</summary>
        private void MaybeOfferInstall()
        {
            if (Runtime.SelfTest || Config.GetFlag(InstallPromptKey) || SelfInstall.IsInstalled) return;
            Config.SetFlag(InstallPromptKey, true);
            string msg = "要把 symeria 安装到本机吗？\r\n\r\n安装后会创建桌面和开始菜单快捷方式，并可在「应用和功能」里卸载。\r\n不安装也能照常使用（只问这一次）。";
            if (MessageBox.Show(this, msg, "安装到本机", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            int code = SelfInstall.InstallFromCommandLine();
            Log(code == 0 ? "已安装到本机：" + SelfInstall.InstalledExe : "安装未完成（代码 " + code + "）");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 有托盘时，点 × 只是藏到托盘；托盘「退出」或勾选了「关闭窗口时直接退出」才真正退出。
            if (trayAvailable && !reallyExit && !exitOnClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray(false);
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (liveTimer != null) liveTimer.Stop();
            if (tray != null) { tray.Dispose(); tray = null; }
            base.OnFormClosed(e);
        }
    }
}
