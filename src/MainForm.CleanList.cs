using System;
using System.Drawing;
using System.Windows.Forms;

namespace PcCleaner
{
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
}
