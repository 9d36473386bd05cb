/*
 * Builds the main window's controls piece by piece: a painted header, a memory band with a
 * live-refresh timer and boost button, a disk-cleanup band with right-aligned buttons, a status
 * row with a task bar, the checkable cleanup list, and a read-only log. Each builder stores the
 * controls it creates in fields of the partial class and returns one docked control for the caller
 * to place. Most children use absolute Locations, so Resize handlers recompute widths and
 * positions by hand. Button clicks route into methods such as DoBoost, DoScan, DoClean and
 * LoadSensors. The sensor page and two test helpers fill ListViews from Hardware.Collect and
 * LhmBridge.Read; LoadSensors does its read on a background thread and hands the rows back through
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace PcCleaner
{
    // 主窗口：顶部标题 + 内存状态 + 立即加速，下面文件列表 + 日志。
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns a 76-pixel header panel. Its Paint handler draws the logo tile and a bottom
        /// gradient strip. Labels sit at fixed coordinates, and only the mode badge is repositioned
        /// on resize.
        /// </summary>
        Control BuildHeader()
        {
            // The explicit Size gives the panel a real width before docking takes over, so the
            // badge position computed below is sensible from the start.
            Panel p = new Panel(); p.Dock = DockStyle.Fill; p.Margin = new Padding(0); p.BackColor = Brand.Space; p.Size = new Size(ClientSize.Width, 76);
            // Runs on every repaint. The logo part is wrapped in try/catch so a failure loading or
            // drawing the icon is swallowed and the accent strip below is still painted.
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                // 顶部 logo 徽标
                try
                {
                    // The tile is 52x52 at (18,12) with corner radius 14. The logo is drawn inset
                    // by 5 pixels on each side: 18+5=23, 12+5=17, 52-10=42.
                    Rectangle tile = new Rectangle(18, 12, 52, 52);
                    using (var bg = new SolidBrush(Brand.Panel)) { PaintKit.FillRound(e.Graphics, bg, tile, 14); }
                    using (var lp = new Pen(Brand.Line)) using(var tp = PaintKit.Round(tile, 14)) e.Graphics.DrawPath(lp, tp);
                    // When LogoSource returns null, only the empty rounded tile is shown.
                    Bitmap full = AppIcon.LogoSource();
                    if (full != null)
                    {
                        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                        using (var ia = new System.Drawing.Imaging.ImageAttributes())
                        {
                            // Mirroring the source at its edges stops bicubic resampling from
                            // blending in pixels outside the image, which would otherwise show as
                            // a faint border around the scaled logo.
                            ia.SetWrapMode(WrapMode.TileFlipXY);
                            e.Graphics.DrawImage(full, new Rectangle(23, 17, 42, 42), 0, 0, full.Width, full.Height, GraphicsUnit.Pixel, ia);
                        }
                    }
                }
                catch { }
                // A 3-pixel strip along the bottom edge. The brush rectangle width is clamped to
                // at least 2 because a zero-width rectangle makes the LinearGradientBrush
                // constructor throw; angle 0 runs the gradient from purple on the left to cyan on
                // the right.
                Rectangle acc = new Rectangle(0, p.Height - 3, p.Width, 3);
                using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(2, p.Width), 3), Brand.Purple, Brand.Cyan, 0f)) e.Graphics.FillRectangle(b, acc);
            };

            Label title = new Label();
            title.Text = "symeria";
            title.Font = Util.PickFont(15f, FontStyle.Bold);
            title.ForeColor = Brand.Ink;
            title.AutoSize = true;
            title.BackColor = Color.Transparent;
            title.Location = new Point(84, 11);
            p.Controls.Add(title);

            // The pill width is the measured text width plus 20 pixels of padding. It is placed 10
            // pixels right of the auto-sized title, so it follows whatever width the chosen font
            // gives the title.
            BrandPill ver = new BrandPill();
            ver.Text = AppInfo.VersionText;
            ver.Font = Util.PickFont(8.5f, FontStyle.Bold);
            ver.Height = 22;
            ver.Width = TextRenderer.MeasureText(ver.Text, ver.Font).Width + 20;
            ver.Location = new Point(title.Right + 10, 15);
            p.Controls.Add(ver);

            Label sub = new Label();
            sub.Text = "星际探索 · INTERSTELLAR EXPLORATION";
            sub.Font = Util.PickFont(8.5f, FontStyle.Regular);
            sub.ForeColor = Brand.MutedLight;
            sub.AutoSize = true;
            sub.BackColor = Color.Transparent;
            sub.Location = new Point(86, 44);
            p.Controls.Add(sub);

            Label cn = new Label();
            cn.Text = "fenmelin　HYPERNOVA";
            cn.Font = Util.PickFont(8f, FontStyle.Regular);
            cn.ForeColor = Color.FromArgb(122, 133, 153);
            cn.AutoSize = true;
            cn.BackColor = Color.Transparent;
            // Placed 14 pixels after the auto-sized subtitle's right edge, so the two labels never
            // overlap whatever font PickFont returns.
            cn.Location = new Point(sub.Right + 14, 44);
            p.Controls.Add(cn);

            Label badge = new Label();
            badge.Text = Util.IsAdmin() ? "管理员模式" : "普通模式";
            badge.Font = Util.PickFont(9f, FontStyle.Bold);
            badge.ForeColor = Util.IsAdmin() ? Brand.GreenDark : Brand.Orange;
            badge.AutoSize = true;
            badge.BackColor = Color.Transparent;
            p.Controls.Add(badge);
            // Right-aligned with a 24-pixel margin. For example, a 900-pixel panel and a 70-pixel
            // badge put it at x=806.
            badge.Location = new Point(p.Width - badge.Width - 24, 28);
            // Repeats the same formula whenever docking resizes the header, keeping the badge 24
            // pixels from the right edge.
            p.Resize += delegate { badge.Location = new Point(p.Width - badge.Width - 24, 28); };
            // Keeps the badge above the other labels in z-order in case they meet on a narrow
            // window.
            badge.BringToFront();
            return p;
        }

        /// <summary>
        /// Returns the 174-pixel memory band and assigns the memory labels, the temperature labels,
        /// the usage bar, the refresh and boost buttons and the live timer. The labels start empty
        /// or with placeholder text until other methods fill them.
        /// </summary>
        Control BuildMemoryBand()
        {
            Panel p = new Panel(); p.Dock = DockStyle.Fill; p.Margin = new Padding(0); p.BackColor = Brand.Card; p.Size = new Size(ClientSize.Width, 174);
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                // A separator line on the last visible pixel row, y = Height-1.
                using (Pen linePen = new Pen(Brand.Line)) e.Graphics.DrawLine(linePen, 0, p.Height - 1, p.Width, p.Height - 1);
            };

            Label memTitle = new Label();
            memTitle.Text = "内存状态";
            memTitle.Font = Util.PickFont(11f, FontStyle.Bold);
            memTitle.ForeColor = Brand.InText;
            memTitle.AutoSize = true;
            memTitle.Location = new Point(22, 14);
            p.Controls.Add(memTitle);

            lblMemUsed = new Label();
            lblMemUsed.Font = Util.PickFont(9.5f, FontStyle.Regular);
            lblMemUsed.ForeColor = Brand.InMuted;
            lblMemUsed.AutoSize = true;
            lblMemUsed.Location = new Point(22, 44);
            p.Controls.Add(lblMemUsed);

            lblMemPercent = new Label();
            lblMemPercent.Font = Util.PickFont(9.5f, FontStyle.Bold);
            lblMemPercent.ForeColor = Brand.InText;
            lblMemPercent.AutoSize = true;
            lblMemPercent.Location = new Point(150, 44);
            p.Controls.Add(lblMemPercent);

            // The bar width reserves 22+22+180+100 = 324 pixels and never drops below 60. For
            // example, a 900-pixel panel gives 576, so the bar runs from x=22 to x=598, left of
            // the boost button's column at x=646.
            bar = new GradientBar();
            bar.MemoryMode = true;
            bar.Location = new Point(22, 72);
            bar.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            bar.Width = Math.Max(60, p.Width - 22 - 22 - 180 - 100);
            // The bar is anchored only Top|Left, so this handler reapplies the same width formula
            // and 60-pixel floor on every resize.
            p.Resize += delegate { int bw = p.Width - 22 - 22 - 180 - 100; if (bw < 60) bw = 60; bar.Width = bw; };
            p.Controls.Add(bar);

            lblMemAvail = new Label();
            lblMemAvail.Font = Util.PickFont(9f, FontStyle.Regular);
            lblMemAvail.ForeColor = Brand.InMuted;
            lblMemAvail.AutoSize = true;
            lblMemAvail.Location = new Point(22, 100);
            p.Controls.Add(lblMemAvail);

            // 实时温度标签
            for (int i = 0; i < lblTemps.Length; i++)
            {
                // One hidden, empty label per slot of lblTemps, spaced 138 pixels apart from x=182
                // on the same row as lblMemAvail. For example, index 2 lands at x=458. Another
                // method fills them and makes them visible.
                Label t = new Label();
                t.Font = Util.PickFont(9f, FontStyle.Bold);
                t.ForeColor = Brand.InMuted;
                t.AutoSize = true;
                t.Text = "";
                t.Location = new Point(182 + i * 138, 100);
                t.Visible = false;
                lblTemps[i] = t;
                p.Controls.Add(t);
            }

            btnRefresh = new GradientButton();
            btnRefresh.Text = "刷新";
            btnRefresh.UseSolid = true;
            btnRefresh.Font = Util.PickFont(8.5f, FontStyle.Regular);
            btnRefresh.Size = new Size(72, 26);
            // Left-aligned with the boost button (both at Width-254). Unlike the bar, the button
            // uses a Right anchor instead of a Resize handler to keep its distance from the right
            // edge.
            btnRefresh.Location = new Point(p.Width - 232 - 22, 12);
            btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRefresh.Click += delegate { DoManualRefresh(); };
            p.Controls.Add(btnRefresh);

            lblLive = new Label();
            lblLive.Font = Util.PickFont(8f, FontStyle.Regular);
            lblLive.ForeColor = Brand.InMuted;
            lblLive.AutoSize = true;
            lblLive.Location = new Point(90, 18);
            lblLive.Text = "· 内存每 2 秒 · 温度每 3 秒";
            p.Controls.Add(lblLive);

            // A WinForms timer raises Tick on the UI thread, so LiveTick can update labels
            // directly. It starts here, so ticks every 2000 ms begin as soon as the band has been
            // built and the message loop runs.
            liveTimer = new System.Windows.Forms.Timer();
            liveTimer.Interval = 2000;
            liveTimer.Tick += delegate { LiveTick(); };
            liveTimer.Start();

            lblFreed = new Label();
            lblFreed.Font = Util.PickFont(9.5f, FontStyle.Bold);
            lblFreed.ForeColor = Brand.GreenDark;
            lblFreed.AutoSize = true;
            lblFreed.Location = new Point(22, 128);
            lblFreed.Text = "点击右侧按钮即可释放内存";
            p.Controls.Add(lblFreed);

            btnBoost = new GradientButton();
            btnBoost.Text = "立即加速";
            btnBoost.Font = Util.PickFont(11.5f, FontStyle.Bold);
            btnBoost.Size = new Size(232, 62);
            btnBoost.Location = new Point(p.Width - 232 - 22, 54);
            btnBoost.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The false argument distinguishes this button-triggered boost from other DoBoost
            // callers.
            btnBoost.Click += delegate { DoBoost(false); };
            p.Controls.Add(btnBoost);
            return p;
        }

        /// <summary>
        /// Returns the 66-pixel disk band with a title, a free-space label and four action buttons
        /// laid out from the right edge.
        /// </summary>
        Control BuildDiskBand()
        {
            Panel p = new Panel(); p.Dock = DockStyle.Fill; p.Margin = new Padding(0); p.BackColor = Brand.Card; p.Size = new Size(ClientSize.Width, 66);
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen linePen = new Pen(Brand.Line)) e.Graphics.DrawLine(linePen, 0, p.Height - 1, p.Width, p.Height - 1);
            };

            Label diskTitle = new Label();
            diskTitle.Text = "C 盘垃圾清理";
            diskTitle.Font = Util.PickFont(11f, FontStyle.Bold);
            diskTitle.ForeColor = Brand.InText;
            diskTitle.AutoSize = true;
            diskTitle.Location = new Point(22, 12);
            p.Controls.Add(diskTitle);

            lblDiskFree = new Label();
            lblDiskFree.Font = Util.PickFont(9f, FontStyle.Regular);
            lblDiskFree.ForeColor = Brand.InMuted;
            lblDiskFree.AutoSize = true;
            lblDiskFree.Location = new Point(22, 38);
            p.Controls.Add(lblDiskFree);

            // The three secondary buttons use the flat solid style from MakeSolidButton; only the
            // clean button keeps the gradient look.
            btnNone = MakeSolidButton("全不选", 9f, FontStyle.Regular);
            btnAll = MakeSolidButton("全选", 9f, FontStyle.Regular);
            btnScan = MakeSolidButton("重新扫描", 9f, FontStyle.Bold);
            // 按钮从右往左排布：清理、扫描、全选、全不选
            btnClean = new GradientButton();
            btnClean.Text = "清理选中项";
            btnClean.Font = Util.PickFont(9.5f, FontStyle.Bold);
            btnClean.Size = new Size(152, 36);
            btnScan.Size = new Size(96, 36);
            btnAll.Size = new Size(68, 36);
            btnNone.Size = new Size(78, 36);
            // Right-to-left placement with a 22-pixel right margin. For a 900-pixel panel: clean
            // at 726, then a 10-pixel gap, scan at 620, another 10-pixel gap, select-all at 542,
            // then a 6-pixel gap, select-none at 458.
            int by = 15;
            int rx = p.Width - 22;
            rx -= btnClean.Width;
            btnClean.Location = new Point(rx, by); rx -= 10;
            rx -= btnScan.Width;
            btnScan.Location = new Point(rx, by); rx -= 10;
            rx -= btnAll.Width;
            btnAll.Location = new Point(rx, by); rx -= 6;
            rx -= btnNone.Width;
            btnNone.Location = new Point(rx, by);
            // The array order must match the right-to-left order. In the Resize handler, index 2
            // (btnAll) is the one followed by a 6-pixel gap instead of 10, which reproduces the
            // initial layout exactly.
            GradientButton[] rightBtns = new GradientButton[] { btnClean, btnScan, btnAll, btnNone };
            p.Resize += delegate
            {
                int x = p.Width - 22;
                for (int i = 0; i < rightBtns.Length; i++) { GradientButton b = rightBtns[i]; x -= b.Width; b.Location = new Point(x, by); x -= (i == 2) ? 6 : 10; }
            };

            btnScan.Click += delegate { DoScan(); };
            btnClean.Click += delegate { DoClean(); };
            // Both selection buttons go through SetAllChecked rather than touching items here, so
            // any per-item bookkeeping stays in one place.
            btnAll.Click += delegate { SetAllChecked(true); };
            btnNone.Click += delegate { SetAllChecked(false); };
            p.Controls.Add(btnClean);
            p.Controls.Add(btnScan);
            p.Controls.Add(btnAll);
            p.Controls.Add(btnNone);
            return p;
        }

        /// <summary>
        /// Returns the 40-pixel status row: an ellipsised status text, the task progress bar and a
        /// right-aligned percentage label.
        /// </summary>
        Control BuildStatusRow()
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Fill;
            p.Margin = new Padding(0);
            p.BackColor = Brand.Card;
            p.Size = new Size(ClientSize.Width, 40);
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                // This separator is drawn on the top edge (y=0), unlike the bands above, which
                // draw along their bottom.
                using (Pen linePen = new Pen(Brand.Line)) e.Graphics.DrawLine(linePen, 0, 0, p.Width, 0);
            };

            lblStatus = new Label();
            lblStatus.Font = Util.PickFont(9f, FontStyle.Regular);
            lblStatus.ForeColor = Brand.InMuted;
            lblStatus.AutoSize = false;
            // Fixed size plus AutoEllipsis keeps long status text inside 340 pixels. It ends at
            // x=362, leaving a 12-pixel gap before the task bar at x=374.
            lblStatus.AutoEllipsis = true;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.Location = new Point(22, 10);
            lblStatus.Size = new Size(340, 20);
            lblStatus.Text = "就绪";
            p.Controls.Add(lblStatus);

            barTask = new GradientBar();
            barTask.MemoryMode = false;
            barTask.Location = new Point(374, 11);
            barTask.Height = 18;
            // The width is the panel width minus 374 on the left and 108 on the right, with a
            // floor of 60. For a 900-pixel panel the bar is 418 wide and ends at 792; the
            // percentage label then spans 804 to 878.
            barTask.Width = Math.Max(60, p.Width - 374 - 108);
            p.Controls.Add(barTask);

            lblPercent = new Label();
            lblPercent.Font = Util.PickFont(9f, FontStyle.Bold);
            lblPercent.ForeColor = Brand.InText;
            lblPercent.AutoSize = false;
            lblPercent.TextAlign = ContentAlignment.MiddleRight;
            lblPercent.Size = new Size(74, 20);
            lblPercent.Location = new Point(p.Width - 96, 10);
            lblPercent.Text = "";
            p.Controls.Add(lblPercent);

            // Neither the bar nor the percentage label is anchored right, so both are recomputed
            // here with the same formulas as at build time.
            p.Resize += delegate
            {
                int bw = p.Width - 374 - 108;
                if (bw < 60) bw = 60;
                barTask.Width = bw;
                lblPercent.Location = new Point(p.Width - 96, 10);
            };
            return p;
        }

        /// <summary>
        /// Creates a flat button with the subtle background and ink text colours. The caller must
        /// set Size and Location itself.
        /// </summary>
        static GradientButton MakeSolidButton(string text, float size, FontStyle style)
        {
            GradientButton b = new GradientButton();
            b.Text = text;
            b.Font = Util.PickFont(size, style);
            b.UseSolid = true;
            b.SolidBack = Brand.Subtle;
            b.SolidFore = Brand.InText;
            return b;
        }

        /// <summary>
        /// Assigns list, colName and colSize. The list has checkboxes, and ItemChecked is wired to
        /// ListItemChecked so check changes reach the rest of the form.
        /// </summary>
        Control BuildList()
        {
            list = new ListView();
            list.Dock = DockStyle.Fill;
            list.Margin = new Padding(16, 6, 16, 8);
            list.View = View.Details;
            list.CheckBoxes = true;
            list.FullRowSelect = true;
            list.MultiSelect = false;
            list.HideSelection = false;
            list.GridLines = false;
            list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            list.ShowItemToolTips = true;
            list.BorderStyle = BorderStyle.FixedSingle;
            list.BackColor = Color.White;
            list.Font = Util.PickFont(9.5f, FontStyle.Regular);
            list.Scrollable = true;

            // No images are ever added. In Details view the row height follows the small image
            // height, so this 1x20 list raises rows to 20 pixels without showing an icon.
            ImageList small = new ImageList();
            small.ImageSize = new Size(1, 20);
            small.ColorDepth = ColorDepth.Depth32Bit;
            list.SmallImageList = small;

            colName = new ColumnHeader();
            colName.Text = "清理项目";
            colName.Width = 600;
            colSize = new ColumnHeader();
            colSize.Text = "可释放空间";
            colSize.Width = 150;
            colSize.TextAlign = HorizontalAlignment.Right;
            list.Columns.Add(colName);
            list.Columns.Add(colSize);
            // The name column stretches to the client width minus the size column and 4 pixels.
            // For example, 800-150-4 gives 646. When the result is 200 or less, the previous width
            // is kept.
            list.Resize += delegate
            {
                int w = list.ClientSize.Width - colSize.Width - 4;
                if (w > 200) colName.Width = w;
            };
            list.ItemChecked += ListItemChecked;
            return list;
        }

        /// <summary>
        /// Returns a white panel with a header label docked Top and the read-only log box docked
        /// Fill, and assigns txtLog.
        /// </summary>
        Control BuildLog()
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Fill;
            p.Margin = new Padding(16, 0, 16, 14);
            p.BackColor = Color.White;
            Label title = new Label();
            title.Text = "运行日志";
            title.Dock = DockStyle.Top;
            title.Height = 26;
            title.Padding = new Padding(10, 6, 0, 0);
            title.Font = Util.PickFont(9f, FontStyle.Bold);
            title.ForeColor = Brand.InMuted;
            title.BackColor = Brand.Panel;
            p.Controls.Add(title);
            txtLog = new TextBox();
            txtLog.Dock = DockStyle.Fill;
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BorderStyle = BorderStyle.None;
            txtLog.BackColor = Color.White;
            txtLog.ForeColor = Brand.InText;
            // A fixed-width font with WordWrap off keeps each log line on one row.
            txtLog.Font = new Font("Consolas", 9f);
            txtLog.WordWrap = false;
            p.Controls.Add(txtLog);
            // Docking lays out controls from the back of the z-order to the front. Bringing the
            // Fill textbox to the front makes it dock last, so it takes only the space below the
            // title instead of sitting under it.
            txtLog.BringToFront();
            return p;
        }

        // ===== 自检用：先切换到对应标签，再填充数据 =====
        internal void HardwareForTest()
        {
            // Switches to the hardware tab, ignoring any exception from the selection. DoEvents
            // then lets the switch be processed and painted before the blocking collection runs on
            // the UI thread.
            try { tabs.SelectedIndex = TAB_HW; } catch { }
            Application.DoEvents();
            try
            {
                List<HwItem> rows = Hardware.Collect();
                listHw.BeginUpdate();
                listHw.Items.Clear();
                listHw.Groups.Clear();
                // Maps each group name to its ListViewGroup, so the first row of a group creates
                // it and later rows reuse it. Groups appear in the order they are first seen in
                // rows.
                Dictionary<string, ListViewGroup> groups = new Dictionary<string, ListViewGroup>();
                for (int i = 0; i < rows.Count; i++)
                {
                    HwItem h = rows[i];
                    ListViewGroup g;
                    if (!groups.TryGetValue(h.Group, out g))
                    {
                        g = new ListViewGroup(h.Group);
                        groups[h.Group] = g;
                        listHw.Groups.Add(g);
                    }
                    ListViewItem it = new ListViewItem(h.Name, g);
                    it.SubItems.Add(h.Value);
                    // A null note becomes an empty string, so every row gets the same three
                    // columns.
                    it.SubItems.Add(h.Note ?? "");
                    listHw.Items.Add(it);
                }
                listHw.EndUpdate();
                // The label is optional; the count is written only when the hardware page created
                // it.
                if (lblHwStatus != null) lblHwStatus.Text = "共 " + rows.Count + " 项（自检渲染）";
            }
            catch { }
            // Pumps messages once more so the filled list is painted before the caller continues.
            Application.DoEvents();
        }

        internal void SensorForTest()
        {
            // This matches HardwareForTest: a missing tab is ignored.
            try { tabs.SelectedIndex = TAB_SENSOR; } catch { }
            // Lets the tab switch render before the synchronous sensor read below blocks the UI
            // thread.
            Application.DoEvents();
            try
            {
                string err;
                // Unlike LoadSensors, this reads on the UI thread and does not check the consent
                // flag. err carries the reason when no rows come back.
                List<LhmSensor> rows = LhmBridge.Read(out err);
                listSensor.BeginUpdate();
                listSensor.Items.Clear();
                for (int i = 0; i < rows.Count; i++)
                {
                    ListViewItem it = new ListViewItem(rows[i].Group);
                    it.SubItems.Add(rows[i].Name);
                    it.SubItems.Add(rows[i].Value);
                    it.SubItems.Add(rows[i].Type);
                    // Temperature rows are tinted orange, the same rule LoadSensors applies.
                    if (rows[i].Type == "温度") it.ForeColor = Brand.Orange;
                    listSensor.Items.Add(it);
                }
                listSensor.EndUpdate();
                if (lblSensorHint != null)
                {
                    // Shows the row count when any rows were read, otherwise the err text from
                    // Read.
                    lblSensorHint.Text = rows.Count > 0 ? ("共 " + rows.Count + " 个传感器（自检渲染）") : "未读到：" + err;
                }
            }
            catch { }
            Application.DoEvents();
        }

        /// <summary>
        /// Builds a three-row table: a 70-pixel title bar, a 64-pixel hint row and a list that
        /// takes the remaining height. It assigns lblSensorHint and listSensor, which LoadSensors
        /// and SensorForTest both check for null.
        /// </summary>
        void BuildSensorPage(TabPage page)
        {
            TableLayoutPanel tl = new TableLayoutPanel();
            tl.Dock = DockStyle.Fill;
            tl.ColumnCount = 1; tl.RowCount = 3;
            tl.BackColor = Brand.Bg; tl.Margin = new Padding(0);
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            tl.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(tl);

            Panel bar = new Panel(); bar.Dock = DockStyle.Fill; bar.Margin = new Padding(0); bar.BackColor = Brand.Card;
            bar.Paint += delegate(object s, PaintEventArgs e) { using (Pen lp = new Pen(Brand.Line)) e.Graphics.DrawLine(lp, 0, bar.Height - 1, bar.Width, bar.Height - 1); };
            Label t = new Label();
            t.Text = "传感器（温度 / 风扇 / 电压 / 功耗）";
            t.Font = Util.PickFont(10f, FontStyle.Bold);
            t.ForeColor = Brand.InText;
            t.AutoSize = true;
            t.Location = new Point(14, 10);
            bar.Controls.Add(t);

            Label sub = new Label();
            sub.Text = "数据由内置的 LibreHardwareMonitor 库在本机直接读取（不联网、不上传）";
            sub.Font = Util.PickFont(8.5f, FontStyle.Regular);
            sub.ForeColor = Brand.InMuted;
            sub.AutoSize = true;
            sub.Location = new Point(16, 36);
            bar.Controls.Add(sub);

            GradientButton brefresh = MakeSolidButton("刷新", 9f, FontStyle.Regular);
            brefresh.Size = new Size(72, 32);
            GradientButton bhelp = MakeSolidButton("启用 / 说明", 9f, FontStyle.Regular);
            bhelp.Size = new Size(112, 32);
            // Placed right to left: the help button is rightmost, and refresh sits 8 pixels to its
            // left. For a 900-pixel bar, help lands at 774 and refresh at 694.
            GradientButton[] btns = new GradientButton[] { bhelp, brefresh };
            int by = 18;
            // bar.Width here is the panel's size before docking fills it, so these positions are
            // provisional until the Resize handler below recomputes them.
            int sx = bar.Width - 14;
            for (int i = 0; i < btns.Length; i++) { sx -= btns[i].Width; btns[i].Location = new Point(sx, by); sx -= 8; }
            bar.Resize += delegate
            {
                int x = bar.Width - 14;
                for (int i = 0; i < btns.Length; i++) { x -= btns[i].Width; btns[i].Location = new Point(x, by); x -= 8; }
            };
            brefresh.Click += delegate { LoadSensors(); };
            // Passing true opens the consent dialog on explicit request; that dialog is where
            // sensors_consent gets granted.
            bhelp.Click += delegate { ShowSensorConsent(true); };
            bar.Controls.Add(brefresh);
            bar.Controls.Add(bhelp);
            tl.Controls.Add(bar, 0, 0);

            // The hint row is the only feedback channel for the sensor page: it shows the reading
            // state, the count or the error.
            lblSensorHint = new Label();
            lblSensorHint.Dock = DockStyle.Fill;
            lblSensorHint.Margin = new Padding(14, 8, 14, 0);
            lblSensorHint.Font = Util.PickFont(9f, FontStyle.Regular);
            lblSensorHint.ForeColor = Brand.Orange;
            lblSensorHint.BackColor = Brand.Card;
            lblSensorHint.Text = "正在读取 ...";
            lblSensorHint.TextAlign = ContentAlignment.MiddleLeft;
            lblSensorHint.Padding = new Padding(12, 0, 12, 0);
            tl.Controls.Add(lblSensorHint, 0, 1);

            listSensor = new ListView();
            listSensor.Dock = DockStyle.Fill;
            listSensor.Margin = new Padding(14, 8, 14, 12);
            listSensor.View = View.Details;
            listSensor.FullRowSelect = true;
            listSensor.HideSelection = false;
            listSensor.BorderStyle = BorderStyle.FixedSingle;
            listSensor.Font = Util.PickFont(9f, FontStyle.Regular);
            listSensor.Columns.Add("设备", 220);
            listSensor.Columns.Add("传感器", 320);
            listSensor.Columns.Add("读数", 140);
            listSensor.Columns.Add("类型", 100);
            tl.Controls.Add(listSensor, 0, 2);
        }

        /// <summary>
        /// Returns at once while a read is running (sensorBusy) or before the page exists. Without
        /// the sensors_consent flag it only shows a hint and starts no read.
        /// </summary>
        void LoadSensors()
        {
            if (sensorBusy || listSensor == null) return;
            if (!Config.GetFlag("sensors_consent"))
            {
                if (lblSensorHint != null) lblSensorHint.Text = "传感器功能未启用。点右侧「启用 / 说明」查看它要做什么并授权（只需一次）。";
                return;
            }
            // Set on the UI thread before the worker starts. It is cleared inside the BeginInvoke
            // callback, or in the catch when BeginInvoke itself throws, for example when the form
            // has no handle. Otherwise refreshes would stay blocked.
            sensorBusy = true;
            if (lblSensorHint != null) lblSensorHint.Text = "正在读取传感器 ...";
            // A background thread, so a slow or hanging read does not keep the process alive after
            // the window closes.
            new Thread(delegate()
            {
                string err;
                // The read runs off the UI thread. The rows are applied only inside BeginInvoke,
                // because ListView and Label must be touched on the thread that created them.
                List<LhmSensor> rows = LhmBridge.Read(out err);
                try
                {
                    this.BeginInvoke((Action)(delegate()
                    {
                        sensorBusy = false;
                        listSensor.BeginUpdate();
                        listSensor.Items.Clear();
                        for (int i = 0; i < rows.Count; i++)
                        {
                            ListViewItem it = new ListViewItem(rows[i].Group);
                            it.SubItems.Add(rows[i].Name);
                            it.SubItems.Add(rows[i].Value);
                            it.SubItems.Add(rows[i].Type);
                            if (rows[i].Type == "温度") it.ForeColor = Brand.Orange;
                            listSensor.Items.Add(it);
                        }
                        listSensor.EndUpdate();
                        // The list is already filled at this point; only the hint text is skipped
                        // when the label is missing.
                        if (lblSensorHint == null) return;
                        if (rows.Count > 0)
                        {
                            // The count plus the local read time in 24-hour HH:mm:ss format.
                            lblSensorHint.Text = "共 " + rows.Count + " 个传感器 · " + DateTime.Now.ToString("HH:mm:ss") + " 读取 · 全部来自本机";
                        }
                        else
                        {
                            // When nothing is read, the err text from Read is combined with fixed
                            // setup guidance telling the user how to get data and then press
                            // refresh.
                            lblSensorHint.Text = "没有读到传感器：" + err + "　→　打开 LibreHardwareMonitor，勾选 Options → Remote Web Server（端口 8085），然后点「刷新」";
                        }
                    }));
                }
                catch { sensorBusy = false; }
            }) { IsBackground = true }.Start();
        }

    }
}
