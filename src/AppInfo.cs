using System;

namespace PcCleaner
{
    /// <summary>程序名与版本：窗口标题、顶栏徽标、命令行、报告和 User-Agent 都用它。</summary>
    internal static class AppInfo
    {
        internal static string VersionText
        {
            get
            {
                Version v = typeof(AppInfo).Assembly.GetName().Version;
                return "v" + v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        internal static string Title { get { return "symeria " + VersionText + " · 极超星系列"; } }
    }
}
