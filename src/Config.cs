using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PcCleaner
{
    /// <summary>
    /// 本机设置：%LOCALAPPDATA%\symeria\settings.ini，每行一个 key=value（如 scan_threads=8）。
    /// </summary>
    internal static class Config
    {
        private static readonly object Gate = new object();

        internal static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "symeria"); }
        }

        private static string FilePath { get { return Path.Combine(DataDir, "settings.ini"); } }

        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(FilePath)) return d;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || line.TrimStart().StartsWith("#") || line.TrimStart().StartsWith(";")) continue;
                    d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception ex) { Trace.Write("读取设置失败: " + ex.Message); }
            return d;
        }

        internal static string GetValue(string key, string def)
        {
            lock (Gate)
            {
                string v;
                return Load().TryGetValue(key, out v) ? v : def;
            }
        }

        internal static void SetValue(string key, string value)
        {
            lock (Gate)
            {
                Dictionary<string, string> d = Load();
                d[key] = (value ?? "").Replace("\r", " ").Replace("\n", " ");
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in d) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                try
                {
                    Directory.CreateDirectory(DataDir);
                    File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
                }
                catch (Exception ex) { Trace.Write("保存设置失败 " + key + ": " + ex.Message); }
            }
        }

        internal static bool GetBool(string key, bool def)
        {
            string v = GetValue(key, null);
            if (string.IsNullOrEmpty(v)) return def;
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        internal static int GetInt(string key, int def)
        {
            int n;
            return int.TryParse(GetValue(key, null), out n) ? n : def;
        }

        internal static bool GetFlag(string key) { return GetBool(key, false); }

        internal static void SetFlag(string key, bool on) { SetValue(key, on ? "1" : "0"); }
    }

    /// <summary>运行日志：DataDir 下的 trace.log，每次启动重开一份，任何线程都可写。</summary>
    internal static class Trace
    {
        private static readonly object Gate = new object();

        internal static string Dir { get { return Config.DataDir; } }

        private static string FilePath { get { return Path.Combine(Dir, "trace.log"); } }

        internal static void Reset()
        {
            lock (Gate)
            {
                try { Directory.CreateDirectory(Dir); File.WriteAllText(FilePath, "", Encoding.UTF8); }
                catch { }
            }
        }

        internal static void Write(string text)
        {
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(Dir);
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + text + "\r\n", Encoding.UTF8);
                }
                catch { }
            }
        }
    }
}
