using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PcCleaner
{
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
        private long AvailableMemoryBytes()
        {
            try { return (long)(MemCleaner.Snapshot().AvailGB * 1024 * 1024 * 1024); }
            catch { return 0; }
        }
    }
}
