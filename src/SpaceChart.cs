/*
 * Draws a disk-usage breakdown: a title with used and total figures, one stacked bar whose segment
 * widths follow each category's bytes, and one row per category with a swatch, name, length track,
 * size and percentage. SetData replaces the list and totals and repaints. OnPaint and HitTest each
 * compute the same geometry, so the bar's 34 px top, 24 px height, 14 px side padding and the
 * RowTop formula must stay in step between them. A left click on a segment or row sets
 * SelectedIndex, which repaints with a highlight, and then raises CategoryClicked with that index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PcCleaner
{
    // ===============================================
    // 空间构成图
    // 顶部大条 + 下方分类行
    // 点击色块或分类行 → 选中并触发 CategoryClicked
    // 选中行有装饰线 / 更亮的底色
    // ===============================================
    sealed class SpaceChart : Control
    {
        /// <summary>
        /// Categories in display order; their indices are the ones used by SelectedIndex, HitTest
        /// and CategoryClicked.
        /// </summary>
        List<SpaceCategory> _data = new List<SpaceCategory>();
        /// <summary>
        /// Disk totals in bytes; both appear in the title, and _used is also the divisor for each
        /// row's percentage.
        /// </summary>
        long _total, _used;

        // 选中索引；-1 = 未选中
        int _selected = -1;

        // 选中事件
        internal event Action<int> CategoryClicked;

        // 每行高度
        const int RowH = 27;

        internal SpaceChart()
        {
            // ResizeRedraw repaints on every resize because all layout is derived from Width, and
            // double buffering keeps those repaints from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // A transparent BackColor is only accepted because SupportsTransparentBackColor was
            // enabled on the line before.
            BackColor = Color.Transparent;
        }

        internal void SetData(List<SpaceCategory> data, long total, long used)
        {
            // A null list becomes an empty one, so painting and hit testing can read Count without
            // null checks.
            _data = data != null ? data : new List<SpaceCategory>();
            _total = total; _used = used; Invalidate();
        }

        internal int SelectedIndex
        {
            get { return _selected; }
            set
            {
                // Equal values skip the repaint; any int is stored unchecked, and an index outside
                // the list simply highlights no row.
                if (_selected == value)
                    return;
                _selected = value;
                Invalidate();
            }
        }

        // 鼠标点击
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left)
                return;

            int idx = HitTest(e.Location);
            // 点击空白 无动作
            if (idx < 0) 
                return;
            // Selection changes before the event fires, so handlers that read SelectedIndex see
            // the clicked index.
            SelectedIndex = idx;
            if (CategoryClicked != null) 
                CategoryClicked(idx);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The card colour is cleared over the whole surface, so the control paints opaquely
            // despite its transparent BackColor.
            g.Clear(Brand.Card);

            // 布局
            int padX = 14;
            int width = Width - padX * 2;
            int right = Width - padX;
            // Below 120 px of usable width only the background is drawn; HitTest uses the same
            // cutoff, so clicks then hit nothing.
            if (width < 120)
                return;

            // 标题
            using (Font th = Util.PickFont(10.0f, FontStyle.Bold))
            using (Font ts = Util.PickFont(8.5f, FontStyle.Regular))
            {
                TextRenderer.DrawText(g, "C 盘空间构成", th, new Point(padX, 8), Brand.InText,
                    TextFormatFlags.NoPrefix);
                // Dividing by 1073741824 (2^30) turns bytes into GB; a zero total shows 0% instead
                // of dividing by zero.
                string info = string.Format("已用 {0:0.00} GB / 共 {1:0.00} GB\u3000（{2:0.0}%）",
                    _used / 1073741824.0, _total / 1073741824.0,
                    _total > 0 ? _used * 100.0 / _total : 0);
                TextRenderer.DrawText(g, info, ts,
                    new Rectangle(padX, 12, width, 18), Brand.InMuted,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right);
            }

            // 顶部大条
            long whole = 0;
            // Segments are shares of the category sum, not of _total; a sum of zero or less is
            // forced to 1 so the division below stays defined.
            for (int i = 0; i < _data.Count; i++) whole += _data[i].Bytes;
            if (whole <= 0) whole = 1;

            int barYStart = 34;
            int barH = 24;
            Rectangle bar = new Rectangle(padX, barYStart, width, barH);

            // bar outer
            using (SolidBrush back = new SolidBrush(Color.FromArgb(238, 240, 243)))
                PaintKit.FillRound(g, back, bar, 5);

            // Clipping to the rounded outline gives the square segment rectangles the bar's
            // rounded ends.
            using (GraphicsPath gp = PaintKit.Round(bar, 5))
                g.SetClip(gp);
            int cursor = bar.X;
            int usable = bar.Width;
            for (int i = 0; i < _data.Count; i++)
            {
                int w = (int)Math.Round(usable * ((double)_data[i].Bytes / whole));
                // The last segment takes whatever width remains, absorbing rounding: three equal
                // categories on a 301 px bar give 100, 100, then 301 - 200 = 101.
                if (i == _data.Count - 1)
                    w = bar.Right - cursor;
                // Zero-byte categories, or segments already pushed past the end by rounding, draw
                // nothing.
                if (w <= 0) 
                    continue;
                Rectangle r = new Rectangle(cursor, bar.Y, w, bar.Height);
                using (SolidBrush b = new SolidBrush(_data[i].Color)) 
                    g.FillRectangle(b, r);
                cursor += w;
                if (cursor >= bar.Right) 
                    break;
            }
            g.ResetClip();
            using (Pen p = new Pen(Color.FromArgb(228, 231, 236)))
            using (GraphicsPath outline = PaintKit.Round(new Rectangle(bar.X, bar.Y, bar.Width - 1, bar.Height - 1), 5))
                g.DrawPath(p, outline);

            // 分类行 每行 RowH 高
            long maxB = 1;
            // Row tracks scale to the largest category, so that one fills its track; starting at 1
            // avoids dividing by zero when every category is empty.
            for (int i = 0; i < _data.Count; i++) if (_data[i].Bytes > maxB) maxB = _data[i].Bytes;

            using (Font fLbl = Util.PickFont(9, FontStyle.Regular))
            using (Font fVal = Util.PickFont(9, FontStyle.Bold))
            {
                int nameX = padX + 22;
                int nameW = 190;

                int trackLeft = nameX + nameW + 8;
                int sizeColW = 92;

                // From the right edge this reserves 60 px for the percentage, a 92 px size column
                // and a 12 px gap; on narrow controls the track keeps a 60 px minimum.
                int trackRight = right - sizeColW - 60 - 12;
                if (trackRight - trackLeft < 60) trackRight = trackLeft + 60;

                for (int i = 0; i < _data.Count; i++)
                {
                    SpaceCategory c = _data[i];
                    int y = RowTop(i);
                    bool sel = (i == _selected);

                    if (sel)
                    {
                        // The highlight starts 6 px left of the content and 3 px above the row,
                        // with a 3 px accent stripe on its left edge.
                        using (SolidBrush sb = new SolidBrush(Color.FromArgb(240, 244, 255)))
                            g.FillRectangle(sb, new Rectangle(padX - 6, y - 3, width + 12, RowH - 2));
                        using (SolidBrush sb = new SolidBrush(Brand.Purple))
                            g.FillRectangle(sb, new Rectangle(padX - 6, y - 3, 3, RowH - 2));
                    }

                    using (SolidBrush dot = new SolidBrush(c.Color))
                        PaintKit.FillRound(g, dot, new Rectangle(padX, y + 4, 14, 14), 4);

                    TextRenderer.DrawText(g, c.Name, fLbl,
                        new Rectangle(nameX, y, nameW, 19),
                        Brand.InText,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

                    Rectangle track = new Rectangle(trackLeft, y + 6, trackRight - trackLeft, 11);
                    using (SolidBrush bg = new SolidBrush(Color.FromArgb(238, 240, 243)))
                        PaintKit.FillRound(g, bg, track, 5);
                    // Fill length is relative to the largest category: 2 GB against a 4 GB maximum
                    // on a 200 px track gives 100 px.
                    int bw = (int)Math.Round(track.Width * ((double)c.Bytes / maxB));
                    if (bw > 0)
                    {
                        Rectangle fill = new Rectangle(track.X, track.Y, bw, track.Height);
                        PaintKit.FillGradient(g, fill, c.Color, PaintKit.Shift(c.Color, 0.35f), 5, 0f);
                    }

                    TextRenderer.DrawText(g, Util.Fmt(c.Bytes), fVal,
                        new Rectangle(trackRight + 12, y, sizeColW, 21), Brand.InText,
                        TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

                    // The share is of used disk space, not of the category sum, so the row
                    // percentages need not add up to 100%.
                    string pct = (_used > 0 ? c.Bytes * 100.0 / _used : 0).ToString("0.0") + "%";
                    TextRenderer.DrawText(g, pct, fLbl,
                        new Rectangle(right - 60, y, 60, 21), Brand.InMuted,
                        TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

                    using (Pen pn = new Pen(Color.FromArgb(242, 244, 247)))
                        g.DrawLine(pn, padX, y + RowH - 4, right, y + RowH - 4);
                }
                // The hint line is drawn only if it fits within the control's height;
                // PreferredHeight reserves room for it.
                int hY = RowTop(_data.Count) + 2;
                if (hY + 18 <= Height)
                {
                    using (Font fh = Util.PickFont(8.5f, FontStyle.Regular))
                        TextRenderer.DrawText(g, "点击上方任意分类或色块，右侧显示它的具体内容", fh,
                            new Rectangle(padX, hY, width, 18), Brand.InMuted, TextFormatFlags.NoPrefix);
                }
            }
        }

        // 行顶部y坐标
        static int RowTop(int i) { return 72 + i * RowH; }

        // 点击命中测试
        // 返回 -1 表示空白
        int HitTest(Point pt)
        {
            // Rebuilds the OnPaint geometry here, so a hit matches what was drawn.
            int padX = 14;
            int xmax = Width - padX;

            int width = xmax - padX;

            // 布局无效
            if (width < 120 || _data.Count == 0)
                return -1;

            // 顶部大条检测
            Rectangle top = new Rectangle(
                padX,
                76 - 42,
                width,
                24
            );

            if (top.Contains(pt))
            {
                long sum = 0;

                for (int i = 0; i < _data.Count; i++)
                    sum += _data[i].Bytes;

                // With no bytes in any category the bar has no segments to hit.
                if (sum <= 0)
                    return -1;

                int x = top.X;

                for (int i = 0; i < _data.Count; i++)
                {
                    int w = (int)Math.Round(
                        top.Width *
                        ((double)_data[i].Bytes / sum)
                    );

                    // Same remainder rule as painting, so the last segment reaches the bar's right
                    // edge.
                    if (i == _data.Count - 1)
                        w = top.Right - x;

                    if (pt.X >= x && pt.X < x + w)
                        return i;

                    x += w;
                }

                return -1;
            }

            // 分类行检测
            // 不是 top 就看整条分类行
            for (int i = 0; i < _data.Count; i++)
            {
                // Only Y is tested: row i accepts points from 2 px above its top to 2 px above the
                // next row's top, so row 1 (RowTop 99) covers y 97 to 123.
                if (pt.Y >= RowTop(i) - 2 &&
                    pt.Y < RowTop(i) + RowH - 2)
                {
                    return i;
                }
            }

            return -1;
        }

        // 鼠标悬停 → 箭头变手
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The hand cursor shows exactly where a click would select something.
            Cursor = HitTest(e.Location) >= 0 ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Without this reset the hand cursor could stay set after the pointer leaves from over
            // a row.
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Adds 26 px after the rows to leave room for the hint line (2 px offset plus 18 px) and a
        /// 6 px margin. For example, 5 rows give 72 + 135 + 26 = 233.
        /// </summary>
        internal static int PreferredHeight(int rows) { return 72 + rows * RowH + 26; }
    }
}
