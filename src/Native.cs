/*
 * Declares the Win32 calls the program uses from user32, shell32 and kernel32, and wraps two of
 * them. MoveToRecycleBin builds one undoable, silent delete operation for a single path.
 * VolumeSerialHex reads only the serial number of a volume root.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PcCleaner
{
    /// <summary>用到的 Win32 调用（结构体见 Win32.cs）。</summary>
    internal static class Native
    {
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

        /// <summary>清空回收站，返回 HRESULT（0 = S_OK）。</summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

        /// <summary>
        /// The field order and types must match the native shell structure, because it is passed by
        /// reference. With CharSet.Unicode, the string fields marshal as wide-character pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            internal IntPtr hwnd;
            internal uint wFunc;
            internal string pFrom;
            internal string pTo;
            internal ushort fFlags;
            /// <summary>
            /// Marshals as a 4-byte Win32 BOOL. The shell sets it after the call, and
            /// MoveToRecycleBin reads it back through the ref parameter.
            /// </summary>
            internal bool fAnyOperationsAborted;
            internal IntPtr hNameMappings;
            internal string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int nFileSystemNameSize);

        private const uint FO_DELETE = 0x0003;
        private const ushort FOF_SILENT = 0x0004, FOF_NOCONFIRMATION = 0x0010, FOF_ALLOWUNDO = 0x0040, FOF_NOERRORUI = 0x0400;

        /// <summary>把文件或目录移入回收站（可撤销、静默、不弹确认）；成功返回 true。</summary>
        internal static bool MoveToRecycleBin(string path, IntPtr hwnd)
        {
            SHFILEOPSTRUCT op = new SHFILEOPSTRUCT();
            op.hwnd = hwnd;
            op.wFunc = FO_DELETE;
            op.pFrom = path + "\0\0";   // 以双 NUL 结尾的路径列表
            // These four flags OR together to 0x0454: undo (recycle bin), no confirmation, no
            // progress UI and no error dialogs.
            op.fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI);
            int r = SHFileOperation(ref op);
            // A zero return alone is not taken as success. An operation the shell reports as
            // aborted also counts as a failure.
            return r == 0 && !op.fAnyOperationsAborted;
        }

        /// <summary>卷序列号，8 位十六进制；读不到返回空串。</summary>
        internal static string VolumeSerialHex(string root)
        {
            try
            {
                uint serial, maxLen, flags;
                // Null buffers with size 0 are passed because only the serial number is wanted. X8
                // pads to eight uppercase hex digits, so 0x1A2B gives "00001A2B".
                if (GetVolumeInformation(root, null, 0, out serial, out maxLen, out flags, null, 0))
                    return serial.ToString("X8");
            }
            catch { }
            // A failed call and a thrown exception both end here.
            return "";
        }
    }
}
