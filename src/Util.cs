/*
 * Small stateless helpers: byte sizes as text, an administrator check, a font that can render
 * Chinese, and long-path prefixing.
 */
using System;
using System.Drawing;

namespace PcCleaner
{
    /// <summary>大小换算、UI 通用小工具。</summary>
    internal static class Util
    {
        /// <summary>
        /// Picks the largest unit the value reaches, with 1024 per step. For example, 5,000,000
        /// bytes is 4.77 MB and prints as "4.8 MB", while 1023 stays "1023 B". Decimal separators
        /// follow the current culture.
        /// </summary>
        internal static string Fmt(long bytes)
        {
            if (bytes >= (long)1024 * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
            if (bytes >= (long)1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0") + " KB";
            return bytes + " B";
        }

        internal static string FmtMB(long bytes)
        {
            // Always whole megabytes with no smaller unit. For example, 3,145,728 bytes gives "3
            // MB", and values well under half a megabyte show as "0 MB".
            return (bytes / (1024.0 * 1024)).ToString("0") + " MB";
        }

        /// <summary>是否以管理员身份运行。</summary>
        internal static bool IsAdmin()
        {
            // Any failure reading the current identity is reported as not administrator.
            try
            {
                System.Security.Principal.WindowsIdentity wid = System.Security.Principal.WindowsIdentity.GetCurrent();
                System.Security.Principal.WindowsPrincipal p = new System.Security.Principal.WindowsPrincipal(wid);
                return p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>挑一款能正常显示中文的字体（微软雅黑优先）。</summary>
        internal static Font PickFont(float size, FontStyle style)
        {
            string[] names = new string[] { "Microsoft YaHei UI", "Microsoft YaHei", "微软雅黑", "Segoe UI", "Tahoma", "SimSun" };
            foreach (string nm in names)
            {
                try
                {
                    Font f = new Font(nm, size, style);
                    // Font substitutes another family when the requested one is not installed, so
                    // comparing the resulting Name shows whether the candidate really exists. A
                    // rejected font is disposed before the next one is tried.
                    if (string.Equals(f.Name, nm, StringComparison.OrdinalIgnoreCase)) return f;
                    f.Dispose();
                }
                catch { }
            }
            return new Font(FontFamily.GenericSansSerif, size, style);
        }

        /// <summary>
        /// 把过长的路径拼成 \\?\ 长路径形式。
        /// Windows 默认把路径上限卡在 260 字符，而 Chrome 缓存里的小文件名（f_000001）
        /// 套在 %TEMP% 下必然越界——不加这个前缀，清理时删不掉任何东西，反而显示成持久失败。
        /// 注意这是个会拼长的过程，所以只在自己真要访问文件系统前临时套上，绝不覆写字段里的原始路径。
        /// </summary>
        internal static string LongPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            if (path.Length < 248) return path;              // 还没到危险线，保持普通路径精确匹配
            if (path.StartsWith(@"\\?\")) return path;       // 已经是长路径
            // UNC paths need the UNC form, dropping the two leading backslashes. For example,
            // \\server\share\x becomes \\?\UNC\server\share\x.
            if (path.StartsWith(@"\\")) return @"\\?\UNC\" + path.Substring(2);
            return @"\\?\" + path;
        }
    }
}
