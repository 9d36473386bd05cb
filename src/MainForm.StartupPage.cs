/*
 * Builds and drives the startup-items page: a header bar with status text and three buttons, above
 * a details list. Reading goes through StartupManager.Load on a background thread. The startupBusy
 * flag lets only one read run at a time, and FillStartupList shows the result on the UI thread.
 * Disabling or restoring selected rows calls StartupManager directly, logs each change, then
 * reloads, so the list shows what was read back rather than the local edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PcCleaner
{
    // ---------------------------------------------------------------------
    // 启动项页
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Two-row table: a fixed 70-pixel header bar on top and the list filling the rest.
        /// </summary>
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
            // Draws a one-pixel line along the bar's bottom edge as a divider.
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
            // All three buttons share this top offset inside the bar.
            int by = 18;
            // Lays the buttons out from the right edge in array order with 8-pixel gaps, so Enable
            // ends up rightmost. At a bar width of 800, Enable goes to x 694, Disable to 594 and
            // Refresh to 514.
            bar.Resize += delegate
            {
                int x = bar.Width - 14;
                for (int i = 0; i < btns.Length; i++) { x -= btns[i].Width; btns[i].Location = new Point(x, by); x -= 8; }
            };
            // Disable and Enable both end in a reload, so Refresh is only needed for changes made
            // outside this page.
            btnStartupRefresh.Click += delegate { LoadStartupItems(); };
            btnStartupDisable.Click += delegate { SetSelectedStartup(false); };
            btnStartupEnable.Click += delegate { SetSelectedStartup(true); };
            foreach (GradientButton b in btns) bar.Controls.Add(b);
            tl.Controls.Add(bar, 0, 0);

            // Each row's Tag holds its StartupItem, which SetSelectedStartup reads back.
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
            // A second click while a read is running, or a call before the page is built, does
            // nothing.
            if (startupBusy || listStartup == null) return;
            startupBusy = true;
            lblStartupStatus.Text = "正在读取启动项 ...";
            new Thread(() =>
            {
                List<StartupItem> rows = null;
                string err = null;
                // A failed read leaves rows null and keeps the exception message for the status
                // line.
                try { rows = StartupManager.Load(); }
                catch (Exception ex) { err = ex.Message; }
                try
                {
                    // If BeginInvoke itself throws, for example once the form's handle is gone,
                    // the catch below still clears the busy flag.
                    BeginInvoke((Action)(() =>
                    {
                        // Cleared on the UI thread before filling, so the next refresh is allowed
                        // again.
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
            // Gray marks disabled rows.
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
                // A disabled row stays gray and counts only as disabled, even when its suggestion
                // says it can be disabled. Green rows are the enabled ones with that suggestion.
                if (!s.Enabled) { it.ForeColor = gray; off++; }
                else if (s.Suggestion == "可禁用") { it.ForeColor = Brand.GreenDark; can++; }
                listStartup.Items.Add(it);
            }
            listStartup.EndUpdate();
            // For example, 12 rows with 2 disabled and 3 green give "共 12 项，已禁用 2 项，建议可禁用 3 项".
            lblStartupStatus.Text = "共 " + rows.Count + " 项，已禁用 " + off + " 项，建议可禁用 " + can + " 项（绿色）· 禁用后随时可恢复";
        }

        /// <summary>禁用或恢复选中的启动项，然后重新读取列表。</summary>
        private void SetSelectedStartup(bool enable)
        {
            // The changes below run synchronously on the UI thread, one selected row at a time.
            if (listStartup.SelectedItems.Count == 0)
            {
                lblStartupStatus.Text = "请先在列表里选中要" + (enable ? "恢复" : "禁用") + "的启动项";
                return;
            }
            int done = 0;
            foreach (ListViewItem it in listStartup.SelectedItems)
            {
                StartupItem s = it.Tag as StartupItem;
                // Rows already in the wanted state, or without a StartupItem tag, are skipped, so
                // done counts only real changes.
                if (s == null || s.Enabled == enable) continue;
                string note;
                bool ok = enable ? StartupManager.Enable(s, out note) : StartupManager.Disable(s, out note);
                if (ok) done++;
                // The note from StartupManager is appended in brackets when it is not empty.
                Log((enable ? "恢复启动项「" : "禁用启动项「") + s.Name + "」：" + (ok ? "成功" : "失败") + (string.IsNullOrEmpty(note) ? "" : "（" + note + "）"));
            }
            SetStatus((enable ? "已恢复 " : "已禁用 ") + done + " 个启动项");
            // If a read is already running, the busy guard ignores this reload.
            LoadStartupItems();
        }
    }
}
