using System;
using System.Threading;
using System.Windows.Forms;

namespace PcCleaner
{
    // ---------------------------------------------------------------------
    // 通用：后台执行、忙碌状态、日志 / 状态栏 / 进度
    // ---------------------------------------------------------------------
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Runs work on a background thread with the busy state on. Exceptions are logged, and busy
        /// is turned off on the UI thread when the work ends.
        /// </summary>
        private void RunAsync(Action work)
        {
            SetBusy(true);
            Thread th = new Thread(() =>
            {
                try { work(); }
                catch (Exception ex)
                {
                    Log("操作出错：" + ex.Message);
                    Trace.Write("后台任务异常: " + ex);
                }
                finally
                {
                    try { BeginInvoke((Action)(() => SetBusy(false))); } catch { }
                }
            });
            th.IsBackground = true;
            // 回收站等 Shell 文件操作需要 STA 线程
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        /// <summary>
        /// Turns the action buttons off while busy. The analysis cancel button is always turned off
        /// here; DoAnalyze turns it on for the analysis it starts.
        /// </summary>
        private void SetBusy(bool on)
        {
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<bool>)SetBusy, on); } catch { }
                return;
            }
            busy = on;
            Control[] btns = { btnScan, btnClean, btnAll, btnNone, btnBoost, btnAnalyze, btnSelAll, btnSelNone, btnCheckRun, btnCheckScan };
            foreach (Control b in btns) if (b != null) b.Enabled = !on;
            if (btnCancel != null) btnCancel.Enabled = false;
            UpdateRecycleButton();
            UpdateCleanItemButton();
        }

        /// <summary>带时间戳写一行日志；空串写一个空行。任何线程都可调用。</summary>
        private void Log(string s)
        {
            LogRaw(string.IsNullOrEmpty(s) ? "" : "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s);
        }

        /// <summary>原样写一行日志。任何线程都可调用。</summary>
        private void LogRaw(string s)
        {
            if (IsDisposed || txtLog == null) return;
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<string>)LogRaw, s); } catch { }
                return;
            }
            txtLog.AppendText((s ?? "") + "\r\n");
        }

        private void SetStatus(string s)
        {
            if (IsDisposed || lblStatus == null) return;
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<string>)SetStatus, s); } catch { }
                return;
            }
            lblStatus.Text = s;
        }

        private void SetProgress(int percent)
        {
            if (IsDisposed || barTask == null) return;
            if (InvokeRequired)
            {
                try { BeginInvoke((Action<int>)SetProgress, percent); } catch { }
                return;
            }
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            barTask.Percent = percent;
            lblPercent.Text = percent + "%";
        }
    }
}
