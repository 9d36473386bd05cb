/*
 * Handles the residue-directory list of the space analysis page: which rows may be checked, the
 * two action buttons, and the two removal flows (recycle, force). Rows marked InUse can never end
 * up checked, and CheckedResidue is the one filter every action reads. Both flows confirm on the
 * UI thread, do the file work inside RunAsync on a background thread, then hand the results back
 * with BeginInvoke to RemoveResidueRows. The shared suppressCheck flag silences ResidueItemChecked
 * whenever code, not the user, changes check states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PcCleaner
{
    // ---------------------------------------------------------------------
    // 空间分析页：残留目录的勾选、移入回收站、强制清除
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Reacts to a check change in the list. Unchecking an in-use row from inside this handler
        /// raises ItemChecked again, which is why suppressCheck is set around that step.
        /// </summary>
        private void ResidueItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (suppressCheck) return;
            // Rows without a ResidueCandidate tag keep whatever state the user gave them.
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

        /// <summary>
        /// Checks every selectable row when on is true, or clears all rows when it is false; in-use
        /// rows end unchecked either way. The handler is silenced so the button captions refresh
        /// once at the end instead of once per row.
        /// </summary>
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
                // Runs even if a row update throws, so the list never stays frozen and the flag
                // never stays set.
                listResidue.EndUpdate();
                suppressCheck = false;
            }
            UpdateRecycleButton();
        }

        /// <summary>
        /// Applies the InUse filter again, so an in-use row that is somehow checked is still never
        /// acted on. Returns an empty list before the list view exists.
        /// </summary>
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

        /// <summary>
        /// Both captions carry the same count; for example, three checked rows give "(3)" on each.
        /// The buttons stay off with nothing checked or while a background task runs.
        /// </summary>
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
            // The selection is taken once here; check changes made after this point don't alter
            // what gets removed.
            if (chosen.Count == 0) return;
            long bytes = 0;
            StringBuilder names = new StringBuilder();
            foreach (ResidueCandidate c in chosen)
            {
                // The total shown in the dialog is the sum of the sizes already recorded on the
                // candidates, not a fresh measurement.
                bytes += c.Bytes;
                names.AppendLine("· " + c.Path + "　" + Util.Fmt(c.Bytes));
            }
            string msg = "即将把以下 " + chosen.Count + " 个目录（合计 " + Util.Fmt(bytes) + "）移入回收站：\r\n\r\n" + names
                + "\r\n绿色版 / 便携版程序不写安装登记，请确认这些目录不属于你在用的程序。\r\n移入回收站后可以还原。\r\n\r\n确定继续吗？";
            // The default button is No, so pressing Enter cancels.
            if (MessageBox.Show(this, msg, "移入回收站", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            RunAsync(() =>
            {
                List<ResidueCandidate> gone = new List<ResidueCandidate>();
                long freed = 0;
                foreach (ResidueCandidate c in chosen)
                {
                    // A failed move is only logged; the loop goes on and that row stays in the
                    // list.
                    bool ok = Native.MoveToRecycleBin(c.Path, IntPtr.Zero);
                    Log((ok ? "已移入回收站：" : "移入回收站失败：") + c.Path);
                    if (ok) { gone.Add(c); freed += c.Bytes; }
                }
                // The list and status label belong to the UI thread, so the results are handed
                // back with BeginInvoke.
                BeginInvoke((Action)(() =>
                {
                    RemoveResidueRows(gone);
                    // For example, 3 chosen with 2 moved shows "2/3" and the combined size of
                    // those 2.
                    SetStatus("已移入回收站 " + gone.Count + "/" + chosen.Count + " 个目录，约 " + Util.Fmt(freed));
                }));
            });
        }

        private void DoForceRemove()
        {
            List<ResidueCandidate> chosen = CheckedResidue();
            if (chosen.Count == 0) return;
            // BuildPlan runs off the UI thread. The confirmation dialog must be shown on the UI
            // thread, hence the BeginInvoke back to ConfirmForceRemove.
            RunAsync(() =>
            {
                SetStatus("正在清点要清除的内容 ...");
                List<RemovalPlan> plans = new List<RemovalPlan>();
                // Plans are added in the same order as chosen, and ConfirmForceRemove pairs the
                // two lists by index.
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
            // A plan with any process to end adds the warning about losing unsaved work.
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
                    // Success is judged by the directory no longer existing, not by Execute, so
                    // chosen[i] must be the candidate that plans[i] was built from.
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
            // Rows are removed with the handler silenced, so the button captions are updated only
            // by the single call at the end.
            suppressCheck = true;
            try
            {
                // Walks backwards so that RemoveAt doesn't shift rows not yet visited.
                for (int i = listResidue.Items.Count - 1; i >= 0; i--)
                {
                    ResidueCandidate c = listResidue.Items[i].Tag as ResidueCandidate;
                    if (c != null && gone.Contains(c)) listResidue.Items.RemoveAt(i);
                }
            }
            finally { suppressCheck = false; }
            if (spaceReport != null)
            {
                // The residue total shrinks only for candidates actually taken out of the report,
                // so a candidate missing from it changes nothing.
                foreach (ResidueCandidate c in gone)
                    if (spaceReport.Candidates.Remove(c)) spaceReport.ResidueBytes -= c.Bytes;
            }
            UpdateRecycleButton();
        }
    }
}
