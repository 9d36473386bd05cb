/*
 * Reads disk and battery wear through WMI and combines the results into one health score. Disks
 * first lists MSFT_PhysicalDisk entries and then attaches MSFT_StorageReliabilityCounter rows by
 * DeviceId. When the consent flag is set, FillFromSensors fills gaps from sensor readings, but
 * only for disks still lacking reliability data. Battery merges three root\wmi classes, and Score
 * turns both results into a 0-100 number and a grade. Unread values stay -1, and each WMI reader
 * swallows errors and returns whatever it gathered.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace PcCleaner
{
    /// <summary>硬盘的健康与磨损数据。</summary>
    internal sealed class DiskWear
    {
        /// <summary>
        /// Set when either a reliability counter row or a sensor reading filled this disk.
        /// FillFromSensors skips disks where it is already true.
        /// </summary>
        internal bool HasReliability;          // 能不能读到 S.M.A.R.T / 磨损计数
        internal string Model = "";
        internal int MediaType = -1;           // 3=HDD 4=SSD 5=SCM
        internal int HealthStatus = -1;        // 0=健康 1=警告 2=不健康 5=未知
        /// <summary>
        /// Numeric fields start at -1, meaning not read. Score and HoursText test for that before
        /// using them.
        /// </summary>
        internal long PowerOnHours = -1;       // 通电时间（小时）
        internal int Wear = -1;                // 磨损度：0-100，0 最好
        internal int Temperature = -1;         // ℃
        internal long ReadErrors = -1;
        internal long WriteErrors = -1;
    }

    /// <summary>电池磨损数据。</summary>
    internal sealed class BatteryWear
    {
        internal bool Present;                 // 有没有电池
        /// <summary>
        /// -1 means not read. HealthPercent is only computed when both capacities are positive.
        /// </summary>
        internal long DesignCapacity = -1;     // 出厂设计容量
        internal long FullChargeCapacity = -1; // 当前满充容量
        internal int HealthPercent = -1;       // 健康度 = 满充/设计
        internal int CycleCount = -1;          // 充放电循环次数
    }

    /// <summary>
    /// 设备磨损分析。全部走 WMI 的 MSFT_PhysicalDisk / MSFT_StorageReliabilityCounter
    /// （root\Microsoft\Windows\Storage）与 root\WMI 的电池类——Windows 自己就这么读，
    /// 不需要装任何第三方监控软件。
    /// </summary>
    internal static class Wear
    {
        private const string Ns = @"root\Microsoft\Windows\Storage";

        internal static List<DiskWear> Disks()
        {
            List<DiskWear> list = new List<DiskWear>();
            try
            {
                // 先读出全部物理盘，按 DeviceId 建索引——S.M.A.R.T 计数器表只认这个编号。
                Dictionary<string, DiskWear> byId = new Dictionary<string, DiskWear>();
                using (ManagementObjectSearcher ms = new ManagementObjectSearcher(Ns, "SELECT DeviceId,FriendlyName,MediaType,HealthStatus FROM MSFT_PhysicalDisk"))
                foreach (ManagementObject o in ms.Get())
                {
                    DiskWear d = new DiskWear();
                    d.Model = S(o, "FriendlyName");
                    int mt = -1; int.TryParse(S(o, "MediaType"), out mt); d.MediaType = mt;
                    int hs = -1; int.TryParse(S(o, "HealthStatus"), out hs); d.HealthStatus = hs;
                    // Disks are added in enumeration order, so list[0] is the first disk WMI
                    // returns, which the counter fallback below relies on.
                    list.Add(d);
                    string id = S(o, "DeviceId");
                    // A disk without a DeviceId is still listed but can only receive counters
                    // through the first-disk fallback. A repeated id maps to the last disk read.
                    if (id.Length > 0) byId[id] = d;
                }

                // Nested so that a failing counter query still returns the disk list already
                // built.
                try
                {
                    using (ManagementObjectSearcher rs = new ManagementObjectSearcher(Ns,
                        "SELECT DeviceId,PowerOnHours,Wear,Temperature,ReadErrorsTotal,WriteErrorsTotal FROM MSFT_StorageReliabilityCounter"))
                    foreach (ManagementObject o in rs.Get())
                    {
                        string id = S(o, "DeviceId");
                        DiskWear d;
                        if (!byId.TryGetValue(id, out d))
                        {
                            // 匹配不上的条目（DeviceId 格式不一致等）直接归到第一块盘头上。
                            if (list.Count == 0) continue;
                            d = list[0];
                        }
                        // Several unmatched rows all land on the first disk, and the last one read
                        // wins.
                        d.HasReliability = true;
                        d.PowerOnHours = L(o, "PowerOnHours");
                        // Wear and Temperature are narrowed to int. A property that comes back
                        // null keeps -1 through L.
                        d.Wear = (int)L(o, "Wear");
                        d.Temperature = (int)L(o, "Temperature");
                        d.ReadErrors = L(o, "ReadErrorsTotal");
                        d.WriteErrors = L(o, "WriteErrorsTotal");
                    }
                }
                catch { }
            }
            catch { /* 磨损信息是锦上添花，拿不到就不显示 */ }
            return list;
        }

        /// <summary>
        /// 用已装好的传感器库补充磨损/温度。只在 consent 打开时才加载。
        /// </summary>
        internal static void FillFromSensors(List<DiskWear> disks, out bool granted)
        {
            // granted reports the consent flag to the caller even when nothing is read.
            granted = Config.GetFlag("sensors_consent");
            if (!granted) return;

            string err;
            List<LhmSensor> sensors = LhmBridge.Read(out err);
            if (sensors.Count == 0) return;

            // LHM 的标签是型号牌上的文字，形如 “ORICO-M550-512G-M.2_2280/Storage”，
            // 按型号前缀与 MSFT_PhysicalDisk.FriendlyName 匹配。
            for (int i = 0; i < disks.Count; i++)
            {
                DiskWear d = disks[i];
                // Disks that already have counters from WMI are left as they are; sensors only
                // fill gaps.
                if (d.HasReliability) continue;
                string model = (d.Model ?? "").Trim();
                if (model.Length < 4) continue;

                for (int k = 0; k < sensors.Count; k++)
                {
                    LhmSensor s = sensors[k];
                    // Matching uses at most the first 10 chars of the model, ignoring case. For
                    // example, "ORICO-M550-512G" looks for "ORICO-M550" anywhere in the group.
                    // Models shorter than 4 chars were skipped above.
                    if (s.Group == null || s.Group.IndexOf(model.Substring(0, Math.Min(model.Length, 10)), StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string v = s.Value ?? "";
                    // When several matching sensors carry the same name, the last one read sets
                    // the value.
                    switch (s.Name)
                    {
                        // Remaining life is turned into used wear. For example, "97 %" parses to
                        // 97, so Wear becomes 3.
                        case "Life": case "剩余寿命":
                            { int n = ParsePercent(v); if (n >= 0) { d.Wear = 100 - n; d.HasReliability = true; } } break;
                        case "Percentage Used": case "已用寿命":
                            { int n = ParsePercent(v); if (n >= 0) { d.Wear = n; d.HasReliability = true; } } break;
                        case "Power On Hours":
                            { long n = ParseNum(v); if (n >= 0) { d.PowerOnHours = n; d.HasReliability = true; } } break;
                        // Temperature alone does not set HasReliability, and a reading of 0 or
                        // below is ignored.
                        case "Composite Temperature":
                            { long n = ParseNum(v); if (n > 0) d.Temperature = (int)n; } break;
                    }
                }
            }
        }

        /// <summary>
        /// Parses only the text before the first '%', using the invariant culture. For example,
        /// "97.6%" gives 98. A '%' at index 0 leaves the whole string, which fails to parse and
        /// returns -1.
        /// </summary>
        private static int ParsePercent(string v)
        {
            int p = v.IndexOf('%');
            string head = p > 0 ? v.Substring(0, p) : v;
            double d;
            if (double.TryParse(head.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
                return (int)Math.Round(d);
            return -1;
        }

        private static long ParseNum(string v)
        {
            // 传感器读数形如 "59 °C"、"4529 RPM"、"932 GB"——去掉单位后解析。
            // Only these unit suffixes are stripped. Any other suffix makes parsing fail and
            // returns -1.
            string t = v.Replace("°C", "").Replace("RPM", "").Replace("GB", "").Replace("%", "").Trim();
            double d;
            // Example: "59 °C" strips to "59" and returns 59, and "4529.6 RPM" rounds to 4530.
            if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
                return (long)Math.Round(d);
            return -1;
        }

        internal static BatteryWear Battery()
        {
            BatteryWear b = new BatteryWear();
            try
            {
                // Each of the three queries is tried separately, and a row from any of them marks
                // a battery as present. With several batteries, the last row read wins.
                using (ManagementObjectSearcher ss = new ManagementObjectSearcher(@"root\wmi", "SELECT DesignedCapacity FROM BatteryStaticData"))
                foreach (ManagementObject o in ss.Get())
                {
                    b.Present = true;
                    b.DesignCapacity = L(o, "DesignedCapacity");
                }
            }
            catch { }
            // 循环次数不在 BatteryStaticData 里，而在单独的 BatteryCycleCount 类。
            try
            {
                using (ManagementObjectSearcher ss = new ManagementObjectSearcher(@"root\wmi", "SELECT CycleCount FROM BatteryCycleCount"))
                foreach (ManagementObject o in ss.Get())
                {
                    b.Present = true;
                    b.CycleCount = (int)L(o, "CycleCount");
                }
            }
            catch { }
            try
            {
                using (ManagementObjectSearcher ss = new ManagementObjectSearcher(@"root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
                foreach (ManagementObject o in ss.Get())
                {
                    b.Present = true;
                    b.FullChargeCapacity = L(o, "FullChargedCapacity");
                }
            }
            catch { }
            // Example: a designed capacity of 50000 and a full-charge capacity of 42500 give 85.
            if (b.DesignCapacity > 0 && b.FullChargeCapacity > 0)
                b.HealthPercent = (int)Math.Round(b.FullChargeCapacity * 100.0 / b.DesignCapacity);
            return b;
        }

        /// <summary>
        /// 综合健康分 0-100。打分规则保守：磨损度按盘真实剩余寿命直接扣；
        /// 通电时间过长、介质预警、电池衰减都会拉低。分数越高越好。
        /// </summary>
        internal static int Score(List<DiskWear> disks, BatteryWear bat, out string grade)
        {
            // Example: one disk with Wear 10 and 26280 power-on hours loses 9 and then 2 points,
            // and a battery at 80% health loses 12 more. That leaves 77, graded 一般.
            double s = 100;
            for (int i = 0; i < disks.Count; i++)
            {
                DiskWear d = disks[i];
                if (d.Wear >= 0) s -= d.Wear * 0.9;                          // 磨损度 98% 直接扣到只剩十几分
                // Costs 2 points per extra year past 17520 hours, capped at 15 per disk.
                if (d.PowerOnHours > 17520) s -= Math.Min(15, (d.PowerOnHours - 17520) / 8760.0 * 2); // 累计通电超 2 年
                if (d.HealthStatus == 1) s -= 15;
                // Status 2 and above counts as unhealthy, but 5 means unknown and costs nothing.
                if (d.HealthStatus >= 2 && d.HealthStatus != 5) s -= 35;
                if (d.WriteErrors > 0 || d.ReadErrors > 0) s -= 5;
            }
            if (bat.Present && bat.HealthPercent >= 0) s -= (100 - bat.HealthPercent) * 0.6;
            if (bat.Present && bat.CycleCount >= 800) s -= 10;
            // The score is clamped at 0 before rounding.
            if (s < 0) s = 0;
            int score = (int)Math.Round(s);
            // Grade bands are 85 and up, 60 to 84, and below 60.
            grade = score >= 85 ? "良好" : score >= 60 ? "一般" : "建议更换";
            return score;
        }

        internal static string HoursText(long hours)
        {
            // -1 (not read) shows as empty text.
            if (hours < 0) return "";
            if (hours < 48) return hours + " 小时";
            double years = hours / 8760.0;
            // Example: 30000 hours is about 3.4 years. 100 hours stays under a year and shows 4
            // days, from integer division.
            if (years >= 1) return hours + " 小时（约 " + years.ToString("0.0") + " 年）";
            return hours + " 小时（约 " + (hours / 24) + " 天）";
        }

        private static string S(ManagementObject o, string p)
        {
            // A missing or failing property reads as an empty, trimmed string, so callers can test
            // Length without a null check.
            try { object v = o[p]; return v == null ? "" : v.ToString().Trim(); }
            catch { return ""; }
        }

        private static long L(ManagementObject o, string p)
        {
            // A null property or an exception gives -1, the same not-read marker the wear fields
            // use.
            try { object v = o[p]; if (v == null) return -1; long n; long.TryParse(v.ToString(), out n); return n; }
            catch { return -1; }
        }
    }
}
