using System;
using System.Diagnostics;

namespace PcCleaner
{
    // 开机自启：计划任务 symeria，登录时以最高权限运行「"<exe>" --tray」（只缩到托盘，不弹窗）。
    // 用计划任务而不是 Run 键，是因为 Run 键启动的程序拿不到管理员权限，而任务可以 /RL HIGHEST 且不弹 UAC。
    internal static class AutoStart
    {
        const string TaskName = "symeria";

        internal static bool Enable(string exe, out string note)
        {
            string o;
            int rc = Schtasks("/Create /TN " + TaskName + " /TR \"\\\"" + exe + "\\\" --tray\" /SC ONLOGON /RL HIGHEST /F", out o);
            note = rc == 0 ? "已开启开机自启（计划任务 " + TaskName + "，登录后在托盘运行）" : "开启开机自启失败（" + rc + "）：" + o;
            return rc == 0;
        }

        internal static bool Disable(out string note)
        {
            string o;
            int rc = Schtasks("/Delete /TN " + TaskName + " /F", out o);
            note = rc == 0 ? "已关闭开机自启（删除计划任务 " + TaskName + "）" : "关闭开机自启失败（" + rc + "）：" + o;
            return rc == 0;
        }

        internal static bool IsEnabled()
        {
            string o;
            return Schtasks("/Query /TN " + TaskName, out o) == 0;
        }

        static int Schtasks(string args, out string output)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // The output is read before WaitForExit so the tool is not left waiting on a full pipe.
                    output = (p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd()).Trim().Replace("\r\n", " ");
                    p.WaitForExit();
                    Trace.Write("schtasks " + args + " → " + p.ExitCode + " " + output);
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                output = ex.Message;
                Trace.Write("schtasks " + args + " 调用异常: " + ex.Message);
                return -1;
            }
        }
    }
}
