/*
 * Reads hardware sensor readings from a local HTTP endpoint that serves JSON, flattens the tree
 * into LhmSensor rows, and relabels known English names in Chinese. Fetch performs a short-timeout
 * GET. Parse runs the body through MiniJson and then walks hosts, components and nested children,
 * tagging each leaf with the Text of its component as the group. Available and Read both go
 * through Fetch and report failures through an error string instead of throwing. MiniJson is a
 * lenient recursive-descent parser that shares one position index passed by ref.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace PcCleaner {
    // =====================================================================
    //  LibreHardwareMonitor 传感器桥接
    //
    //  LHM 支持把本地 Web 服务器打开（HTTP 端点 127.0.0.1:8085/data.json），
    //  我们读它的 JSON、挑出温度/转速/占用等传感器读数。
    // =====================================================================
    internal sealed class LhmSensor {
        /// <summary>
        /// Group is the component's Text exactly as received, not passed through Zh. Name is
        /// translated. Value keeps the raw reading with its unit, and Type is derived from that
        /// unit by TypeOf.
        /// </summary>
        internal string Group;
        internal string Name;
        internal string Value;
        internal string Type;
    }

    internal static class LhmBridge {
        internal const string Url = "http://127.0.0.1:8085/data.json";

        /// <summary>
        /// Returns true only when the fetch succeeds and the body is longer than 50 characters. A
        /// shorter body, such as a 20-character reply, gives false with an empty reason.
        /// </summary>
        internal static bool Available(out string reason) {
            reason = "";
            try {
                string body;
                if (!Fetch(out body, out reason)) return false;
                return body != null && body.Length > 50;
            } catch (Exception e) {
                reason = e.Message;
                return false;
            }
        }

        internal static List<LhmSensor> Read(out string error) {
            error = "";
            List<LhmSensor> list = new List<LhmSensor>();
            string body;
            if (!Fetch(out body, out error)) return list;
            return Parse(body, out error);
        }

        internal static List<LhmSensor> Parse(string body, out string error) {
            error = "";
            List<LhmSensor> list = new List<LhmSensor>();
            object root;
            // A parse failure becomes a message and an empty list, so callers only need to check
            // error.
            try { root = MiniJson.Parse(body); } catch (Exception e) { error = "解析 data.json 失败：" + e.Message; return list; }
            Dictionary<string, object> dict = root as Dictionary<string, object>;
            if (dict == null) { error = "data.json 结构不是预期格式"; return list; }
            // 顶层 Children：每台机器/主机一项
            List<object> hosts = GetList(dict, "Children");
            for (int i = 0; i < hosts.Count; i++) {
                Dictionary<string, object> host = hosts[i] as Dictionary<string, object>;
                if (host == null) continue;
                List<object> comps = GetList(host, "Children");
                for (int j = 0; j < comps.Count; j++) {
                    Dictionary<string, object> comp = comps[j] as Dictionary<string, object>;
                    if (comp == null) continue;
                    Walk(comp, GetStr(comp, "Text"), list);
                }
            }
            return list;
        }

        /// <summary>
        /// A node counts as a sensor only when it has no children and both Text and Value are
        /// non-empty. Category nodes in between are only descended into, and the group passed down
        /// never changes.
        /// </summary>
        static void Walk(Dictionary<string, object> node, string group, List<LhmSensor> list) {
            List<object> children = GetList(node, "Children");
            string text = GetStr(node, "Text");
            string value = GetStr(node, "Value");
            if (children.Count == 0 && value.Length > 0 && text.Length > 0) {
                LhmSensor s = new LhmSensor();
                s.Group = group;
                s.Name = Zh(text);
                s.Value = value;
                s.Type = TypeOf(value);
                list.Add(s);
                return;
            }
            for (int i = 0; i < children.Count; i++) {
                Dictionary<string, object> c = children[i] as Dictionary<string, object>;
                if (c != null) Walk(c, group, list);
            }
        }

        /// <summary>
        /// Classifies by unit suffix only. The order does not matter: "°C", "RPM", "MHz" and the
        /// sizes don't end in V, W or %. A unit like "KB/s" falls to "其他".
        /// </summary>
        static string TypeOf(string value) {
            if (value.EndsWith("°C")) return "温度";
            if (value.EndsWith("RPM")) return "风扇";
            if (value.EndsWith("V")) return "电压";
            if (value.EndsWith("W")) return "功耗";
            if (value.EndsWith("%")) return "负载";
            if (value.EndsWith("MHz")) return "频率";
            if (value.EndsWith("GB") || value.EndsWith("MB") || value.EndsWith("KB")) return "容量";
            return "其他";
        }

        /// <summary>
        /// Returns a new empty list when the key is missing or not an array, so the loops in Parse
        /// and Walk need no null checks.
        /// </summary>
        static List<object> GetList(Dictionary<string, object> d, string key) {
            object v;
            if (d.TryGetValue(key, out v)) {
                List<object> l = v as List<object>;
                if (l != null) return l;
            }
            return new List<object>();
        }

        /// <summary>
        /// Missing keys and null values give "". Other values go through ToString, so a numeric
        /// value parsed as double is formatted with the current culture.
        /// </summary>
        static string GetStr(Dictionary<string, object> d, string key) {
            object v;
            if (d.TryGetValue(key, out v) && v != null) return v.ToString();
            return "";
        }

        /// <summary>
        /// Exact matches are tried before the prefix rules, so "CPU Core" becomes "CPU 核心" and "CPU
        /// Core #3" becomes "CPU 核心 3". Unknown strings, null and "" are returned unchanged.
        /// </summary>
        internal static string Zh(string s) {
            if (string.IsNullOrEmpty(s)) return s;
            switch (s) {
                case "Computer": return "本机";
                case "Motherboard": return "主板";
                case "CPU": return "处理器";
                case "GPU": return "显卡";
                case "Memory": return "内存";
                case "RAM": return "内存";
                case "Storage": return "硬盘";
                case "Network": return "网络";
                case "Battery": return "电池";
                case "Temperatures": return "温度";
                case "Voltages": return "电压";
                case "Powers": return "功耗";
                case "Clocks": return "频率";
                case "Load": return "负载";
                case "Fans": return "风扇";
                case "Controls": return "控制";
                case "Data": return "数据";
                case "Throughput": return "吞吐";
                case "Capacities": return "容量";
                case "Levels": return "电平";
                case "Timings": return "时序";
                case "Factors": return "系数";
                case "Currents": return "电流";
                case "Energies": return "能耗";
                case "Noise": return "噪声";
                case "CPU Package": return "CPU 封装";
                case "CPU Core": return "CPU 核心";
                case "CPU Cores": return "CPU 各核心";
                case "CPU Total": return "CPU 总负载";
                case "Core (Tctl/Tdie)": return "核心 (Tctl/Tdie)";
                case "Core (Tctl)": return "核心 (Tctl)";
                case "Core (Tdie)": return "核心 (Tdie)";
                case "Core Max": return "核心最高";
                case "Core Average": return "核心平均";
                case "GPU Core": return "GPU 核心";
                case "GPU Hot Spot": return "GPU 热点";
                case "GPU Memory": return "GPU 显存";
                case "Memory Used": return "已用内存";
                case "Memory Available": return "可用内存";
                case "Virtual Memory": return "虚拟内存";
                case "Total Memory": return "总内存";
            }
            if (s.StartsWith("CPU Core #")) return "CPU 核心 " + s.Substring("CPU Core #".Length);
            if (s.StartsWith("Fan #")) return "风扇 " + s.Substring("Fan #".Length);
            if (s.StartsWith("Temperature #")) return "温度 " + s.Substring("Temperature #".Length);
            // Whatever follows "GPU Fan" is appended with no space added, so "GPU Fan 1" becomes
            // "GPU 风扇 1".
            if (s.StartsWith("GPU Fan")) return "GPU 风扇" + s.Substring("GPU Fan".Length);
            return s;
        }

        /// <summary>
        /// The 2.5-second limits cover both waiting for the response and reading the stream.
        /// Setting Proxy to null keeps the loopback request from going through a system proxy. The
        /// body is always decoded as UTF-8. Refused connections, timeouts and non-success statuses,
        /// which GetResponse raises as exceptions, all return false with a message.
        /// </summary>
        static bool Fetch(out string body, out string error) {
            body = null; error = "";
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
                req.Timeout = 2500;
                req.ReadWriteTimeout = 2500;
                req.Proxy = null;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                        body = r.ReadToEnd();
                    }
                }
                return true;
            } catch (Exception e) {
                error = "连不上 LibreHardwareMonitor 的本地服务（127.0.0.1:8085）：" + e.Message;
                return false;
            }
        }
    }

    // -------------------------------------------------------------
    //  轻量 JSON 解析器（只解析 LHM data.json 这种结构）
    //  返回 Dictionary<string,object> / List<object> / string / double / bool / null
    // -------------------------------------------------------------
    internal static class MiniJson {
        /// <summary>
        /// Parsing starts at index 0 and returns the first value; anything after it is ignored.
        /// </summary>
        internal static object Parse(string s) {
            int i = 0;
            return ParseValue(s, ref i);
        }
        static object ParseValue(string s, ref int i) {
            Skip(s, ref i);
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '{') return ParseObject(s, ref i);
            if (c == '[') return ParseArray(s, ref i);
            if (c == '"') return ParseString(s, ref i);
            // These literals are recognised by their first letter and skipped by a fixed length of
            // 4, 5 or 4 characters, without checking the remaining letters.
            if (c == 't') { i += 4; return true; }
            if (c == 'f') { i += 5; return false; }
            if (c == 'n') { i += 4; return null; }
            return ParseNumber(s, ref i);
        }
        /// <summary>
        /// The index enters on '{' and leaves just past '}'. Commas are skipped wherever they
        /// appear, a missing ':' is tolerated, a repeated key keeps its last value, and the end of
        /// input closes the object without error.
        /// </summary>
        static Dictionary<string, object> ParseObject(string s, ref int i) {
            Dictionary<string, object> d = new Dictionary<string, object>();
            i++;
            while (true) {
                Skip(s, ref i);
                if (i >= s.Length) break;
                if (s[i] == '}') { i++; break; }
                if (s[i] == ',') { i++; continue; }
                string key = ParseString(s, ref i);
                Skip(s, ref i);
                if (i < s.Length && s[i] == ':') i++;
                object val = ParseValue(s, ref i);
                d[key] = val;
            }
            return d;
        }
        /// <summary>
        /// Works like ParseObject: it steps past '[', skips commas, and stops at ']' or at the end
        /// of input.
        /// </summary>
        static List<object> ParseArray(string s, ref int i) {
            List<object> list = new List<object>();
            i++;
            while (true) {
                Skip(s, ref i);
                if (i >= s.Length) break;
                if (s[i] == ']') { i++; break; }
                if (s[i] == ',') { i++; continue; }
                list.Add(ParseValue(s, ref i));
            }
            return list;
        }
        static string ParseString(string s, ref int i) {
            StringBuilder sb = new StringBuilder();
            if (i < s.Length && s[i] == '"') i++;
            while (i < s.Length) {
                char c = s[i++];
                if (c == '"') break;
                if (c == '\\' && i < s.Length) {
                    char e = s[i++];
                    switch (e) {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            if (i + 4 <= s.Length) {
                                int code;
                                if (int.TryParse(s.Substring(i, 4), System.Globalization.NumberStyles.HexNumber, null, out code)) sb.Append((char)code);
                                i += 4;
                            }
                            break;
                        default: sb.Append(e); break;
                    }
                } else sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>
        /// The longest run of number characters is parsed with the invariant culture, so "-12.5e1"
        /// gives -125.0. A run that does not parse yields 0.0.
        /// </summary>
        static object ParseNumber(string s, ref int i) {
            int start = i;
            while (i < s.Length && "-+.0123456789eE".IndexOf(s[i]) >= 0) i++;
            double d;
            if (double.TryParse(s.Substring(start, i - start), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
            return 0.0;
        }
        /// <summary>
        /// Uses char.IsWhiteSpace, which accepts any Unicode whitespace, not only the four
        /// characters JSON allows.
        /// </summary>
        static void Skip(string s, ref int i) {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }
    }
}
