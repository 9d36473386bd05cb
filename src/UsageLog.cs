using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PcCleaner
{
    /// <summary>One one-click run (体检并清理), as written to the history.</summary>
    sealed class UsageRecord
    {
        internal DateTime Time;
        internal string Garbage, Kinds;
        internal long GarbageBytes, StartupBytes;
        internal int MemPct, StartupCount, FreedMb;
        internal List<string> Kept;
    }

    // 一键体检并清理的历史：DataDir\usage-history.tsv，每次一行（时间、垃圾、内存、启动项、释放量……）。
    // 最近一次的摘要另存在 settings.ini（PersistUsage）。
    internal static class UsageLog
    {
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        internal static string HistoryPath { get { return Path.Combine(Config.DataDir, "usage-history.tsv"); } }

        /// <summary>
        /// Whether the recent history has room for another record: fewer than n runs recorded in the last hour.
        /// An empty or new data folder always has room, so the first run is recorded; runs repeated right
        /// away (retries) are not counted over and over.
        /// </summary>
        internal static bool HasRoomForRecord(int n)
        {
            if (!File.Exists(HistoryPath)) return true;
            int recent = 0;
            foreach (string line in File.ReadAllLines(HistoryPath, Encoding.UTF8))
            {
                DateTime t;
                string first = line.Split('\t')[0];
                if (DateTime.TryParseExact(first, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
                    && DateTime.Now - t < TimeSpan.FromHours(1)) recent++;
            }
            return recent < n;
        }

        internal static void Append(UsageRecord r)
        {
            string[] f = {
                r.Time.ToString(TimeFormat, CultureInfo.InvariantCulture), Clean(r.Garbage), r.GarbageBytes.ToString(), r.MemPct.ToString(),
                r.StartupCount.ToString(), r.StartupBytes.ToString(), Clean(r.Kinds), r.FreedMb.ToString(),
                Clean(r.Kept == null ? "" : string.Join("|", r.Kept.ToArray())) };
            Directory.CreateDirectory(Config.DataDir);
            File.AppendAllText(HistoryPath, string.Join("\t", f) + "\r\n", new UTF8Encoding(false));
        }

        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }
    }

    internal sealed partial class MainForm
    {
        /// <summary>The summary of the latest one-click run in settings.ini: when it ran.</summary>
        void PersistUsage(string garbage, long garbageBytes, int memPct, int startupCount, long startupBytes, string kinds, int freedMb, List<string> kept)
        {
            Config.SetValue("last_clean", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        }
    }
}
