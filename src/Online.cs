/*
 * Talks to the configured web server on a best-effort basis, handling a daily anonymous heartbeat
 * and user feedback. For the heartbeat, local hardware identifiers are hashed into a short ID and
 * the OS description is read from the registry. Both are posted as hand-built JSON through the
 * shared Post helper. MaybeHeartbeatAsync gates the heartbeat by a telemetry setting and a 24-hour
 * timestamp kept in Config. Feedback is validated, optionally extended with DiagnosticsText,
 * form-encoded and posted with redirects off so the Location header reports the outcome; both
 * senders call PrepareTls first and report failure as false plus a user-facing message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PcCleaner
{
    /// <summary>
    /// 连接官网的客户端能力。两件事：
    ///   1) 匿名使用统计（心跳）—— 只发一个匿名 ID + 版本号 + 系统信息，用来计「活跃用户」；
    ///   2) 问题 / 建议 / 咨询反馈 —— POST 到 /faq/feedback。
    ///
    /// 全部「尽力而为」：离线、没网、官网挂了，都只是不显示/提示发送失败，绝不影响清理主功能。
    /// </summary>
    internal static class Online
    {
        /// <summary>官网地址；settings.ini 里的 server= 可以把它指到别处（如本机上的替身站点）。</summary>
        internal static string BaseUrl { get { return Config.GetValue("server", "https://soft.vendor.example"); } }
        internal const string ProductSlug = "cleaner";

        /// <summary>
        /// Set before the protocol assignment is tried, so a failing assignment is not retried on
        /// later calls.
        /// </summary>
        private static bool _tlsReady;
        private static void PrepareTls()
        {
            if (_tlsReady) return;
            _tlsReady = true;
            try
            {
                // Changes the process-wide ServicePointManager, so every later HttpWebRequest in
                // the process uses these protocols; an exception leaves whatever protocols were
                // already set.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }
        }

        internal static string UserAgent { get { return "LORRONEX-Cleaner/" + AppInfo.VersionText; } }

        /// <summary>
        /// 匿名机器 ID：主卷序列号 + CPU 标识 + MachineGuid 三者哈希，**取前 16 位**（8 字节）。
        /// 不是为了唯一标识一台机器，只用来让「活跃用户」统计近似去重。
        /// 值恒为 16 位小写 hex；三项都取不到时返回空串。
        /// </summary>
        internal static string MachineId()
        {
            // Any exception from the probes or the hashing yields an empty ID, which the heartbeat
            // still sends.
            try
            {
                string vol = Native.VolumeSerialHex("C:\\");
                string cpu = (Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "").Trim();
                string mg = MachineGuid();
                // Missing parts become the literal "unknown" before hashing, so the ID stays
                // stable while the same subset of sources is readable; only all three missing
                // gives an empty string.
                if (vol.Length == 0 && cpu.Length == 0 && mg.Length == 0) return "";
                string raw = (vol.Length == 0 ? "unknown" : vol) + "|" + (cpu.Length == 0 ? "unknown" : cpu) + "|" + (mg.Length == 0 ? "unknown" : mg);
                using (SHA256 sha = SHA256.Create())
                {
                    // Only the first 8 of the 32 SHA-256 bytes are kept, each as two lowercase hex
                    // digits.
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    StringBuilder sb = new StringBuilder();
                    // 8 字节 = 16 hex。
                    for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        internal static string MachineGuid()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (k != null)
                    {
                        string v = k.GetValue("MachineGuid") as string;
                        // Braces and whitespace are stripped and the text lowercased; a missing
                        // key, a missing or non-string value, or any error gives an empty string.
                        if (!string.IsNullOrEmpty(v)) return v.Trim().Trim('{', '}').ToLowerInvariant();
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Example: ProductName "Windows 10 Pro", DisplayVersion "22H2", build "22631" on 64-bit
        /// Windows gives "Windows 11 Pro 22H2 (build 22631)" plus the 64-bit suffix; no product
        /// name falls back to Environment.OSVersion.
        /// </summary>
        private static string OsText()
        {
            string name = "", ver = "", build = "";
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (k != null)
                    {
                        name = k.GetValue("ProductName") as string ?? "";
                        ver = k.GetValue("DisplayVersion") as string ?? "";
                        // CurrentBuild is tried when CurrentBuildNumber is absent, and ToString
                        // gives text for any registry value type.
                        object b = k.GetValue("CurrentBuildNumber"); if (b == null) b = k.GetValue("CurrentBuild");
                        build = b == null ? "" : b.ToString();
                    }
                }
            }
            catch { }
            if (string.IsNullOrEmpty(name))
            {
                try { name = Environment.OSVersion.VersionString; }
                catch { name = "Windows"; }
            }
            // build>=22000 就该叫 Windows 11。
            try
            {
                // An empty or unparsable build leaves b at 0, which skips the rename.
                int b; int.TryParse(build, out b);
                if (b >= 22000 && name.IndexOf("Windows 10", StringComparison.OrdinalIgnoreCase) >= 0)
                    name = name.Replace("Windows 10", "Windows 11").Replace("windows 10", "Windows 11");
            }
            catch { }
            StringBuilder sb = new StringBuilder(name.Trim());
            if (!string.IsNullOrEmpty(ver)) sb.Append(' ').Append(ver);
            if (!string.IsNullOrEmpty(build)) sb.Append(" (build ").Append(build).Append(')');
            // Reports the OS bitness, not this process's, so a 32-bit process on 64-bit Windows
            // still says 64-bit.
            try { sb.Append(Environment.Is64BitOperatingSystem ? " 64位" : " 32位"); } catch { }
            return sb.ToString();
        }

        // ================= 心跳 =================

        internal static bool SendHeartbeat(out string message)
        {
            // Returns true only for status 200 with "ok":true in the body; message is always set.
            message = "";
            PrepareTls();
            try
            {
                string mid = MachineId();
                string os = OsText();
                // machine_id / hardware_id 同值保存。
                string json = "{\"product\":\"" + ProductSlug + "\",\"machine_id\":\"" + mid +
                    "\",\"hardware_id\":\"" + mid + "\",\"version\":\"" + AppInfo.VersionText +
                    "\",\"os\":\"" + EscapeJson(os) + "\"}";
                string resp; int code;
                // Post fails only when no HTTP response arrived; error statuses with a body come
                // back as success with their code and are handled below.
                if (!Post(BaseUrl + "/api/client/v1/heartbeat", "application/json", json, out code, out resp))
                {
                    message = "网络不通";
                    return false;
                }
                // A substring search replaces JSON parsing, so the body must contain "ok":true
                // with no spaces; letter case is ignored.
                if (code == 200 && resp.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    message = "已记录";
                    return true;
                }
                // Example: a 500 with a 300-character body gives "HTTP 500 " plus its first 120
                // characters and an ellipsis.
                message = "HTTP " + code + " " + Trunc(resp, 120);
                return false;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>后台发一次心跳（每天最多 1 次）。失败静默。</summary>
        internal static void MaybeHeartbeatAsync()
        {
            try
            {
                if (!Config.GetBool("telemetry", true)) return;
                // telemetry_last holds Unix seconds of the last successful report; a missing or
                // unparsable value becomes 0, which allows a send.
                long last = 0; long.TryParse(Config.GetValue("telemetry_last", "0"), out last);
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                // Example: last 1,000,000 and now 1,050,000 differ by 50,000 seconds, under
                // 86,400, so nothing is sent; a future last value also blocks until now passes it.
                if (now - last < 86400) return;   // 24h 内发过就不再发
                new Thread(() =>
                {
                    string m;
                    bool ok = SendHeartbeat(out m);
                    Trace.Write("匿名使用统计：" + (ok ? "已上报" : "未上报（" + m + "）"));
                    // Written only after success, so a failed attempt is retried on the next call
                    // instead of a day later.
                    if (ok) Config.SetValue("telemetry_last", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString());
                }) { IsBackground = true }.Start();
            }
            catch { }
        }

        // ================= 反馈 =================

        internal enum FeedbackKind { Issue, Suggest, Consult }

        /// <summary>
        /// 提交反馈。true=已发出（服务器收到）。message 是给用户看的一句话。
        /// 用 WebRequest 不跟随重定向：官网成功会回 302 → ...?sent=1，这里据此判断，不用解析整页 HTML。
        /// </summary>
        internal static bool SendFeedback(FeedbackKind kind, string title, string body, string contact, bool withDiagnostics, out string message)
        {
            // Checks run before any network work and measure trimmed length.
            message = "";
            PrepareTls();
            if (string.IsNullOrEmpty(title) || title.Trim().Length < 2) { message = "标题太短（至少 2 个字）"; return false; }
            if (string.IsNullOrEmpty(body) || body.Trim().Length < 5) { message = "内容太短（至少 5 个字）"; return false; }

            string full = body.Trim();
            // Diagnostics are appended before the 4000-character cap, so a long body can cut off
            // part or all of them.
            if (withDiagnostics) full += "\r\n\r\n--- 诊断信息（自动附上）---\r\n" + DiagnosticsText();
            if (full.Length > 4000) full = full.Substring(0, 4000);

            // Suggest maps to feature, Consult to question, and Issue or any other value to bug.
            string page = "app", kindText = kind == FeedbackKind.Suggest ? "feature" : kind == FeedbackKind.Consult ? "question" : "bug";
            string form = "title=" + Enc(title.Trim()) +
                "&body=" + Enc(full) +
                "&contact=" + Enc(contact == null ? "" : contact.Trim()) +
                "&product=" + Enc(ProductSlug) + "&page=" + Enc(page) + "&kind=" + Enc(kindText) + "&website=";
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(BaseUrl + "/faq/feedback");
                r.Method = "POST";
                r.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                r.UserAgent = UserAgent;
                r.Timeout = 15000; r.ReadWriteTimeout = 15000;
                r.AllowAutoRedirect = false;   // 就是要看那个 Location
                byte[] data = Encoding.UTF8.GetBytes(form);
                r.ContentLength = data.Length;
                using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                {
                    int code = (int)resp.StatusCode;
                    string loc = resp.Headers["Location"] ?? "";
                    // With redirects off the Location target decides the result: sent=1 is checked
                    // first, then the two error markers, and any other target is shown raw.
                    if (code == 302 || code == 301 || code == 303)
                    {
                        if (loc.IndexOf("sent=1", StringComparison.Ordinal) >= 0) { message = "已提交"; return true; }
                        if (loc.IndexOf("err=empty", StringComparison.Ordinal) >= 0) { message = "服务器说内容为空"; return false; }
                        if (loc.IndexOf("err=ratelimit", StringComparison.Ordinal) >= 0) { message = "同一网络每小时最多 5 条，请稍后再试"; return false; }
                        message = "服务器返回 " + code + " → " + loc; return false;
                    }
                    if (code == 200) { message = "已提交"; return true; }
                    message = "HTTP " + code; return false;
                }
            }
            catch (WebException wex)
            {
                try
                {
                    // Statuses of 400 and above arrive as WebException; when a response is
                    // attached only its status code is reported, and it is disposed.
                    using (HttpWebResponse er = wex.Response as HttpWebResponse)
                        if (er != null) { message = "HTTP " + (int)er.StatusCode; return false; }
                }
                catch { }
                message = "网络不通：" + wex.Message;
            }
            catch (Exception ex)
            {
                message = "提交失败：" + ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Each line has its own try, so a failing probe drops only its line; TrimEnd removes the
        /// final line break.
        /// </summary>
        internal static string DiagnosticsText()
        {
            StringBuilder sb = new StringBuilder();
            try { sb.AppendLine("程序版本: " + AppInfo.VersionText); } catch { }
            try { sb.AppendLine("系统: " + OsText()); } catch { }
            try { sb.AppendLine("管理员: " + (Util.IsAdmin() ? "是" : "否")); } catch { }
            try { MemoryInfo mi = MemCleaner.Snapshot(); sb.AppendLine("内存: " + mi.TotalGB.ToString("0.0") + " GB，占用 " + mi.LoadPercent + "%"); } catch { }
            try { sb.AppendLine("CPU 核数: " + Environment.ProcessorCount); } catch { }
            return sb.ToString().TrimEnd();
        }

        // ================= HTTP 小工具 =================

        private static bool Post(string url, string contentType, string body, out int code, out string response)
        {
            // Sends the body as UTF-8 with 15-second timeouts and reads the whole reply as UTF-8.
            // Returns true whenever any HTTP response came back, error statuses included via
            // WebException.Response; returns false with the exception message in response when
            // none did.
            code = 0; response = "";
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Method = "POST";
                r.ContentType = contentType + "; charset=utf-8";
                r.UserAgent = UserAgent;
                r.Timeout = 15000; r.ReadWriteTimeout = 15000;
                byte[] data = Encoding.UTF8.GetBytes(body);
                r.ContentLength = data.Length;
                using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) { code = (int)resp.StatusCode; response = sr.ReadToEnd(); return true; }
            }
            catch (WebException wex)
            {
                try
                {
                    HttpWebResponse er = wex.Response as HttpWebResponse;
                    if (er != null) { code = (int)er.StatusCode; using (StreamReader sr = new StreamReader(er.GetResponseStream(), Encoding.UTF8)) response = sr.ReadToEnd(); return true; }
                }
                catch { }
                response = wex.Message; return false;
            }
            catch (Exception ex) { response = ex.Message; return false; }
        }

        /// <summary>
        /// Null becomes empty; EscapeDataString percent-encodes the UTF-8 bytes, e.g. a space
        /// becomes %20.
        /// </summary>
        private static string Enc(string s) { return Uri.EscapeDataString(s == null ? "" : s); }
        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first so those added before quotes are not doubled again;
            // carriage returns are dropped and line feeds become spaces.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ");
        }
        /// <summary>
        /// Example: 200 characters with n = 120 become the first 120 plus an ellipsis.
        /// </summary>
        private static string Trunc(string s, int n) { if (string.IsNullOrEmpty(s)) return ""; return s.Length <= n ? s : s.Substring(0, n) + "…"; }
    }
}
