/*
 * Builds two pages of the main window, a feedback form and a health check, and wires their buttons
 * to background work. Feedback checks the form on the UI thread, then sends it through
 * Online.SendFeedback on a background thread and posts the outcome back with BeginInvoke. The
 * health check picks the default, non-advanced clean targets, measures them in parallel, and reads
 * memory and startup-item counts. Unless only a scan was asked for, it then cleans each target,
 * runs a memory clean and reports the total freed. Worker code reaches controls only through
 * helpers that re-post themselves to the UI thread when called off it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PcCleaner
{
    // ---------------------------------------------------------------------
    // Feedback page
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Lays out the feedback form as a two-column grid with a fixed 96px label column and a
        /// stretching input column. Only the body row takes a percent height, so it alone grows
        /// with the window. Its controls are stored in fields that SendFeedbackNow reads back.
        /// </summary>
        void BuildFeedbackPage(TabPage page)
        {
            var wrap = new TableLayoutPanel();
            wrap.Dock = DockStyle.Fill;
            wrap.ColumnCount = 2;
            wrap.RowCount = 7;
            wrap.BackColor = Brand.Card;
            wrap.Margin = new Padding(0);
            wrap.Padding = new Padding(22, 14, 22, 10);
            wrap.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
            wrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));   // type
            wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));   // title
            wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));   // body
            wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));   // contact
            wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));   // diag
            wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));   // stats
            wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));   // send row
            page.Controls.Add(wrap);

            wrap.Controls.Add(MakeFormLabel("类型"), 0, 0);
            cmbFbKind = new ComboBox();
            cmbFbKind.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFbKind.Font = Util.PickFont(9.5f, FontStyle.Regular);
            cmbFbKind.Items.Add("问题（用不了 / 报错）");
            cmbFbKind.Items.Add("建议（希望增加 / 改进）");
            cmbFbKind.Items.Add("咨询（使用方法）");
            // Item order matters: SendFeedbackNow maps index 0, 1 and 2 to Issue, Suggest and
            // Consult by position.
            cmbFbKind.SelectedIndex = 0;
            cmbFbKind.Width = 280;
            cmbFbKind.Anchor = AnchorStyles.Left;
            wrap.Controls.Add(cmbFbKind, 1, 0);

            wrap.Controls.Add(MakeFormLabel("标题"), 0, 1);
            txtFbTitle = new TextBox();
            txtFbTitle.Font = Util.PickFont(9.5f, FontStyle.Regular);
            txtFbTitle.Dock = DockStyle.Fill;
            txtFbTitle.Margin = new Padding(0, 4, 0, 4);
            txtFbTitle.MaxLength = 200;
            wrap.Controls.Add(txtFbTitle, 1, 1);

            var lblBody = MakeFormLabel("具体描述");
            lblBody.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblBody.Margin = new Padding(0, 10, 0, 0);
            wrap.Controls.Add(lblBody, 0, 2);
            txtFbBody = new TextBox();
            txtFbBody.Multiline = true;
            txtFbBody.ScrollBars = ScrollBars.Vertical;
            txtFbBody.Font = Util.PickFont(9.5f, FontStyle.Regular);
            txtFbBody.Dock = DockStyle.Fill;
            txtFbBody.Margin = new Padding(0, 4, 0, 4);
            txtFbBody.MaxLength = 3500;
            // The body starts with muted hint text instead of being empty. SendFeedbackNow treats
            // any text that still begins with the same prefix as an empty body.
            txtFbBody.Text = "（请写清：什么时候、点了什么、看到什么。比如\"点一键体检并清理，卡在 30%\"）";
            txtFbBody.ForeColor = Brand.InMuted;
            txtFbBody.GotFocus += (s, e) =>
            {
                // Clears the hint only while it is still there. Text the user has already typed
                // stays when the box gets focus again.
                if (txtFbBody.Text.StartsWith("（请写清"))
                {
                    txtFbBody.Text = "";
                    txtFbBody.ForeColor = Brand.InText;
                }
            };
            wrap.Controls.Add(txtFbBody, 1, 2);

            wrap.Controls.Add(MakeFormLabel("联系方式"), 0, 3);
            txtFbContact = new TextBox();
            txtFbContact.Font = Util.PickFont(9.5f, FontStyle.Regular);
            txtFbContact.Dock = DockStyle.Fill;
            txtFbContact.Margin = new Padding(0, 4, 0, 4);
            txtFbContact.MaxLength = 120;
            // Pre-fills the contact last saved by a successful submission. An empty string is the
            // default when none was saved.
            txtFbContact.Text = Config.GetValue("feedback_contact", "");
            wrap.Controls.Add(txtFbContact, 1, 3);

            chkFbDiag = new CheckBox();
            chkFbDiag.Text = "附上诊断信息（版本 / 系统 / 内存占用；不含用户名和文件路径）";
            chkFbDiag.Font = Util.PickFont(9f, FontStyle.Regular);
            chkFbDiag.ForeColor = Brand.InText;
            chkFbDiag.AutoSize = true;
            chkFbDiag.Checked = Config.GetBool("feedback_diag", true);
            wrap.Controls.Add(chkFbDiag, 1, 4);

            chkTelemetry = new CheckBox();
            chkTelemetry.Text = "匿名使用统计：每天最多 1 次，只发 版本 + 系统 + 随机安装 ID（关掉就完全不联网统计）";
            chkTelemetry.Font = Util.PickFont(9f, FontStyle.Regular);
            chkTelemetry.ForeColor = Brand.InText;
            chkTelemetry.AutoSize = true;
            chkTelemetry.Checked = Config.GetBool("telemetry", true);
            // The setting is saved on every toggle, not on send, so it persists even if no
            // feedback is ever submitted.
            chkTelemetry.CheckedChanged += (s, e) =>
            {
                Config.SetValue("telemetry", chkTelemetry.Checked ? "1" : "0");
                Log("匿名使用统计：" + (chkTelemetry.Checked ? "已开启" : "已关闭"));
            };
            wrap.Controls.Add(chkTelemetry, 1, 5);

            lblFbStatus = new Label();
            string mid = Online.MachineId();
            lblFbStatus.Text = "反馈会直接进入软件站后台（soft.vendor.example/admin/feedback），处理后会回复到你的联系方式。"
                + (mid.Length == 16 ? ("　本机机器码：" + mid) : "");
            lblFbStatus.Font = Util.PickFont(8.5f, FontStyle.Regular);
            lblFbStatus.ForeColor = Brand.InMuted;
            lblFbStatus.AutoSize = true;
            lblFbStatus.Anchor = AnchorStyles.Left;
            // This label spans both columns and also serves as the live status line: SetFbStatus
            // overwrites its text during validation and submission.
            wrap.Controls.Add(lblFbStatus, 0, 6);
            wrap.SetColumnSpan(lblFbStatus, 2);

            btnFbSend = new GradientButton();
            btnFbSend.Text = "发送反馈";
            btnFbSend.Font = Util.PickFont(10f, FontStyle.Bold);
            btnFbSend.Size = new Size(140, 34);
            btnFbSend.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            btnFbSend.Click += (s, e) => SendFeedbackNow();
            wrap.Controls.Add(btnFbSend, 1, 6);
        }

        /// <summary>
        /// Shared label style for the form's left column. The 6px top margin lines the text up with
        /// the input beside it.
        /// </summary>
        Label MakeFormLabel(string text)
        {
            return new Label
            {
                Text = text,
                Font = Util.PickFont(9.5f, FontStyle.Regular),
                ForeColor = Brand.InMuted,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 0, 0)
            };
        }

        private void ShowFeedbackTab()
        {
            // Any failure while restoring from the tray or switching tabs is swallowed, so the tab
            // may silently stay unselected.
            try { ShowFromTray(); tabs.SelectedIndex = TAB_FEEDBACK; } catch { }
        }

        void SetFbStatus(string s)
        {
            // Null check and try/catch let this be called before the page is built, or while the
            // form is closing, without throwing.
            try { if (lblFbStatus != null) lblFbStatus.Text = s; } catch { }
        }

        /// <summary>
        /// Validates the form, then submits on a background thread. fbBusy and the disabled button
        /// stop a second submit while one is in flight.
        /// </summary>
        void SendFeedbackNow()
        {
            if (fbBusy) return;
            // Each field reads as empty when its control is null, so the checks below still run.
            string title = (txtFbTitle == null ? "" : txtFbTitle.Text).Trim();
            string body = (txtFbBody == null ? "" : txtFbBody.Text).Trim();
            string contact = (txtFbContact == null ? "" : txtFbContact.Text).Trim();
            if (txtFbBody != null && txtFbBody.Text.StartsWith("（请写清")) body = "";
            // Lengths are checked after trimming. For example, a title of " a " trims to 1
            // character and is rejected.
            if (title.Length < 2) { SetFbStatus("请先写标题（至少 2 个字）"); txtFbTitle.Focus(); return; }
            if (body.Length < 5) { SetFbStatus("请先写具体描述（至少 5 个字）"); txtFbBody.Focus(); return; }
            Online.FeedbackKind kind = Online.FeedbackKind.Issue;
            if (cmbFbKind != null)
            {
                if (cmbFbKind.SelectedIndex == 1) kind = Online.FeedbackKind.Suggest;
                else if (cmbFbKind.SelectedIndex == 2) kind = Online.FeedbackKind.Consult;
            }
            // With no checkbox, diagnostics default to included.
            bool diag = chkFbDiag == null ? true : chkFbDiag.Checked;
            fbBusy = true;
            if (btnFbSend != null) btnFbSend.Enabled = false;
            SetFbStatus("正在提交 ...");
            new Thread(() =>
            {
                // The network call runs here, off the UI thread. ok and msg are captured so the UI
                // callback can report them.
                string msg; bool ok = Online.SendFeedback(kind, title, body, contact, diag, out msg);
                try
                {
                    // The UI is updated only through BeginInvoke, because this lambda runs on the
                    // worker thread.
                    this.BeginInvoke((Action)(() =>
                    {
                        fbBusy = false;
                        if (btnFbSend != null) btnFbSend.Enabled = true;
                        if (ok)
                        {
                            SetFbStatus("已提交，感谢反馈！我们会按联系方式回复。");
                            Log("问题反馈已提交：" + title + "（" + msg + "）");
                            // The contact is remembered only after a successful send, and only
                            // when it is non-empty. A failed send or a blank contact leaves the
                            // stored value alone.
                            if (!String.IsNullOrEmpty(contact)) Config.SetValue("feedback_contact", contact);
                        }
                        else { SetFbStatus("提交失败：" + msg); Log("问题反馈提交失败：" + msg); }
                    }));
                }
                catch { fbBusy = false; }
            }) { IsBackground = true }.Start();
        }
    }

    // ---------------------------------------------------------------------
    // Health check
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Builds the health page in three rows: a 132px header with the action buttons, a 116px
        /// row of three metric cards, and a report box that fills the rest.
        /// </summary>
        void BuildHealthPage(TabPage page)
        {
            var wrap = new TableLayoutPanel();
            wrap.Dock = DockStyle.Fill;
            wrap.ColumnCount = 1;
            wrap.RowCount = 3;
            wrap.BackColor = Brand.Bg;
            wrap.Margin = new Padding(0);
            wrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 132f));
            wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 116f));
            wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            page.Controls.Add(wrap);

            var head = new Panel();
            head.Dock = DockStyle.Fill;
            head.Margin = new Padding(0);
            head.BackColor = Brand.Card;
            head.Paint += (s, e) =>
            {
                // Draws a one-pixel divider along the header's bottom edge.
                using (var pen = new Pen(Brand.Line))
                    e.Graphics.DrawLine(pen, 0, head.Height - 1, head.Width, head.Height - 1);
            };

            lblCheckTitle = new Label();
            lblCheckTitle.Text = "电脑状态：未体检";
            lblCheckTitle.Font = Util.PickFont(15f, FontStyle.Bold);
            lblCheckTitle.ForeColor = Brand.InText;
            lblCheckTitle.AutoSize = true;
            lblCheckTitle.Location = new Point(22, 16);
            head.Controls.Add(lblCheckTitle);

            lblCheckSub = new Label();
            lblCheckSub.Text = "点右边的大按钮：先扫描出能释放多少，再一键清理（只清安全项，不动你正在用的程序）";
            lblCheckSub.Font = Util.PickFont(9f, FontStyle.Regular);
            lblCheckSub.ForeColor = Brand.InMuted;
            lblCheckSub.AutoSize = true;
            lblCheckSub.Location = new Point(24, 52);
            head.Controls.Add(lblCheckSub);

            btnCheckScan = MakeSolidButton("只体检", 10f, FontStyle.Regular);
            btnCheckScan.Size = new Size(96, 38);
            // Scan only: DoHealthCheck(false) measures and reports but deletes nothing.
            btnCheckScan.Click += (s, e) => DoHealthCheck(false);

            btnCheckRun = new GradientButton();
            btnCheckRun.Text = "一键体检并清理";
            btnCheckRun.Font = Util.PickFont(11.5f, FontStyle.Bold);
            btnCheckRun.Size = new Size(210, 62);
            btnCheckRun.Click += (s, e) => DoHealthCheck(true);

            // Keeps both buttons pinned to the right edge as the header resizes. The run button
            // sits 22px from the right at y=22 with height 62, so its center is at 53. The scan
            // button sits 10px to its left at y=34 with height 38, so its center is also at 53 and
            // the two line up vertically.
            head.Resize += (s, e) =>
            {
                btnCheckRun.Location = new Point(head.Width - btnCheckRun.Width - 22, 22);
                btnCheckScan.Location = new Point(btnCheckRun.Left - btnCheckScan.Width - 10, 34);
            };
            head.Controls.Add(btnCheckRun);
            head.Controls.Add(btnCheckScan);
            wrap.Controls.Add(head, 0, 0);

            var metricRow = new TableLayoutPanel();
            metricRow.Dock = DockStyle.Fill;
            metricRow.Margin = new Padding(14, 10, 14, 0);
            metricRow.ColumnCount = 3;
            metricRow.RowCount = 1;
            metricRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            metricRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));
            metricRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));
            // Each card returns its value label, which SetHealthCards later updates. The "—"
            // placeholder shows until the first check runs.
            lblGarbageVal = MakeHealthCard(metricRow, 0, "C 盘垃圾", "—", Brand.Green);
            lblMemVal = MakeHealthCard(metricRow, 1, "内存", "—", Brand.Purple);
            lblStartupVal = MakeHealthCard(metricRow, 2, "开机启动项", "—", Brand.Cyan);
            wrap.Controls.Add(metricRow, 0, 1);

            txtCheckReport = new TextBox();
            txtCheckReport.Multiline = true;
            txtCheckReport.ReadOnly = true;
            txtCheckReport.ScrollBars = ScrollBars.Vertical;
            txtCheckReport.BorderStyle = BorderStyle.FixedSingle;
            txtCheckReport.BackColor = Brand.Card;
            txtCheckReport.ForeColor = Brand.InText;
            txtCheckReport.Font = Util.PickFont(9.5f, FontStyle.Regular);
            txtCheckReport.Dock = DockStyle.Fill;
            txtCheckReport.Margin = new Padding(14, 10, 14, 12);
            txtCheckReport.Text = "体检报告会显示在这里。\r\n\r\n「一键体检并清理」只清默认勾选的安全项（不含高级项），\r\n回收站里的项目会被永久删除；不会结束任何进程，也不会动你正在用的程序。";
            wrap.Controls.Add(txtCheckReport, 0, 2);
        }

        /// <summary>
        /// Adds one metric card to the given column and returns the big value label. Only the first
        /// column has no left margin; the others get an 8px gap.
        /// </summary>
        Label MakeHealthCard(TableLayoutPanel parent, int col, string title, string value, Color accent)
        {
            var card = new Panel();
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(col == 0 ? 0 : 8, 0, 0, 0);
            card.BackColor = Brand.Card;
            card.Paint += (s, e) =>
            {
                // Paints a 4px accent stripe the full height of the card's left edge.
                using (var br = new SolidBrush(accent))
                    e.Graphics.FillRectangle(br, 0, 0, 4, card.Height);
            };
            var lblT = new Label();
            lblT.Text = title;
            lblT.Font = Util.PickFont(9f, FontStyle.Regular);
            lblT.ForeColor = Brand.InMuted;
            lblT.AutoSize = true;
            lblT.Location = new Point(16, 12);
            card.Controls.Add(lblT);

            var lblV = new Label();
            lblV.Text = value;
            lblV.Font = Util.PickFont(16f, FontStyle.Bold);
            lblV.ForeColor = Brand.InText;
            lblV.AutoSize = true;
            lblV.Location = new Point(16, 38);
            card.Controls.Add(lblV);

            parent.Controls.Add(card, col, 0);
            return lblV;
        }

        /// <summary>
        /// Totals the on-disk size of every path of every chosen target, with at most three targets
        /// measured at once. Each worker adds up its own target first and takes the lock only once
        /// to add it to the shared total. For an empty list it returns 0 without calling progress.
        /// </summary>
        static long MeasureChosen(List<CleanTarget> chosen, Action<int> progress)
        {
            long total = 0;
            object gate = new object();
            int done = 0;
            var opts = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 3 };
            System.Threading.Tasks.Parallel.ForEach(chosen, opts, delegate(CleanTarget t)
            {
                long bytes = 0;
                for (int i = 0; i < t.Paths.Length; i++)
                {
                    bytes += FastScan.MeasureTree(t.Paths[i]);
                }
                lock (gate)
                {
                    total += bytes;
                    done++;
                    // The callback runs inside the lock, so calls never overlap. done climbs from
                    // 1 to chosen.Count in the order targets finish, not in list order.
                    if (progress != null) progress(done);
                }
            });
            return total;
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-posts itself with BeginInvoke and
        /// returns at once. Errors such as a closed form are swallowed.
        /// </summary>
        void SetCheckStatus(string title, string sub)
        {
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<string, string>)SetCheckStatus, title, sub); } catch { }
                return;
            }
            try
            {
                if (lblCheckTitle != null) lblCheckTitle.Text = title;
                if (lblCheckSub != null) lblCheckSub.Text = sub;
            }
            catch { }
        }

        /// <summary>The three cards of the 体检 page: junk, memory, startup items that can be disabled.</summary>
        void SetHealthCards(long garbage, MemoryInfo mem, int canDisable, int startupTotal)
        {
            // Same thread hop as SetCheckStatus. The memory card is left unchanged when mem is
            // null, and the other two cards are still updated.
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<long, MemoryInfo, int, int>)SetHealthCards, garbage, mem, canDisable, startupTotal); } catch { }
                return;
            }
            if (lblGarbageVal != null) lblGarbageVal.Text = Util.Fmt(garbage);
            if (lblMemVal != null && mem != null)
                lblMemVal.Text = mem.LoadPercent + "%（可用 " + mem.AvailGB.ToString("0.0") + " GB）";
            // For example, 3 disableable items out of 12 shows "3 / 12 项可禁用".
            if (lblStartupVal != null) lblStartupVal.Text = canDisable + " / " + startupTotal + " 项可禁用";
        }

        /// <summary>
        /// Appends instead of replacing, so each run's report is added after the earlier text in
        /// the box.
        /// </summary>
        void AppendCheckReport(string text)
        {
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<string>)AppendCheckReport, text); } catch { }
                return;
            }
            try
            {
                if (txtCheckReport != null) txtCheckReport.AppendText(text);
            }
            catch { }
        }

        /// <summary>
        /// Runs a health check, with cleaning when clean is true. Only targets that are both
        /// DefaultChecked and not Advanced are used, for both the scan and the clean. The busy
        /// check blocks overlapping runs.
        /// </summary>
        void DoHealthCheck(bool clean)
        {
            if (busy) return;
            var chosen = new List<CleanTarget>();
            foreach (var t in targets)
                if (t.DefaultChecked && !t.Advanced) chosen.Add(t);
            if (clean)
            {
                var ask = "将清理 " + chosen.Count + " 项默认安全项（不含高级项、不含你正在用的程序），然后做一次内存加速。\r\n\r\n回收站里的项目会被永久删除。\r\n\r\n确定继续吗？";
                // Button2 ("No") is the default, so pressing Enter cancels. Any answer but Yes
                // returns before any work starts.
                if (MessageBox.Show(this, ask, "一键体检并清理", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }

            RunAsync(delegate
            {
                SetCheckStatus("正在体检 C 盘垃圾、内存、开机启动项...", "全程在后台：电脑不会卡，扫描中程序会有「未响应」");
                int garbageMb = 0;
                // The progress callback overwrites this text on each finished target. After
                // measuring, it reads N/N for N targets, or 0/0 for an empty list. The same text
                // is later stored in the usage record.
                string garbage = String.Format("已扫描 {0}/{1} 项", 0, chosen.Count);
                long total = MeasureChosen(chosen, delegate(int count)
                {
                    garbage = String.Format("已扫描 {0}/{1} 项", count, chosen.Count);
                });
                // Bytes are turned into whole MB by truncating. For example, 5,767,168 bytes is
                // 5.5 MB and shows as 5.
                garbageMb = (int)(total / 1048576);
                MemoryInfo memNow = MemCleaner.Snapshot();
                int memPct = memNow.LoadPercent;
                int canDisable = 0; long canDisableBytes = 0;
                // The return value is the total number of startup items. The out values give how
                // many can be disabled and their size.
                int startupTotal = StartupManager.CountDisableable(out canDisable, out canDisableBytes);
                SetHealthCards(total, memNow, canDisable, startupTotal);
                // Available memory is taken before any cleaning as the baseline for measuring the
                // memory gain.
                long mem = AvailableMemoryBytes();
                int memFreeMb = (int)(mem / 1048576);
                var sb = new StringBuilder();
                sb.AppendLine("体检结果：");
                sb.AppendLine(String.Format("C 盘垃圾：约 {0} MB（{1}）", garbageMb, garbage));
                sb.AppendLine(String.Format("内存：已用 {0}% · 可用 {1} MB", memPct, memFreeMb));
                sb.AppendLine(String.Format("开机启动：{0} 项可暂停（{1:F1} MB 可回收）", canDisable, canDisableBytes / 1048576.0));
                // Scan-only stops here, after the cards and report are filled, so nothing is
                // deleted.
                if (!clean)
                {
                    SetCheckStatus("体检完成，已发现可释放项目", "点上面「一键体检并清理」一次性清掉；只体检不会删除任何东西");
                    AppendCheckReport(sb.ToString() + "\r\n只体检不删除，决定清理再点「一键体检并清理」。\r\n");
                    return;
                }
                SetCheckStatus("正在一键清理（11 项安全项 + 内存加速）...", "全程后台，不卡顿不未响应；完成后会直接把成绩展示在这里");
                long freedTotal = 0;
                int cleanedCount = 0;
                // cleanedCount counts every target whose Clean call returned, even if it freed 0
                // bytes. An exception from Clean ends the loop early.
                foreach (var target in chosen)
                {
                    SetStatus(String.Format("清理「{0}」中 ...", target.Name));
                    freedTotal += DiskCleaner.Clean(target, (string s) => LogRaw("  " + s));
                    cleanedCount++;
                }
                SetStatus("内存加速中 ...");
                MemCleaner.Clean((string s) => LogRaw("  " + s), MemCleaner.StrengthFromConfig());
                // After the clean, memory is sampled again to find the gain against the baseline
                // taken before it.
                long after = AvailableMemoryBytes();
                int afterPct = MemCleaner.Snapshot().LoadPercent;
                // A memory gain only counts when positive. For example, 300 MB freed on disk plus
                // 200 MB more available memory gives 500. If memory dropped instead, only the 300
                // MB counts.
                int recoveredMb = (int)((freedTotal + (after - mem > 0 ? (after - mem) : 0)) / 1048576);
                // This clamps a negative total, which can happen if the int cast overflows, so the
                // figure shown never goes below 0.
                if (recoveredMb < 0) recoveredMb = 0;
                SetCheckStatus("一键体检与清理完成", String.Format("共释放约 {0} MB · 内存 {1}% → {2}%", recoveredMb, memPct, afterPct));
                sb.AppendLine();
                sb.AppendLine("清理结果：");
                sb.AppendLine(String.Format("已清理 {0}/{1} 项安全项，内存加速完成", cleanedCount, chosen.Count));
                sb.AppendLine(String.Format("本次共释放约 {0} MB ，内存 {1}% → {2}%", recoveredMb, memPct, afterPct));
                sb.AppendLine("（结果已写入本页面和日志区，点「日志」可查看完整操作记录）");
                AppendCheckReport(sb.ToString());
                Log("一键体检并清理：清理了 " + cleanedCount + " 项安全项，约释放 " + recoveredMb + " MB");
                List<StatusRow> remaining = null;
                try
                {
                    // Restorable items are looked up only when a backup exists. Any failure leaves
                    // remaining null, which counts as zero.
                    if (Backup.HasAny()) remaining = Backup.ReconcileState();
                }
                catch { }
                int remainingCount = remaining == null ? 0 : remaining.Count;
                string statusLine;
                // With nothing reported as restorable, the general hint about the restore button
                // is shown instead of a count.
                if (remainingCount == 0) statusLine = "可随时点击「恢复已清理」还原任意项目";
                else statusLine = "另有 " + remainingCount + " 项可恢复（高级项/启动项/手动清理的项目）";
                SetStatus("体检清理完成，释放约 " + recoveredMb + " MB · " + statusLine);
                try
                {
                    // The usage record is written only when HasRoomForRecord(2) returns true. Any
                    // failure in logging is swallowed so the cleanup result still stands.
                    if (UsageLog.HasRoomForRecord(2))
                    {
                        UsageLog.Append(new UsageRecord
                        {
                            Time = DateTime.Now,
                            Garbage = garbage,
                            GarbageBytes = total,
                            MemPct = memPct,
                            StartupCount = canDisable,
                            StartupBytes = canDisableBytes,
                            Kinds = garbage,
                            FreedMb = recoveredMb,
                            Kept = new List<string>()
                        });
                        // The same figures are passed to PersistUsage right after the UsageLog
                        // entry, inside the same try, so a throw from Append skips both this call
                        // and the log line.
                        PersistUsage(garbage, total, memPct, canDisable, canDisableBytes, garbage, recoveredMb, new List<string>());
                        Log("本次清理已计入历史记录（约释放 " + recoveredMb + " MB）· " + statusLine);
                    }
                }
                catch { }
            });
        }
    }
}
