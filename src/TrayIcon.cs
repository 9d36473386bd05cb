/*
 * Keeps a single notification-area icon (ID 1) registered by calling Shell_NotifyIcon directly,
 * using a hidden NativeWindow as the icon's owner. Add stores the icon and tooltip and goes
 * through AddCore, which creates the window handle on first use. Refresh, SetTip and ShowBalloon
 * then send NIM_MODIFY for the same window and ID, and Remove sends NIM_DELETE. The window routes
 * every message into OnMessage, which turns the tray callback into Click, DoubleClick and
 * RightClick events and re-adds the icon when the TaskbarCreated broadcast arrives. The _added
 * flag is the shared state that decides whether an update modifies the icon or adds it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PcCleaner
{
    /// <summary>
    /// 自实现的托盘图标（对标 360 的“小土豆”）。
    /// </summary>
    /// <remarks>
    /// 历史教训：WinForms 的 NotifyIcon 在某些环境下（本机已复现）会静默不显示——
    /// 控件在，但 Shell_NotifyIcon 从不把图标交给任务栏。本类直接对着 Shell_NotifyIcon 写，
    /// 并靠一个隐藏窗口的 TaskbarCreated 消息在 Explorer 重启后自动重建，保证托盘图标“一旦
    /// 添加就一定存在”。小土豆（对标 360）是软件的灵魂：没有它就等于软件自己藏起来了。
    /// </remarks>
    internal sealed class TrayIcon : IDisposable
    {
        /// <summary>
        /// Callback message id placed in uCallbackMessage. The shell posts it to the hidden window
        /// with the mouse message in LParam, which OnMessage then matches.
        /// </summary>
        private const int WM_TRAYICON = 0x0800;
        private const uint NIM_ADD = 0x00;
        private const uint NIM_MODIFY = 0x01;
        private const uint NIM_DELETE = 0x02;
        private const uint NIF_MESSAGE = 0x01;
        private const uint NIF_ICON = 0x02;
        private const uint NIF_TIP = 0x04;
        private const uint NIF_INFO = 0x10;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONUP = 0x0205;

        /// <summary>
        /// Managed mirror of the shell's NOTIFYICONDATA. Field order and the fixed string sizes
        /// must match the native layout, because cbSize is taken from Marshal.SizeOf of this
        /// struct. szTip holds 128 UTF-16 chars including the terminator, which is why tooltips are
        /// cut to 127.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public uint uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        /// <summary>
        /// SetLastError is on so that AddCore can read the failure code with
        /// Marshal.GetLastWin32Error right after a failed call.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA lpData);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string lpString);

        private readonly HiddenWindow _window;
        private Icon _icon;
        private string _tip = "";
        /// <summary>
        /// True only after a successful NIM_ADD. The modify paths check it, and a TaskbarCreated
        /// broadcast clears it before re-adding.
        /// </summary>
        private bool _added;
        /// <summary>
        /// Holds 0 on success or the Win32 error after a failed add. The local codes are -1 for no
        /// window handle, -2 for no icon and -3 for an exception.
        /// </summary>
        private int _lastError;
        /// <summary>
        /// Shared by all instances and filled once by the static constructor. It stays -1 if
        /// registration throws.
        /// </summary>
        private static int _wmTaskbarCreated = -1;

        internal TrayIcon()
        {
            _window = new HiddenWindow(this);
        }

        internal event EventHandler Click;
        internal event EventHandler DoubleClick;
        internal event EventHandler RightClick;

        internal bool IsVisible { get { return _added; } }
        internal int LastError { get { return _lastError; } }

        /// <summary>添加托盘图标；返回是否成功。失败时 LastError 给出原因。</summary>
        internal bool Add(Icon icon, string tooltip)
        {
            _icon = icon;
            _tip = tooltip ?? "";
            // Example: a 200-char tooltip keeps its first 127 chars, leaving room for the
            // terminator in the 128-char szTip buffer.
            if (_tip.Length > 127) _tip = _tip.Substring(0, 127);
            return AddCore();
        }

        /// <summary>
        /// Used both by Add and by the TaskbarCreated path, so it rebuilds the full NIM_ADD request
        /// from the stored _icon and _tip rather than taking arguments.
        /// </summary>
        private bool AddCore()
        {
            try
            {
                // 先确保隐藏窗口存在：没有有效的句柄，Shell_NotifyIcon 连调用都不会成功。
                _window.EnsureHandle();
                if (_window.Handle == IntPtr.Zero)
                {
                    _lastError = -1;
                    return false;
                }
                if (_icon == null)
                {
                    _lastError = -2;   // 没有图标句柄，系统无法在任务栏绘制（旗/白方块）
                    return false;
                }

                NOTIFYICONDATA d = new NOTIFYICONDATA();
                d.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
                d.hWnd = _window.Handle;
                // Every call in this class uses ID 1 with this hWnd. Modify and delete requests
                // only reach the icon if both match what was added here.
                d.uID = 1;
                // NIF_MESSAGE makes the shell deliver mouse activity as WM_TRAYICON to the hidden
                // window. Without it, no click event would be raised.
                d.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
                d.uCallbackMessage = (uint)WM_TRAYICON;
                d.hIcon = _icon.Handle;
                d.szTip = _tip;

                bool ok = Shell_NotifyIcon(NIM_ADD, ref d);
                _lastError = ok ? 0 : Marshal.GetLastWin32Error();
                _added = ok;
                Trace.Write("TrayIcon.Add: 结果=" + ok + " 错误码=" + _lastError
                            + " hWnd=" + _window.Handle + " hIcon=" + d.hIcon);
                return ok;
            }
            catch (Exception ex)
            {
                _lastError = -3;
                Trace.Write("TrayIcon.Add 异常: " + ex.Message);
                return false;
            }
        }

        internal void Refresh(Icon icon, string tooltip)
        {
            _icon = icon;
            _tip = tooltip ?? "";
            // Before a successful add there is nothing to modify, so the new values go through a
            // full add instead.
            if (!_added) { AddCore(); return; }
            try
            {
                NOTIFYICONDATA d = new NOTIFYICONDATA();
                d.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
                d.hWnd = _window.Handle;
                d.uID = 1;
                // Only the icon and tip change. The callback message set at add time stays in
                // effect.
                d.uFlags = NIF_ICON | NIF_TIP;
                d.hIcon = _icon == null ? IntPtr.Zero : _icon.Handle;
                d.szTip = _tip;
                Shell_NotifyIcon(NIM_MODIFY, ref d);
            }
            catch { }
        }

        internal void SetTip(string tip)
        {
            _tip = tip ?? "";
            if (_tip.Length > 127) _tip = _tip.Substring(0, 127);
            // When the icon is not added, the tip is only stored. The next AddCore, including the
            // TaskbarCreated re-add, uses it.
            if (!_added) return;
            try
            {
                NOTIFYICONDATA d = new NOTIFYICONDATA();
                d.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
                d.hWnd = _window.Handle;
                d.uID = 1;
                d.uFlags = NIF_TIP;
                d.szTip = _tip;
                Shell_NotifyIcon(NIM_MODIFY, ref d);
            }
            catch { }
        }

        internal void Remove()
        {
            if (!_added) return;
            try
            {
                NOTIFYICONDATA d = new NOTIFYICONDATA();
                d.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
                d.hWnd = _window.Handle;
                d.uID = 1;
                Shell_NotifyIcon(NIM_DELETE, ref d);
            }
            catch { }
            // Cleared even if the delete call throws, so later updates go through AddCore instead
            // of modifying a missing icon.
            _added = false;
        }

        internal bool ShowBalloon(string title, string text)
        {
            // A balloon is attached to an existing icon, so nothing is shown until one has been
            // added.
            if (!_added) return false;
            try
            {
                NOTIFYICONDATA d = new NOTIFYICONDATA();
                d.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
                d.hWnd = _window.Handle;
                d.uID = 1;
                d.uFlags = NIF_INFO;
                d.szInfoTitle = title ?? "";
                d.szInfo = text ?? "";
                d.dwInfoFlags = 0x01; // NIIF_INFO
                bool ok = Shell_NotifyIcon(NIM_MODIFY, ref d);
                Trace.Write("TrayIcon.ShowBalloon: " + ok);
                return ok;
            }
            catch { return false; }
        }

        private void OnMessage(ref Message m)
        {
            if (m.Msg == WM_TRAYICON)
            {
                // No newer notify version is requested, so LParam carries the mouse message
                // itself. For example, 0x0202 is a left button release.
                int mouseMsg = m.LParam.ToInt32();
                if (mouseMsg == WM_LBUTTONUP) Raise(Click);
                else if (mouseMsg == WM_LBUTTONDBLCLK) Raise(DoubleClick);
                else if (mouseMsg == WM_RBUTTONUP) Raise(RightClick);
                return;
            }
            // Explorer 重启（开机、任务管理器重启资源管理器）后会广播 TaskbarCreated，
            // 此时必须把图标重新挂上，否则托盘区会永久没有图标。
            if (m.Msg == _wmTaskbarCreated)
            {
                Trace.Write("TrayIcon: 收到 TaskbarCreated，重新注册托盘图标");
                _added = false; // Explorer 已经丢弃了旧图标，强制重新添加
                AddCore();
            }
        }

        static TrayIcon()
        {
            try { _wmTaskbarCreated = RegisterWindowMessage("TaskbarCreated"); }
            catch { _wmTaskbarCreated = -1; }
        }

        /// <summary>
        /// Handler exceptions are caught here so that a failing subscriber cannot throw out through
        /// the window procedure.
        /// </summary>
        private void Raise(EventHandler h)
        {
            try { if (h != null) h(this, EventArgs.Empty); }
            catch (Exception ex) { Trace.Write("TrayIcon 事件异常: " + ex.Message); }
        }

        public void Dispose()
        {
            // Remove runs first because NIM_DELETE needs the window handle that DestroyHandle then
            // releases.
            Remove();
            try
            {
                if (_window.Handle != IntPtr.Zero) _window.DestroyHandle();
            }
            catch { }
        }

        /// <summary>接收托盘消息的不可见窗口。</summary>
        private sealed class HiddenWindow : NativeWindow
        {
            private readonly TrayIcon _owner;
            internal HiddenWindow(TrayIcon owner) { _owner = owner; }
            internal void EnsureHandle()
            {
                // Default CreateParams carry no visible style, so the window never appears. The
                // handle is created once and reused on later calls.
                if (Handle == IntPtr.Zero) CreateHandle(new CreateParams());
            }
            protected override void WndProc(ref Message m)
            {
                // The owner sees each message before default processing, which still runs
                // afterwards through base.WndProc.
                _owner.OnMessage(ref m);
                base.WndProc(ref m);
            }
        }
    }
}
