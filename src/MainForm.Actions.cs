/*
 * Provides the actions behind the cleaner's tabs: scanning and cleaning the listed clean targets,
 * memory boost, the C-drive space analysis with per-item cleaning, and a set of ForTest entry
 * points that drive the same steps synchronously. Long work is handed to RunAsync or a background
 * Thread, and every UI change made from there goes back through BeginInvoke. DoClean asks for
 * elevation first and stores the chosen keys under "pending_clean"; ResumePendingClean reads them
 * back, re-checks the list and calls DoClean again. Space analysis fills spaceReport,
 * ShowCategoryDetail expands a category lazily, and DoCleanDetailItem picks an action with
 * CleanActionText, runs ExecuteDetailClean, then re-measures what is left and subtracts the freed
 * bytes from the category.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PcCleaner
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the disk line and the clean button caption from the current Checked flags of
        /// targets. It returns silently while either control is still null, so it can be called
        /// before the form's controls exist. 1073741824 is 1024³, so 53687091200 free bytes print
        /// as 50.00 GB.
        /// </summary>
        private void UpdateSummary()
        {
            if (lblDiskFree == null || btnClean == null) return;
            long free = DiskCleaner.GetFreeSpace("C");
            long total = DiskCleaner.GetTotalSpace("C");
            string sel = "勾选项目预计可释放 " + Util.Fmt(SelectedSize());
            // When the total cannot be read and comes back as 0 or less, only the selection
            // estimate is shown, without the free/total figures.
            if (total > 0)
            {
                lblDiskFree.Text = string.Format("C 盘可用 {0:0.00} GB / 共 {1:0.00} GB　·　{2}",
                    free / 1073741824.0, total / 1073741824.0, sel);
            }
            else
            {
                lblDiskFree.Text = sel;
            }
            // The caption counts checked targets only, whatever their sizes; three checked items
            // give "清理选中项 (3)".
            int n = 0;
            foreach (CleanTarget t in targets)
            {
                if (t.Checked) n++;
            }
            btnClean.Text = "清理选中项 (" + n + ")";
        }

        // ---------------- 测试入口 ----------------
        internal void ScanForTest()
        {
            // 只扫描，不动手；用于自动化验证枚举与统计是否正常。
            int n = targets.Count;
            // Unlike DoScan, this runs on the calling thread and pumps messages with DoEvents
            // after each target so status and progress repaint. defBytes sums only DefaultChecked
            // targets, whatever their current Checked state.
            long defBytes = 0;
            for (int i = 0; i < n; i++)
            {
                CleanTarget t = targets[i];
                SetStatus("正在扫描 (" + (i + 1) + "/" + n + ") · " + t.Name);
                // Integer percentage: with n = 3 the bar steps 33, 66, 100. With n = 0 the loop
                // body never runs, so there is no division by zero.
                SetProgress((i + 1) * 100 / n);
                long add = DiskCleaner.Measure(t);
                if (t.DefaultChecked) defBytes += add;
                System.Windows.Forms.Application.DoEvents();
            }
            UpdateListSizes();
            UpdateSummary();
            // A failed sensor read only leaves the temperature labels as they were; the scan
            // result is unaffected.
            try { ApplyTemps(Sensors.Read(null)); } catch { }
            // 把内存条的几何与按钮位置落盘，供外部截图校验。
            try
            {
                // The report is written as UTF-8 to uihint.txt next to the executable. A missing
                // bar or button is logged as 0 or "-" rather than throwing.
                System.Text.StringBuilder uiSb = new System.Text.StringBuilder();
                uiSb.AppendLine("内存卡片宽度 = " + (bar != null && bar.Parent != null ? bar.Parent.Width : 0));
                uiSb.AppendLine("内存进度条 Bounds = " + (bar != null ? bar.Bounds.ToString() : "-"));
                uiSb.AppendLine("立即加速 Bounds = " + (btnBoost != null ? btnBoost.Bounds.ToString() : "-"));
                uiSb.AppendLine("刷新按钮 Bounds = " + (btnRefresh != null ? btnRefresh.Bounds.ToString() : "-"));
                // Each temperature label adds one line with its visibility, text, bounds and
                // foreground RGB. lblTemps must be non-null here; otherwise the exception lands in
                // the catch below and no file is written.
                for (int ti = 0; ti < lblTemps.Length; ti++)
                {
                    uiSb.AppendLine("温度标签[" + ti + "] visible=" + lblTemps[ti].Visible
                        + " text=\"" + lblTemps[ti].Text + "\""
                        + " bounds=" + lblTemps[ti].Bounds
                        + " fore=" + lblTemps[ti].ForeColor.R + "," + lblTemps[ti].ForeColor.G + "," + lblTemps[ti].ForeColor.B);
                }
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "uihint.txt"),
                    uiSb.ToString(), System.Text.Encoding.UTF8);
            }
            catch (Exception ex) { Trace.Write("uihint 写入失败: " + ex.Message); }
            SetStatus("扫描完成，默认清理项合计 " + Util.Fmt(defBytes));
            System.Windows.Forms.Application.DoEvents();
        }

        internal void MemoryForTest()
        {
            try { tabs.SelectedIndex = TAB_MEM; } catch { }
            System.Windows.Forms.Application.DoEvents();
            // Switches to the memory tab first and pumps messages, so the tab is visible before
            // the top 30 processes are filled in. Errors are swallowed.
            try { FillMemoryRank(MemCleaner.TopProcesses(30)); } catch { }
            System.Windows.Forms.Application.DoEvents();
        }

        internal void FeedbackForTest()
        {
            try { tabs.SelectedIndex = TAB_FEEDBACK; } catch { }
            System.Windows.Forms.Application.DoEvents();
        }

        internal void CleanPageForTest()
        {
            // 清理页渲染自检：只切页，让 UI 线程把列表画一遍。
            try { tabs.SelectedIndex = TAB_CLEAN; } catch { }
            System.Windows.Forms.Application.DoEvents();
        }

        internal void StartupForTest()
        {
            try { tabs.SelectedIndex = TAB_STARTUP; } catch { }
            System.Windows.Forms.Application.DoEvents();
            // Same pattern for the startup page: the tab paints, then the list is loaded and
            // filled, with errors ignored.
            try { FillStartupList(StartupManager.Load()); } catch { }
            System.Windows.Forms.Application.DoEvents();
        }

        internal void HealthForTest()
        {
            // 体检页的回归校验：切到体检页 → 统计默认安全项、内存与启动项 → 写回卡片与报告框（只读，不删除任何东西）。
            try { tabs.SelectedIndex = TAB_CHECK; } catch { }
            System.Windows.Forms.Application.DoEvents();
            List<CleanTarget> work = new List<CleanTarget>();
            // Only default-checked, non-advanced targets count here. This matches the safe set the
            // one-click check would clean. MeasureChosen gets no progress callback.
            foreach (CleanTarget t in targets) if (t.DefaultChecked && !t.Advanced) work.Add(t);
            long before = MeasureChosen(work, null);
            int cleanNo = work.Count;
            MemoryInfo memBefore = null;
            try { memBefore = MemCleaner.Snapshot(); } catch { }
            int canDisable = 0;
            int startupTotal = 0;
            try
            {
                // Every startup item counts toward the total. An item counts as disableable only
                // when it is enabled and its Suggestion equals "可禁用" exactly.
                foreach (StartupItem it in StartupManager.Load())
                {
                    startupTotal++;
                    if (it.Enabled && it.Suggestion == "可禁用") canDisable++;
                }
            }
            catch { }
            SetHealthCards(before, memBefore, canDisable, startupTotal);
            SetCheckStatus("体检完成：可释放 " + Util.Fmt(before),
                "下面是可以清的东西；点「一键体检并清理」就会清掉它们并做一次内存加速");
            if (txtCheckReport != null)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("=== 体检结果（" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "）===");
                sb.AppendLine();
                sb.AppendLine("· C 盘垃圾：可释放 " + Util.Fmt(before) + "（" + cleanNo + " 个默认安全项）");
                // If Snapshot threw, memBefore stays null and the memory line is simply left out
                // of the report.
                if (memBefore != null)
                {
                    sb.AppendLine("· 内存：" + memBefore.LoadPercent + "% 已用，可用 " + memBefore.AvailGB.ToString("0.0") + " GB");
                }
                sb.AppendLine("· 开机启动项：共 " + startupTotal + " 项，其中 " + canDisable + " 项建议可禁用（去「启动项」页处理）");
                sb.AppendLine();
                sb.AppendLine("（本次只体检，没有删除任何东西）");
                txtCheckReport.Text = sb.ToString();
            }
            System.Windows.Forms.Application.DoEvents();
        }

        internal void SpaceForTest()
        {
            try { tabs.SelectedIndex = TAB_SPACE; } catch { }
            System.Windows.Forms.Application.DoEvents();
            // Runs the analysis synchronously with no log or progress callbacks. It stores the
            // result in spaceReport so FindCategoryOf and the detail actions see it. FillSpaceUi
            // selects category 0, and the last category is then expanded inline rather than on a
            // thread.
            SpaceReport rep = SpaceAnalyzer.Run(null, null);
            spaceReport = rep;
            FillSpaceUi(rep);
            if (rep.Composition.Count > 0)
            {
                int last = rep.Composition.Count - 1; // 演示展开最后一类
                spaceChart.SelectedIndex = last;
                SpaceAnalyzer.ExpandCategory(rep.Composition[last], null);
                FillCategoryDetail(rep.Composition[last]);
            }
            SetSpaceStatus(string.Format("候选 {0} 项 / {1}　｜　在用 {2}（无登记 {3}）",
                rep.Candidates.Count, Util.Fmt(rep.ResidueBytes),
                rep.InUseList.Count, rep.UnregisteredCount));
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// 「默认清理项」的估算权重。Size 为 0 只意味着「还没测过」，不意味着它是 0。
        /// </summary>
        private static long WeightOf(CleanTarget t)
        {
            // A measured size is used as is. An unmeasured Command target weighs 100L*1024*1024 =
            // 104857600 bytes.
            if (t.Size > 0) return t.Size;
            // 命令类清理项执行前测不出体积，这里给它一个保守权重。
            if (t.Kind == TargetKind.Command) return 100L * 1024 * 1024;
            // Any other unmeasured target weighs 1 rather than 0, so it still counts in the
            // estimate, but barely.
            return 1;
        }
        /// <summary>
        /// Can be called from worker threads: off the UI thread it re-posts itself through
        /// BeginInvoke and returns. A failed post, for example after the handle is gone, is
        /// swallowed. Without a usable tray icon it does nothing.
        /// </summary>
        private void ShowBalloon(string title, string text)
        {
            if (tray == null || !trayAvailable) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke((Action<string, string>)ShowBalloon, title, text); }
                catch { }
                return;
            }
            tray.ShowBalloon(title, text);
        }

        // ==============================================================
        // 业务
        // ==============================================================

        private void DoBoost(bool fromTray)
        {
            // 在后台线程执行，避免界面卡死。
            RunAsync(() =>
            {
                // The strength level comes from configuration; its display name goes into the
                // first log line. Each line MemCleaner reports is indented by two spaces.
                int strength = MemCleaner.StrengthFromConfig();
                Log("正在加速内存（" + MemCleaner.StrengthName(strength) + "）...");
                MemoryCleanReport rep = MemCleaner.Clean((string s) => LogRaw("  " + s), strength);
                string msg = "已释放 " + Util.Fmt(rep.FreedBytes) + "，占用 " + rep.Before.LoadPercent + "% → " + rep.After.LoadPercent + "%";
                // msg is built on the worker and captured, so the label and memory view are
                // updated on the UI thread with the same text the log and balloon use.
                BeginInvoke((Action)(() => { lblFreed.Text = msg; UpdateMemoryUi(rep.After); }));
                // 从托盘发起时窗口不在眼前，用气泡告诉结果
                if (fromTray) ShowBalloon("内存加速完成", msg);
                Log("内存加速完成：" + msg);
            });
        }

        private void DoScan()
        {
            RunAsync(() =>
            {
                Log("开始扫描 C 盘垃圾 ...");
                long defBytes = 0;
                int n = targets.Count;
                // One delegate is reused for every per-item refresh post instead of allocating a
                // new one each time.
                Action refresh = () => { UpdateListSizes(); UpdateSummary(); };
                for (int i = 0; i < n; i++)
                {
                    CleanTarget t = targets[i];
                    SetStatus("正在扫描 (" + (i + 1) + "/" + n + ") · " + t.Name);
                    SetProgress((i + 1) * 100 / n);
                    long add = DiskCleaner.Measure(t);
                    if (t.DefaultChecked) defBytes += add;
                    // 每测完一项就刷新一次列表与摘要。
                    try { this.BeginInvoke(refresh); } catch { }
                }
                // Posted after all per-item refreshes from the same thread. BeginInvoke runs posts
                // in order, so this final pass leaves progress at 100 and the completed status
                // last.
                this.BeginInvoke((Action)(() =>
                {
                    UpdateListSizes();
                    UpdateSummary();
                    SetProgress(100);
                    SetStatus("扫描完成，默认清理项合计 " + Util.Fmt(defBytes));
                    Log("扫描完成，默认勾选项合计 " + Util.Fmt(defBytes));
                    Log("");
                }));
            });
        }

        internal void ResumePendingClean()
        {
            try
            {
                // The value is cleared before any work starts, so the same pending request is not
                // resumed a second time if this run fails or the app restarts.
                string keys = Config.GetValue("pending_clean", "");
                if (string.IsNullOrEmpty(keys)) return;
                Config.SetValue("pending_clean", "");
                // Keys match exactly and case-sensitively via Array.IndexOf. With "a,b" only
                // targets keyed a and b end up checked, and every other row is unchecked.
                string[] arr = keys.Split(',');
                // 必须先把勾选回填到列表与清理项上：DoClean 只看 t.Checked。
                suppressCheck = true;
                try
                {
                    // Both the ListView item and its CleanTarget are set, keeping the two in step.
                    // suppressCheck is cleared in finally even if the loop throws.
                    list.BeginUpdate();
                    foreach (ListViewItem it in list.Items)
                    {
                        CleanTarget t = it.Tag as CleanTarget;
                        if (t == null) continue;
                        bool hit = Array.IndexOf(arr, t.Key) >= 0;
                        it.Checked = hit;
                        t.Checked = hit;
                    }
                    list.EndUpdate();
                }
                finally { suppressCheck = false; }
                UpdateSummary();
                tabs.SelectedIndex = TAB_CLEAN;
                Log("已获得管理员授权，继续上次的清理 ...");
                // DoClean re-checks admin rights. If this process still is not elevated, it asks
                // to elevate again with the same keys.
                DoClean();
            }
            catch (Exception ex) { Trace.Write("ResumePendingClean 失败：" + ex.Message); }
        }

        /// <summary>
        /// Rights are checked before the empty-selection check. A non-admin caller is sent to
        /// elevation with whatever is checked, even nothing; an empty key list then makes
        /// ResumePendingClean return at once.
        /// </summary>
        private void DoClean()
        {
            // 普通用户身份下先提权，并把本次选择交给提权后的进程继续执行。
            var chosen = new List<CleanTarget>();
            foreach (CleanTarget t in targets)
            {
                if (t.Checked) chosen.Add(t);
            }
            if (!Elevation.IsAdmin())
            {
                string keys = "";
                // Keys are joined with commas, so targets a and b are stored as "a,b", the format
                // ResumePendingClean splits.
                foreach (CleanTarget t in chosen) keys += (keys.Length > 0 ? "," : "") + t.Key;
                Elevation.AskAndElevate(this, "清理系统垃圾", "pending_clean", keys);
                return;
            }
            if (chosen.Count == 0)
            {
                MessageBox.Show(this, "请先勾选需要清理的项目。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 清理前需要二次确认，防止误操作
            long bytes = 0;
            // The estimate sums t.Size. Unmeasured items add 0 and are listed as "需执行后确定", so the
            // total can understate command-type targets.
            StringBuilder names = new StringBuilder();
            bool hasAdv = false;
            bool hasRecycle = false;
            foreach (CleanTarget t in chosen)
            {
                bytes += t.Size;
                names.AppendLine("· " + t.Name + "　" + (t.Size > 0 ? Util.Fmt(t.Size) : "需执行后确定"));
                if (t.Advanced) hasAdv = true;
                if (t.Kind == TargetKind.RecycleBin) hasRecycle = true;
            }
            string msg = "即将清理以下 " + chosen.Count + " 项，预计释放 " + Util.Fmt(bytes) + "：\r\n\r\n" + names.ToString() + "\r\n";
            if (hasRecycle) msg += "注意：回收站内的文件将被永久删除，无法还原。\r\n";
            if (hasAdv) msg += "注意：包含高级清理项，可能影响系统回退能力。\r\n";
            msg += "\r\n确定继续吗？";
            // Button2 is the default, so pressing Enter answers No; anything but Yes aborts with
            // nothing touched.
            if (MessageBox.Show(this, msg, "确认清理", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            // The worker cleans the captured chosen list in order. Checkbox changes made while it
            // runs do not alter what gets cleaned.
            RunAsync(() =>
            {
                int okCount = 0; long doneBytes = 0;
                foreach (CleanTarget t in chosen)
                {
                    SetStatus("正在清理 · " + t.Name);
                    Log("清理：" + t.Name);
                    StringBuilder sb = new StringBuilder();
                    long measured = t.Size;   // Clean 结束时会把 Size 重测成剩余体积
                    // Lines from Execute are joined with newlines into one block and logged once
                    // per target, keeping the log grouped by item.
                    bool ok = DiskCleaner.Execute(t, (string s) => { if (sb.Length > 0) sb.AppendLine(); sb.Append(s); });
                    if (sb.Length > 0) LogRaw(sb.ToString());
                    if (ok)
                    {
                        // Only targets that report success add their pre-clean size. A successful
                        // command target whose Size was 0 therefore adds nothing to the total.
                        okCount++; doneBytes += measured;
                    }
                }
                BeginInvoke((Action)(() =>
                {
                    MessageBox.Show(this,
                        "本次共清理 " + okCount + " 项，合计释放 " + Util.Fmt(doneBytes) + "。",
                        "清理完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // After the summary dialog closes, the last-clean time is saved off the UI
                    // thread, then the list sizes and summary are refreshed on the UI thread.
                    RunAsync(() =>
                    {
                        Config.SetValue("last_clean", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                        this.BeginInvoke((Action)(() => { UpdateListSizes(); UpdateSummary(); }));
                    });
                }));
            });
        }

        // ==============================================================
        // C 盘空间靠什么吃掉的
        //
        // 结果里带着不能直接删的东西，所以逐项区别对待：系统必需项不可清理，
        // 其余按类型清空、调整配额或移入回收站，不批量清空。
        // ==============================================================

        private SpaceCategory FindCategoryOf(SpaceItem it)
        {
            // Linear search for the category whose expanded Items holds this item. Categories not
            // yet expanded (Items null) are skipped, and with no report the result is null.
            if (spaceReport == null) return null;
            foreach (SpaceCategory cat in spaceReport.Composition)
            {
                if (cat.Items != null && cat.Items.Contains(it)) return cat;
            }
            return null;
        }

        /// <summary>
        /// An already expanded category (Items non-null) is shown at once. Otherwise ExpandCategory
        /// runs on a background thread and the detail list fills when it finishes. An out-of-range
        /// index or a missing report does nothing.
        /// </summary>
        private void ShowCategoryDetail(int index)
        {
            if (spaceReport == null || index < 0 || index >= spaceReport.Composition.Count) return;
            SpaceCategory cat = spaceReport.Composition[index];
            if (cat.Items != null)
            {
                FillCategoryDetail(cat);
                return;
            }
            SetStatus("正在展开「" + cat.Name + "」的具体内容 ...");
            // Busy is ended only if this call turned it on. Expanding during another busy
            // operation therefore does not clear that operation's busy state early.
            bool iSetBusy = !busy;
            if (iSetBusy) SetBusy(true);
            Thread th = new Thread(() =>
            {
                try
                {
                    // FillCategoryDetail below reads cat.Items, not the returned list, so the
                    // expanded items must be stored on the category; n is taken from the return
                    // value for the status text.
                    List<SpaceItem> items = SpaceAnalyzer.ExpandCategory(cat, (string s) => LogRaw("  " + s));
                    int n = items != null ? items.Count : 0;
                    this.BeginInvoke((Action)(() =>
                    {
                        FillCategoryDetail(cat);
                        SetStatus("已展开「" + cat.Name + "」：" + n + " 项，合计 " + Util.Fmt(cat.Bytes));
                        if (iSetBusy) SetBusy(false);
                    }));
                }
                catch (Exception ex)
                {
                    Trace.Write("展开分类失败: " + ex.Message);
                    try
                    {
                        // The failure path reports on the status line and also releases busy. A
                        // post that fails, for example once the form is closed, is ignored.
                        this.BeginInvoke((Action)(() =>
                        {
                            SetStatus("展开失败：" + ex.Message);
                            if (iSetBusy) SetBusy(false);
                        }));
                    }
                    catch { }
                }
            });
            // A background thread, so a long expansion does not keep the process alive after the
            // window closes.
            th.IsBackground = true;
            th.Start();
        }

        private void FillCategoryDetail(SpaceCategory cat)
        {
            if (listDetail == null || cat == null) return;
            listDetail.BeginUpdate();
            try
            {
                listDetail.Items.Clear();
                listDetail.Columns[0].Text = cat.Name + " · 具体内容";
                // An empty or unexpanded category gets one gray placeholder row with dash columns
                // and no Tag, so selecting it makes SelectedDetailItem return null.
                if (cat.Items == null || cat.Items.Count == 0)
                {
                    ListViewItem empty = new ListViewItem("（没有可展开的具体项）");
                    empty.SubItems.Add("—");
                    empty.SubItems.Add("—");
                    empty.ForeColor = Color.FromArgb(150, 152, 160);
                    listDetail.Items.Add(empty);
                }
                else
                {
                    foreach (SpaceItem it in cat.Items)
                    {
                        ListViewItem row = new ListViewItem(it.Name);
                        row.SubItems.Add(Util.Fmt(it.Bytes));
                        row.SubItems.Add(it.Verdict ?? "");
                        row.Tag = it;
                        // The tooltip shows the path, plus the note on a second line when there is
                        // one.
                        string tip = it.Path ?? "";
                        if (!string.IsNullOrEmpty(it.Note)) tip = tip + "\r\n" + it.Note;
                        row.ToolTipText = tip;
                        // The colour follows the verdict prefix: "可…" green, "需…" orange, "系统必需…"
                        // gray, anything else the default. "可调整" therefore shows green.
                        if (it.Verdict != null && it.Verdict.StartsWith("可", StringComparison.Ordinal))
                            row.ForeColor = Brand.GreenDark;
                        else if (it.Verdict != null && it.Verdict.StartsWith("需", StringComparison.Ordinal))
                            row.ForeColor = Brand.Orange;
                        else if (it.Verdict != null && it.Verdict.StartsWith("系统必需", StringComparison.Ordinal))
                            row.ForeColor = Color.FromArgb(150, 152, 160);
                        listDetail.Items.Add(row);
                    }
                }
            }
            finally { listDetail.EndUpdate(); }
        }

        private SpaceItem SelectedDetailItem()
        {
            if (listDetail == null || listDetail.SelectedItems.Count == 0) return null;
            // Only the first selected row matters. A row without a SpaceItem tag, such as the
            // placeholder, yields null through the as cast.
            return listDetail.SelectedItems[0].Tag as SpaceItem;
        }

        /// <summary>
        /// Returns null when the item may not be cleaned, else the action text shown to the user.
        /// ExecuteDetailClean also reads this text: it looks for "还原点配额" and the "清空" prefix, so
        /// rewording a message changes what runs. Paths are lowercased first, so "C:\Windows\Temp"
        /// matches the "\temp" case.
        /// </summary>
        private static string CleanActionText(SpaceItem it)
        {
            if (it == null) return null;
            string path = (it.Path ?? "").ToLowerInvariant();
            string verdict = it.Verdict ?? "";
            // 「未归类空间」(系统占用) is no folder: space that no folder accounts for.
            if (verdict.StartsWith("系统必需", StringComparison.Ordinal) || verdict.StartsWith("系统占用", StringComparison.Ordinal)) return null;
            // Results marked "已清理", including "已清理（仍有残留 …）", are not offered again. Items marked
            // "清理失败" can be retried.
            if (verdict.StartsWith("已清理", StringComparison.Ordinal)) return null;
            if (path.EndsWith("$recycle.bin")) return "清空回收站（文件将永久删除，不可还原）";
            if (path.EndsWith("hiberfil.sys")) return "关闭休眠功能，立即释放该文件（恢复命令 powercfg -h on）";
            if (verdict.StartsWith("可调整", StringComparison.Ordinal))
                return "把系统还原点配额限制为 5%（不会一次性删光，给系统留出保护空间）";
            // In ExecuteDetailClean only windows.old, $windows.~bt and $windows.~ws take the
            // ownership-and-delete route. Other paths listed here, such as $getcurrent, reach the
            // recycle-bin move, because this text does not start with "清空".
            if (path.Contains("$windows.~") || path.EndsWith("windows.old") || path.EndsWith("$getcurrent") || path.EndsWith("$winreagent"))
                return "删除这个系统升级残留目录";
            if (path.EndsWith("softwaredistribution") || path.EndsWith("\\logs") || path.EndsWith("\\temp") || path.EndsWith("\\systemtemp"))
                return "清空这个目录里的文件（正在使用的会自动跳过）";
            // Fallback for everything else, including single files.
            return "把整个目录移入回收站（可还原）";
        }

        private void UpdateCleanItemButton()
        {
            if (btnCleanItem == null) return;
            string act = CleanActionText(SelectedDetailItem());
            // Disabled while busy or when the selection cannot be cleaned; the caption shows which
            // of the two applies.
            btnCleanItem.Enabled = act != null && !busy;
            btnCleanItem.Text = act != null ? "清理这一项" : "此项不可清理";
        }

        private void DoCleanDetailItem()
        {
            SpaceItem it = SelectedDetailItem();
            if (it == null) return;
            string act = CleanActionText(it);
            if (act == null)
            {
                MessageBox.Show(this, "这一项属于系统必需，删了会影响系统运行。", "不可清理", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string msg = "即将处理：" + it.Name + "\r\n\r\n路径：" + it.Path + "\r\n当前体积：" + Util.Fmt(it.Bytes)
                + "\r\n\r\n执行动作：" + act + "\r\n\r\n"
                + (string.IsNullOrEmpty(it.Note) ? "" : it.Note + "\r\n\r\n") + "确定继续吗？";
            // Default button is No; only an explicit Yes goes on to run the action.
            if (MessageBox.Show(this, msg, "确认清理 " + it.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            RunAsync(() =>
            {
                Log("清理：" + it.Path);
                // After the action, what remains at the path is measured: a file's length or the
                // directory size. If the path is gone or measuring throws, after stays 0.
                bool ok = ExecuteDetailClean(it, act, (string s) => LogRaw(s));
                long after = 0;
                try
                {
                    if (File.Exists(it.Path)) after = new FileInfo(it.Path).Length;
                    else if (Directory.Exists(it.Path)) after = SpaceAnalyzer.DirSize(it.Path, 32);
                }
                catch { }
                // freed is the drop from the recorded size, clamped at 0: a 5 GB item leaving 1 GB
                // frees 4 GB, and an item that grew frees 0.
                long freed = it.Bytes - after;
                if (freed < 0) freed = 0;
                this.BeginInvoke((Action)(() =>
                {
                    it.Bytes = after;
                    // Nothing left means "已清理" even when ok is false. Some remainder is reported
                    // as leftover after success, or as failure otherwise.
                    it.Verdict = after > 0
                        ? (ok ? "已清理（仍有残留 " + Util.Fmt(after) + "）" : "清理失败（被占用或权限不足，见日志）")
                        : "已清理";
                    SpaceCategory cat = FindCategoryOf(it);
                    if (cat != null)
                    {
                        // The owning category shrinks by the same amount, never below 0, and the
                        // chart is redrawn from the updated composition.
                        cat.Bytes -= freed;
                        if (cat.Bytes < 0) cat.Bytes = 0;
                    }
                    if (spaceReport != null) spaceChart.SetData(spaceReport.Composition, spaceReport.Total, spaceReport.Used);
                    // Passing a null category is fine: FillCategoryDetail returns without touching
                    // the list.
                    FillCategoryDetail(cat);
                    UpdateCleanItemButton();
                    SetStatus((ok ? "已清理：" : "清理未完成：") + it.Name + "，释放 " + Util.Fmt(freed));
                    Log((ok ? "清理完成：" : "清理未完成：") + it.Path + "，释放 " + Util.Fmt(freed));
                    Log("");
                }));
            });
        }

        /// <summary>
        /// Tries the cases in a fixed order: recycle bin, hibernation file, restore-point quota
        /// (found from the action text), directories, then files. Anything else, or any exception,
        /// returns false after logging.
        /// </summary>
        private bool ExecuteDetailClean(SpaceItem it, string actionText, Action<string> log)
        {
            string path = it.Path ?? "";
            string lower = path.ToLowerInvariant();
            try
            {
                if (lower.EndsWith("$recycle.bin"))
                {
                    // 不确认、不显示进度、不播放声音
                    int hr = Native.SHEmptyRecycleBin(IntPtr.Zero, null, 7u);
                    if (log != null) log("  清空回收站返回码 0x" + hr.ToString("X8"));
                    // Only an HRESULT of 0 (S_OK) counts as success.
                    return hr == 0;
                }
                if (lower.EndsWith("hiberfil.sys"))
                {
                    // Success is powercfg exiting with code 0.
                    return RunTool("powercfg.exe", "-h off", log) == 0;
                }
                if (actionText != null && actionText.IndexOf("还原点配额", StringComparison.Ordinal) >= 0)
                {
                    // Caps shadow storage for C: on C: at 5% of the volume; success is exit code
                    // 0.
                    return RunTool("vssadmin.exe", "resize shadowstorage /for=C: /on=C: /maxsize=5%", log) == 0;
                }
                if (Directory.Exists(path))
                {
                    bool upgradeLeftover = lower.EndsWith("windows.old") || lower.EndsWith("$windows.~bt") || lower.EndsWith("$windows.~ws");
                    if (upgradeLeftover)
                    {
                        // Ownership is taken first, then the tree is walked and deleted and the
                        // root removed. Success means the folder is gone or a non-deleting Walk
                        // over it returns 0.
                        DiskCleaner.TakeOwnership(path, log);
                        DiskCleaner.Walk(path, true, log);
                        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
                        return !Directory.Exists(path) || DiskCleaner.Walk(path, false) == 0;
                    }
                    if (actionText != null && actionText.StartsWith("清空", StringComparison.Ordinal))
                    {
                        // Emptying always reports true. Files that could not be removed show up in
                        // the caller's re-measurement instead.
                        DiskCleaner.Walk(path, true, log);
                        return true;
                    }
                    return Native.MoveToRecycleBin(path, IntPtr.Zero);
                }
                if (File.Exists(path))
                {
                    return Native.MoveToRecycleBin(path, IntPtr.Zero);
                }
            }
            catch (Exception ex)
            {
                if (log != null) log("  清理异常：" + ex.Message);
            }
            return false;
        }

        private int RunTool(string exe, string args, Action<string> log)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                // The tool is resolved in the system folder by full path rather than through a
                // PATH search.
                psi.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exe);
                psi.Arguments = args;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.RedirectStandardInput = true;
                using (Process p = Process.Start(psi))
                {
                    // Standard input is closed at once so a tool that prompts gets end-of-input
                    // instead of waiting. Stdout is then read fully before stderr, and only after
                    // that does the code wait for exit.
                    try { p.StandardInput.Close(); } catch { }
                    string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (log != null)
                    {
                        // The combined output goes into one log line, with CRLFs replaced by " |
                        // ".
                        log("  " + exe + " " + args + " → 退出码 " + p.ExitCode
                            + (output.Trim().Length > 0 ? "：" + output.Trim().Replace("\r\n", " | ") : ""));
                    }
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                if (log != null) log("  " + exe + " 调用失败：" + ex.Message);
                // -1 marks a tool that could not be started; callers treat anything but 0 as
                // failure.
                return -1;
            }
        }

        private void SetSpaceStatus(string s)
        {
            // Status updates can come from worker threads: they are marshalled to the UI thread,
            // dropped once the form is disposed, and label errors are ignored.
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke((Action<string>)SetSpaceStatus, s); }
                catch { }
                return;
            }
            try
            {
                if (lblSpaceStatus != null) lblSpaceStatus.Text = s;
            }
            catch { }
        }

        private void DoAnalyze()
        {
            RunAsync(() =>
            {
                // The shared cancel flag is reset at the start of every run, so a cancel left over
                // from the previous run does not stop this one.
                FastScan.Cancel = false;
                Log("开始空间分析 ...");
                SetStatus("正在分析 C 盘空间构成（可点「取消分析」）...");
                SetSpaceStatus("正在分析，可随时点「取消分析」...");
                DateTime start = DateTime.Now;
                SpaceReport rep = null;
                try
                {
                    rep = SpaceAnalyzer.Run((string s) => LogRaw("  " + s), (int p) => SetProgress(p));
                }
                finally
                {
                    try
                    {
                        // Runs in finally, so the cancel button is disabled whether the analysis
                        // finishes, is cancelled or throws.
                        this.BeginInvoke((Action)(() => { if (btnCancel != null) btnCancel.Enabled = false; }));
                    }
                    catch { }
                }
                double cost = (DateTime.Now - start).TotalSeconds;
                // On cancel, spaceReport is not replaced, so the previous results stay on screen
                // and remain usable.
                if (rep != null && rep.Cancelled)
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        SetProgress(0);
                        SetStatus("空间分析已取消");
                        SetSpaceStatus("已取消：上次的结果仍然保留，可重新点「开始分析」");
                        Log("空间分析已取消（用时 " + cost.ToString("0.0") + " 秒）。");
                    }));
                    return;
                }
                // The report is stored on the worker before the UI fill is posted, so the detail
                // and cleaning handlers see the new report once the UI shows it.
                spaceReport = rep;
                this.BeginInvoke((Action)(() =>
                {
                    FillSpaceUi(rep);
                    SetProgress(100);
                    SetStatus("空间分析完成（用时 " + cost.ToString("0.0") + " 秒），待人工判断的候选 " + Util.Fmt(rep.ResidueBytes));
                    SetSpaceStatus(string.Format("用时 {0:0.0} 秒　｜　候选 {1} 项 / {2}　｜　在用 {3}（无登记 {4}）",
                        cost, rep.Candidates.Count, Util.Fmt(rep.ResidueBytes),
                        rep.InUseList.Count, rep.UnregisteredCount));
                    Log("空间分析完成：用时 " + cost.ToString("0.0") + " 秒，候选 " + rep.Candidates.Count + " 项，合计 " + Util.Fmt(rep.ResidueBytes));
                    Log("");
                }));
            });
            // The worker turns it off again when the analysis ends.
            if (btnCancel != null) btnCancel.Enabled = true;
        }

        private void RequestCancelAnalyze()
        {
            // Only sets the flag the scan polls and disables the button so the request is not sent
            // twice. DoAnalyze's worker finishes the cancelled run.
            FastScan.Cancel = true;
            if (btnCancel != null) btnCancel.Enabled = false;
            SetSpaceStatus("正在取消 ...（等待当前目录收尾）");
            Log("已请求取消空间分析。");
        }

        private void FillSpaceUi(SpaceReport rep)
        {
            // Selecting category 0 and calling ShowCategoryDetail(0) may start a background
            // expansion, so the detail list can fill after this method returns.
            spaceChart.SetData(rep.Composition, rep.Total, rep.Used);
            spaceChart.SelectedIndex = 0;
            ShowCategoryDetail(0);
            Color gray = Color.FromArgb(150, 152, 160);
            // suppressCheck is raised while rows are added unchecked and cleared in finally, even
            // if filling throws.
            suppressCheck = true;
            listResidue.BeginUpdate();
            try
            {
                listResidue.Items.Clear();
                foreach (ResidueCandidate cand in rep.Candidates)
                {
                    ListViewItem row = new ListViewItem(cand.Path);
                    row.SubItems.Add(Util.Fmt(cand.Bytes));
                    // An unknown last-write time (DateTime.MinValue) shows as a dash in the date
                    // column.
                    row.SubItems.Add(cand.LastWrite == DateTime.MinValue ? "—" : cand.LastWrite.ToString("yyyy-MM-dd"));
                    row.SubItems.Add(cand.DaysIdle + " 天");
                    row.SubItems.Add("无进程、无登记 → 待你判断");
                    row.Tag = cand;
                    row.Checked = false;
                    row.ToolTipText = "判定依据：" + cand.Evidence + "\r\n最后写入：" + cand.LastWrite.ToString("yyyy-MM-dd HH:mm")
                        + "\r\n\r\n注意：绿色版/便携版程序不会写安装登记，删除前请确认该目录不属于你在用的程序。\r\n移入回收站后可还原。";
                    listResidue.Items.Add(row);
                }
                foreach (ResidueCandidate used in rep.InUseList)
                {
                    ListViewItem row = new ListViewItem(used.Path);
                    row.SubItems.Add(Util.Fmt(used.Bytes));
                    row.SubItems.Add(used.LastWrite == DateTime.MinValue ? "—" : used.LastWrite.ToString("yyyy-MM-dd"));
                    row.SubItems.Add(used.DaysIdle + " 天");
                    row.SubItems.Add("在用：" + used.Evidence);
                    row.Tag = used;
                    // In-use rows come after the candidates. Rows with no install registration are
                    // orange, the rest gray; each row's tooltip explains why it is not cleaned.
                    row.ForeColor = used.Unregistered ? Brand.Orange : gray;
                    row.ToolTipText = used.Unregistered
                        ? "⚠ 有进程正在运行，但注册表里查不到任何安装登记。\r\n这类程序常见于绕过系统卸载登记的强制安装 —— 控制面板里可能找不到它。\r\n程序不会替你删它（正在运行），但你可以据此决定是否手动卸载。"
                        : "已判定为在用（" + used.Evidence + "），程序不允许清理。";
                    listResidue.Items.Add(row);
                }
            }
            finally
            {
                listResidue.EndUpdate();
                suppressCheck = false;
            }
            // The recycle button's state is recomputed after the residue list is rebuilt.
            UpdateRecycleButton();
        }
    }

}
