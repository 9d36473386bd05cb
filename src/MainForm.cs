/*
 * Builds and starts the main window of the cleaner: the constructor sizes the form from the
 * primary screen's working area, builds every tab, loads the cleanup targets and a first memory
 * snapshot, then writes greeting lines to the log. WinForms runs OnLoad before OnShown, so the
 * tray icon and auto-start are set up first, and OnShown can then either hide the form to the tray
 * or fall back to a normal window. BuildUi stacks a header, a tab control, a status row and a
 * footer. Heavier tab contents are loaded only when their tab is first selected. The page builders
 * keep references to their controls in fields so that other members of the form can update them
 * later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PcCleaner
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// The parameterless constructor opens the window normally; all setup lives in the bool
        /// overload.
        /// </summary>
        internal MainForm() : this(false) { }
        // 页签索引：0 体检 / 1 加速清理 / 2 空间分析 / 3 启动项 / 4 内存 / 5 硬件 / 6 传感器 / 7 反馈
        private const int TAB_CHECK = 0, TAB_CLEAN = 1, TAB_SPACE = 2, TAB_STARTUP = 3, TAB_MEM = 4, TAB_HW = 5, TAB_SENSOR = 6, TAB_FEEDBACK = 7;
        private const string InstallPromptKey = "install_prompt_done";
        private GradientBar bar;
        private GradientBar barTask;
        private Label lblMemUsed, lblMemAvail, lblMemPercent;
        private Label lblFreed;
        private Label lblLive;
        private GradientButton btnRefresh;
        private System.Windows.Forms.Timer liveTimer;
        private int liveTick;
        private bool tempBusy;
        private Label lblStatus, lblPercent;
        private GradientButton btnBoost;
        private ListView list;
        private ColumnHeader colName, colSize;
        private TextBox txtLog;
        private GradientButton btnScan, btnClean, btnAll, btnNone;
        private Label lblDiskFree;
        private TrayIcon tray;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem miAutoStart, miCloseMode;
        private Icon trayIcon;
        private bool trayAvailable;
        private bool reallyExit;
        private bool trayHintShown;
        private bool exitOnClose;   // 当次退出而非进托盘

        // ----- 标签页 -----
        private TabControl tabs;

        // ----- 空间分析页 -----
        private SpaceChart spaceChart;
        private ListView listResidue, listDetail;
        private Label lblSpaceStatus;
        private GradientButton btnAnalyze, btnSelAll, btnSelNone, btnRecycle, btnForce, btnCancel;

        // ----- 启动项页 -----
        private ListView listStartup;
        private Label lblStartupStatus;
        private GradientButton btnStartupRefresh, btnStartupDisable, btnStartupEnable;
        private bool startupLoaded;
        private bool startupBusy;
        // ----- 传感器页 -----
        private ListView listSensor;
        private Label lblSensorHint;
        private bool sensorBusy;
        // ----- 硬件页 -----
        private ListView listHw;
        private Label lblHwStatus, lblHwScore, lblHwGrade, lblHwTodos, lblHwAdvice;
        private Panel pnlBattery;        // 电池区
        private bool hwBusy;
        // ----- 反馈页 -----
        private ComboBox cmbFbKind;
        private TextBox txtFbTitle, txtFbBody, txtFbContact;
        private CheckBox chkFbDiag, chkTelemetry;
        private GradientButton btnFbSend;
        private Label lblFbStatus;
        private bool fbBusy;

        // ----- 体检页 -----
        private Label lblCheckTitle, lblCheckSub;
        private Label lblGarbageVal, lblMemVal, lblStartupVal;                  // 三项状态卡的数值
        private GradientButton btnCheckRun, btnCheckScan;
        private TextBox txtCheckReport;
        private bool healthBusy;

        // ----- 内存页 -----
        private ListView listMemTop;
        private Label lblMemStatus;
        private GradientButton btnMemRefresh, btnMemKill;
        private CheckBox chkAutoBoost, chkTrayPercent;
        private ComboBox cmbMemStrength;     // 加速强度
        private NumericUpDown numThreshold;
        private bool memLoaded;
        private bool memBusy;

        // ----- 全屏避让 -----
        private CheckBox chkFullscreen;
        private bool _memLoading;
        private bool _lastFullscreen;
        private GradientButton btnCleanItem;   // 空间分析明细里的「清理这一项」
        private System.Windows.Forms.Label[] lblTemps = new System.Windows.Forms.Label[3];
        private DateTime _lastTempSample = DateTime.MinValue;

        private readonly ToolTip tip = new ToolTip();
        // 上次自动一键清理的时间
        private DateTime _lastAutoBoost = DateTime.MinValue;
        private string _lastTip = "";
        /// <summary>
        /// Starts as an empty list, so it is never null before the constructor replaces it with the
        /// result of DiskCleaner.BuildTargets().
        /// </summary>
        private List<CleanTarget> targets = new List<CleanTarget>();
        private SpaceReport spaceReport;
        private bool busy;
        private bool suppressCheck;
        private bool ready;

        /// <summary>
        /// The order matters here: BuildUi must run before FillList, UpdateMemoryUi, LogRaw and
        /// SetStatus, because those write into controls that only exist after the UI is built.
        /// </summary>
        internal MainForm(bool startInTray)
        {
            if (!Runtime.SelfTest) Trace.Reset();
            Trace.Write("MainForm 构造开始，startInTray=" + startInTray
                + "，管理员=" + Util.IsAdmin() + "，exe=" + Application.ExecutablePath);
            Text = AppInfo.Title;
            Font = Util.PickFont(9f, FontStyle.Regular);
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Brand.Bg;
            DoubleBuffered = true;
            // The tray start request is not kept in its own field; ShowInTaskbar holds its
            // negation, and OnShown reads !ShowInTaskbar to decide whether to hide to the tray.
            ShowInTaskbar = !startInTray;
            if (startInTray) WindowState = FormWindowState.Minimized;

            // 窗口约 1280×860（按实际工作区收紧并保底），最小尺寸按工作区取值。
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Worked sizing on a 1920×1040 working area gives 1280×860. On 1024×728 the first pass
            // gives 964×648; both are below the floors, so they become min(1000,1024)=1000 and
            // min(680,728)=680.
            int initW = Math.Min(1280, wa.Width - 60);
            int initH = Math.Min(860, wa.Height - 80);
            if (initW < 1000) initW = Math.Min(1000, wa.Width);
            if (initH < 680) initH = Math.Min(680, wa.Height);
            ClientSize = new Size(initW, initH);
            // Each minimum is capped by the initial size, so the minimum never exceeds the
            // starting window. In the 1024×728 case above it comes to 980×640.
            MinimumSize = new Size(Math.Min(980, initW), Math.Min(640, initH));
            // If icon creation throws, the exception is swallowed and the form keeps whatever icon
            // it already had.
            try { Icon = AppIcon.Create(32); } catch { }

            BuildUi();
            // FillList fills the ListView that BuildList created inside BuildUi, so targets must
            // be loaded after the UI and before the list is filled.
            targets = DiskCleaner.BuildTargets();
            FillList();
            UpdateMemoryUi(MemCleaner.Snapshot());
            // ready is set only after the target list and the memory labels are populated, and
            // UpdateSummary runs after it.
            ready = true;
            UpdateSummary();

            LogRaw("symeria " + AppInfo.VersionText + "　·　极超星系列");
            LogRaw("云南银澜商业管理有限公司　·　星际探索 · INTERSTELLAR EXPLORATION");
            if (Util.IsAdmin())
                LogRaw("已获得管理员权限，可清理系统临时文件、更新缓存并释放待机内存。");
            else
                LogRaw("当前未以管理员身份运行，部分系统级清理项会被自动跳过。");
            LogRaw("点击右上角「立即加速」释放内存，或点击「清理选中项」清理 C 盘垃圾。");
            LogRaw("");
            // The status text follows the tray flag, so a tray start tells the user how to open
            // the window from the tray icon.
            SetStatus(startInTray ? "已在后台待命，双击右下角托盘图标可打开" : "就绪，等待操作");
        }

        /// <summary>
        /// WinForms raises Load before Shown. Registering the tray here means trayAvailable already
        /// has its value by the time OnShown checks it.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Trace.Write("OnLoad: 即将注册托盘图标");
            SetUpTray();
            InitAutoStart();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // This branch is the tray-start case. If the tray could not be set up, the form is put
            // back in the taskbar in the Normal state, so the user is never left with a hidden
            // window that cannot be reached.
            if (!ShowInTaskbar)
            {
                if (trayAvailable) HideToTray(true);
                else { ShowInTaskbar = true; WindowState = FormWindowState.Normal; Trace.Write("OnShown: 托盘不可用，改为正常显示窗口"); }
            }
            // Runs after the tray decision, so the install offer appears whether the form became
            // visible or stayed in the tray.
            MaybeOfferInstall();     // 首次运行询问是否安装到本机
            // 匿名使用统计：窗口起来后发一次（是否发送由它自己看设置）
            if (!Runtime.SelfTest) Online.MaybeHeartbeatAsync();

            // 需要时续跑上次的清理列表
            if (Runtime.ResumeClean)
                BeginInvoke(new Action(ResumePendingClean));
        }

        // ================================ UI 构建 ================================

        private void BuildUi()
        {
            // Root grid has a fixed 76px header, a tab area that takes all remaining height, a
            // 40px status row and a 30px footer; only the tab row grows when the window is
            // resized.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 4;
            root.BackColor = Brand.Bg;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));    // 头部：极超星标识条
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));   // 中部：标签页
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));   // 行2：状态信息（紧凑）
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));   // 行3：页脚
            Controls.Add(root);

            root.Controls.Add(BuildHeader(), 0, 0);

            // Fixed tab size mode with a 108×30 ItemSize makes every tab header the same width
            // whatever its caption length.
            tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.Font = Util.PickFont(9.5f, FontStyle.Regular);
            tabs.Padding = new Point(18, 6);
            tabs.SizeMode = TabSizeMode.Fixed;
            tabs.ItemSize = new Size(108, 30);

            TabPage pageCheck = new TabPage("体检");
            pageCheck.BackColor = Brand.Bg; pageCheck.UseVisualStyleBackColor = false; pageCheck.Padding = new Padding(0);
            BuildHealthPage(pageCheck);

            TabPage pageClean = new TabPage("加速清理");
            pageClean.BackColor = Brand.Bg; pageClean.UseVisualStyleBackColor = false; pageClean.Padding = new Padding(0);
            BuildCleanPage(pageClean);

            TabPage pageSpace = new TabPage("空间分析");
            pageSpace.BackColor = Brand.Bg; pageSpace.UseVisualStyleBackColor = false; pageSpace.Padding = new Padding(0);
            BuildSpacePage(pageSpace);

            TabPage pageStartup = new TabPage("启动项");
            pageStartup.BackColor = Brand.Bg; pageStartup.UseVisualStyleBackColor = false; pageStartup.Padding = new Padding(0);
            BuildStartupPage(pageStartup);

            TabPage pageHw = new TabPage("硬件");
            pageHw.BackColor = Brand.Bg; pageHw.UseVisualStyleBackColor = false; pageHw.Padding = new Padding(0);
            BuildHardwarePage(pageHw);

            TabPage pageSensor = new TabPage("传感器");
            pageSensor.BackColor = Brand.Bg; pageSensor.UseVisualStyleBackColor = false; pageSensor.Padding = new Padding(0);
            BuildSensorPage(pageSensor);

            TabPage pageFb = new TabPage("反馈");
            pageFb.BackColor = Brand.Bg; pageFb.UseVisualStyleBackColor = false; pageFb.Padding = new Padding(0);
            BuildFeedbackPage(pageFb);

            TabPage pageMem = new TabPage("内存");
            pageMem.BackColor = Brand.Bg; pageMem.UseVisualStyleBackColor = false; pageMem.Padding = new Padding(0);
            BuildMemoryPage(pageMem);

            // 顺序 = TAB_CHECK/TAB_CLEAN/TAB_SPACE/TAB_STARTUP/TAB_MEM/TAB_HW/TAB_SENSOR/TAB_FEEDBACK
            tabs.TabPages.Add(pageCheck);
            // Pages are built in one order but added in the order of the TAB_ constants. Index
            // comparisons in the SelectedIndexChanged handler and elsewhere depend on this add
            // order, so inserting or reordering a page means updating those constants too.
            tabs.TabPages.Add(pageClean);
            tabs.TabPages.Add(pageSpace);
            tabs.TabPages.Add(pageStartup);
            tabs.TabPages.Add(pageMem);
            tabs.TabPages.Add(pageHw);
            tabs.TabPages.Add(pageSensor);
            tabs.TabPages.Add(pageFb);
            tabs.SelectedIndexChanged += (s, e) =>
            {
                // Startup and memory set their loaded flag before calling the loader, so each
                // loads once per session even if the load finds nothing; later refreshes come from
                // their own buttons.
                if (tabs.SelectedIndex == TAB_STARTUP && !startupLoaded) { startupLoaded = true; LoadStartupItems(); }
                // Hardware and sensors use an empty list as the trigger instead of a flag, so
                // switching to either tab again retries the load whenever the previous attempt
                // left the list empty.
                if (tabs.SelectedIndex == TAB_HW && listHw != null && listHw.Items.Count == 0) LoadHardware();
                if (tabs.SelectedIndex == TAB_SENSOR && listSensor != null && listSensor.Items.Count == 0) LoadSensors();
                if (tabs.SelectedIndex == TAB_MEM && !memLoaded) { memLoaded = true; LoadMemoryRank(); }
            };
            root.Controls.Add(tabs, 0, 1);
            root.Controls.Add(BuildStatusRow(), 0, 2);
            root.Controls.Add(BuildFooter(), 0, 3);
        }

        /// <summary>
        /// Clean page has a fixed 174px memory band on top. The lower grid gives a fixed 66px disk
        /// band, then splits the remaining height 57/43 between the cleanup item list and the log.
        /// </summary>
        private void BuildCleanPage(TabPage page)
        {
            TableLayoutPanel inner = new TableLayoutPanel();
            inner.Dock = DockStyle.Fill;
            inner.ColumnCount = 1;
            // 第 0 行：内存区；第 1 行：磁盘 + 清理列表 + 日志
            inner.RowCount = 2;
            inner.BackColor = Brand.Bg;
            inner.Margin = new Padding(0);
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 174F));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            page.Controls.Add(inner);

            inner.Controls.Add(BuildMemoryBand(), 0, 0);

            TableLayoutPanel lower = new TableLayoutPanel();
            lower.Dock = DockStyle.Fill;
            lower.ColumnCount = 1;
            lower.RowCount = 3;
            lower.BackColor = Brand.Bg;
            lower.Margin = new Padding(0);
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            lower.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));    // 磁盘区
            lower.RowStyles.Add(new RowStyle(SizeType.Percent, 57F));     // 清理项列表
            lower.RowStyles.Add(new RowStyle(SizeType.Percent, 43F));     // 日志
            inner.Controls.Add(lower, 0, 1);

            lower.Controls.Add(BuildDiskBand(), 0, 0);
            lower.Controls.Add(BuildList(), 0, 1);
            lower.Controls.Add(BuildLog(), 0, 2);
        }

        /// <summary>
        /// Space analysis page has three rows: a 242px row with the chart on the left and the
        /// category detail on the right, a 70px bar with status text and action buttons, and a
        /// residue list that fills the rest.
        /// </summary>
        private void BuildSpacePage(TabPage page)
        {
            TableLayoutPanel inner = new TableLayoutPanel();
            inner.Dock = DockStyle.Fill;
            inner.ColumnCount = 1;
            inner.RowCount = 3;
            inner.BackColor = Brand.Bg;
            inner.Margin = new Padding(0);
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 242F));   // 构成图 + 分类明细
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));    // 状态与操作按钮
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));    // 残留数据列表
            page.Controls.Add(inner);

            // ---- 上半：左图右明细 ----
            TableLayoutPanel top = new TableLayoutPanel();
            top.Dock = DockStyle.Fill;
            top.ColumnCount = 2;
            top.RowCount = 1;
            top.BackColor = Brand.Bg;
            top.Margin = new Padding(0);
            // The 52/48 split gives the chart slightly more width than the detail card.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            inner.Controls.Add(top, 0, 0);

            Panel chartCard = new Panel();
            chartCard.Dock = DockStyle.Fill;
            chartCard.Margin = new Padding(14, 8, 7, 4);
            chartCard.BackColor = Brand.Card;
            spaceChart = new SpaceChart();
            spaceChart.Dock = DockStyle.Fill;
            // Clicking a chart category sends its index to ShowCategoryDetail, which drives what
            // the detail list on the right shows.
            spaceChart.CategoryClicked += idx => ShowCategoryDetail(idx);
            chartCard.Controls.Add(spaceChart);
            top.Controls.Add(chartCard, 0, 0);

            Panel detailCard = new Panel();
            detailCard.Dock = DockStyle.Fill;
            detailCard.Margin = new Padding(7, 8, 14, 4);
            detailCard.BackColor = Brand.Card;
            detailCard.Padding = new Padding(14, 8, 8, 8);

            listDetail = new ListView();
            listDetail.Dock = DockStyle.Fill;
            listDetail.View = View.Details;
            listDetail.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            listDetail.MultiSelect = false;
            listDetail.FullRowSelect = true;
            listDetail.BorderStyle = BorderStyle.None;
            listDetail.BackColor = Brand.Card;
            listDetail.Font = Util.PickFont(9f, FontStyle.Regular);
            ColumnHeader colDetailName = new ColumnHeader();
            colDetailName.Text = "点击左侧分类查看明细";
            colDetailName.Width = 156;
            ColumnHeader colDetailSize = new ColumnHeader();
            colDetailSize.Text = "体积";
            colDetailSize.Width = 76;
            colDetailSize.TextAlign = HorizontalAlignment.Right;
            ColumnHeader colDetailAdvice = new ColumnHeader();
            colDetailAdvice.Text = "能不能删";
            colDetailAdvice.Width = 150;
            listDetail.Columns.Add(colDetailName);
            listDetail.Columns.Add(colDetailSize);
            listDetail.Columns.Add(colDetailAdvice);
            listDetail.ShowItemToolTips = true;
            // 1px 宽的图像列表只用来撑高行距
            ImageList detailRowHeight = new ImageList();
            detailRowHeight.ImageSize = new Size(1, 18);
            listDetail.SmallImageList = detailRowHeight;
            detailCard.Controls.Add(listDetail);
            // Every selection change in the detail list calls UpdateCleanItemButton, so the state
            // of the "clean this item" button follows the current selection.
            listDetail.SelectedIndexChanged += (s, e) => UpdateCleanItemButton();

            btnCleanItem = new GradientButton();
            btnCleanItem.Text = "清理这一项";
            btnCleanItem.Font = Util.PickFont(9f, FontStyle.Bold);
            btnCleanItem.Dock = DockStyle.Bottom;
            btnCleanItem.Height = 34;
            // Starts disabled because nothing is selected in the detail list yet.
            btnCleanItem.Enabled = false;
            btnCleanItem.Click += (s, e) => DoCleanDetailItem();
            detailCard.Controls.Add(btnCleanItem);
            // Dock layout is processed from the back of the z-order to the front. Bringing the
            // Fill list to the front makes it dock last, so it takes only the space above the
            // bottom-docked button instead of overlapping it.
            listDetail.BringToFront();
            top.Controls.Add(detailCard, 1, 0);

            // ---- 中部：状态 + 按钮条 ----
            Panel bar = new Panel();
            bar.Dock = DockStyle.Fill;
            bar.Margin = new Padding(0);
            bar.BackColor = Brand.Card;
            // This width is provisional; the Resize handler below recomputes every button position
            // once the bar gets its real docked width.
            bar.Size = new Size(ClientSize.Width, 70);
            bar.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(Brand.Line))
                {
                    // The top and bottom 1px separator lines use Height - 1 so the lower line
                    // stays inside the client area.
                    e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0);
                    e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
                }
            };

            lblSpaceStatus = new Label();
            lblSpaceStatus.Font = Util.PickFont(9f, FontStyle.Regular);
            lblSpaceStatus.ForeColor = Brand.InMuted;
            lblSpaceStatus.AutoSize = false;
            lblSpaceStatus.AutoEllipsis = true;
            lblSpaceStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblSpaceStatus.Location = new Point(14, 6);
            lblSpaceStatus.Size = new Size(600, 22);
            lblSpaceStatus.Text = "点「开始分析」扫描 C 盘构成与残留数据";
            bar.Controls.Add(lblSpaceStatus);

            btnForce = new GradientButton();
            btnForce.Text = "强制清除 (0)";
            btnForce.Font = Util.PickFont(9.5f, FontStyle.Bold);
            btnForce.Size = new Size(136, 34);

            btnRecycle = new GradientButton();
            btnRecycle.Text = "加入回收站 (0)";
            btnRecycle.Font = Util.PickFont(9.5f, FontStyle.Bold);
            btnRecycle.Size = new Size(136, 34);

            btnAnalyze = MakeSolidButton("开始分析", 9f, FontStyle.Bold);
            btnAnalyze.Size = new Size(96, 34);
            btnCancel = MakeSolidButton("取消", 9f, FontStyle.Regular);
            btnCancel.Size = new Size(64, 34);
            btnCancel.Enabled = false;
            btnSelAll = MakeSolidButton("全选", 9f, FontStyle.Regular);
            btnSelAll.Size = new Size(64, 34);
            btnSelNone = MakeSolidButton("全不选", 9f, FontStyle.Regular);
            btnSelNone.Size = new Size(72, 34);

            // 按钮从右往左排
            GradientButton[] rightBtns = new GradientButton[] { btnForce, btnRecycle, btnAnalyze, btnCancel, btnSelAll, btnSelNone };
            // Buttons sit at y=32 with height 34, ending at 66, below the 22px status label at y=6
            // and inside the 70px bar.
            int ry = 32;
            // Layout runs right to left, starting 14px from the right edge, with 8px gaps and a
            // 6px gap before "全不选"; these positions hold until the first Resize.
            int x = bar.Width - 14;
            x -= btnForce.Width;
            btnForce.Location = new Point(x, ry);
            x -= 8;
            x -= btnRecycle.Width;
            btnRecycle.Location = new Point(x, ry);
            x -= 8;
            x -= btnAnalyze.Width;
            btnAnalyze.Location = new Point(x, ry);
            x -= 8;
            x -= btnSelAll.Width;
            btnSelAll.Location = new Point(x, ry);
            x -= 6;
            x -= btnSelNone.Width;
            btnSelNone.Location = new Point(x, ry);
            // Worked example for a 900px-wide bar: Force at 900−14−136=750, Recycle 606, Analyze
            // 502, Cancel 430, Select All 358, Select None 352−72=280. The loop walks rightBtns in
            // array order, so that array sets the on-screen order from right to left.
            bar.Resize += (s, e) =>
            {
                int right = bar.Width - 14;
                for (int i = 0; i < rightBtns.Length; i++)
                {
                    right -= rightBtns[i].Width;
                    rightBtns[i].Location = new Point(right, ry);
                    // The gap after index 4 (Select All) is 6 instead of 8, which keeps Select All
                    // and Select None visually paired.
                    right -= i >= 4 ? 6 : 8;
                }
                // The status label spans the bar minus the 14px side margins, but never gets
                // narrower than 200px.
                lblSpaceStatus.Width = Math.Max(200, bar.Width - 28);
            };

            // Each bar button delegates to a single handler method.
            btnAnalyze.Click += (s, e) => DoAnalyze();
            btnCancel.Click += (s, e) => RequestCancelAnalyze();
            btnSelAll.Click += (s, e) => SetResidueChecked(true);
            btnSelNone.Click += (s, e) => SetResidueChecked(false);
            btnRecycle.Click += (s, e) => DoRecycleSelected();
            btnForce.Click += (s, e) => DoForceRemove();

            bar.Controls.Add(btnForce);
            bar.Controls.Add(btnRecycle);
            bar.Controls.Add(btnAnalyze);
            bar.Controls.Add(btnCancel);
            bar.Controls.Add(btnSelAll);
            bar.Controls.Add(btnSelNone);
            inner.Controls.Add(bar, 0, 1);

            // ---- 下半：残留数据列表 ----
            listResidue = new ListView();
            listResidue.Dock = DockStyle.Fill;
            listResidue.Margin = new Padding(14, 6, 14, 12);
            listResidue.View = View.Details;
            // Checkboxes mark which residue folders the recycle and force-remove actions will act
            // on; the check changes are reported through ResidueItemChecked.
            listResidue.CheckBoxes = true;
            listResidue.FullRowSelect = true;
            listResidue.MultiSelect = false;
            listResidue.GridLines = false;
            listResidue.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            listResidue.ShowItemToolTips = true;
            listResidue.BorderStyle = BorderStyle.FixedSingle;
            listResidue.BackColor = Color.White;
            listResidue.Font = Util.PickFont(9f, FontStyle.Regular);
            ImageList residueRowHeight = new ImageList();
            residueRowHeight.ImageSize = new Size(1, 20);
            listResidue.SmallImageList = residueRowHeight;

            ColumnHeader c1 = new ColumnHeader();
            c1.Text = "数据目录";
            c1.Width = 430;
            ColumnHeader c2 = new ColumnHeader();
            c2.Text = "体积";
            c2.Width = 90;
            c2.TextAlign = HorizontalAlignment.Right;
            ColumnHeader c3 = new ColumnHeader();
            c3.Text = "最后写入";
            c3.Width = 100;
            ColumnHeader c4 = new ColumnHeader();
            c4.Text = "闲置";
            c4.Width = 70;
            c4.TextAlign = HorizontalAlignment.Right;
            ColumnHeader c5 = new ColumnHeader();
            c5.Text = "判定（依据）";
            c5.Width = 240;
            listResidue.Columns.Add(c1);
            listResidue.Columns.Add(c2);
            listResidue.Columns.Add(c3);
            listResidue.Columns.Add(c4);
            listResidue.Columns.Add(c5);
            // 目录列吃掉剩余宽度
            listResidue.Resize += (s, e) =>
            {
                // The path column takes the leftover width: the other four columns total 500px,
                // plus 6px of slack. At a client width of 1200 the path column becomes 694px.
                int w = listResidue.ClientSize.Width - c2.Width - c3.Width - c4.Width - c5.Width - 6;
                // The column is resized only when the result is over 200px, so below a client
                // width of 707 it keeps its last width and the list scrolls horizontally.
                if (w > 200) c1.Width = w;
            };
            // Subscribed after the columns are set up; this handler receives every check and
            // uncheck, including those made by SetResidueChecked.
            listResidue.ItemChecked += ResidueItemChecked;

            Panel residueHost = new Panel();
            residueHost.Dock = DockStyle.Fill;
            residueHost.Margin = new Padding(0);
            residueHost.BackColor = Brand.Bg;
            residueHost.Padding = new Padding(14, 6, 14, 12);
            // The spacing around the list comes from residueHost's Padding, so the list's own
            // margin is reset to zero inside the host panel.
            listResidue.Margin = new Padding(0);
            listResidue.Dock = DockStyle.Fill;
            residueHost.Controls.Add(listResidue);
            inner.Controls.Add(residueHost, 0, 2);
        }
    }
}
