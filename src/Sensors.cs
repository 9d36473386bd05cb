/*
 * Reads temperatures through WMI's root\wmi namespace: ACPI thermal zones, then drive temperatures
 * taken from raw SMART attribute data. Read fills one list by calling the two readers in that
 * order. Each reader catches its own failure and reports it through the optional log callback.
 * Readings outside 0–120 °C are dropped, and names are numbered only over the readings kept.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace PcCleaner
{
    // =====================================================================
    //  Sensors —— 不装驱动能读到的温度：ACPI 热区 + 硬盘 SMART（都在 root\wmi）
    // =====================================================================
    internal static class Sensors
    {
        /// <summary>
        /// ACPI zones first, then one reading per SMART disk. A WMI failure only drops that part,
        /// so the result may be empty but is never an exception.
        /// </summary>
        internal static List<SensorReading> Read(Action<string> log)
        {
            List<SensorReading> list = new List<SensorReading>();
            ReadAcpi(list, log);
            ReadSmart(list, log);
            return list;
        }

        private static void ReadAcpi(List<SensorReading> list, Action<string> log)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("root\\wmi", "SELECT InstanceName,CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                {
                    // n counts only accepted zones, so names stay consecutive: the first is
                    // "主板/系统", the second "主板/系统 2".
                    int n = 0;
                    foreach (ManagementObject o in s.Get())
                    {
                        object raw = o["CurrentTemperature"];
                        if (raw == null) continue;
                        // 单位是 0.1 K：3032 → 30.0 °C；不在 0~120 °C 的当作无效值
                        float c = (float)(Convert.ToDouble(raw) / 10.0 - 273.15);
                        // 2732 gives 0.05 °C and is kept; 2731 gives −0.05 and 3932 gives 120.05,
                        // and both are dropped.
                        if (c <= 0 || c > 120) continue;
                        string inst = o["InstanceName"] == null ? "" : o["InstanceName"].ToString();
                        // The zone name is the text after the last backslash. With no backslash,
                        // LastIndexOf returns −1, so the whole name is used. An empty result falls
                        // back to "ACPI" as the source.
                        string zone = inst.Substring(inst.LastIndexOf('\\') + 1);
                        n++;
                        SensorReading r = new SensorReading();
                        r.Name = n == 1 ? "主板/系统" : "主板/系统 " + n;
                        r.Celsius = c;
                        r.Source = zone.Length > 0 ? zone : "ACPI";
                        r.Detail = "ACPI 热区（参考值）";
                        list.Add(r);
                    }
                }
            }
            catch (Exception ex) { if (log != null) log("ACPI 热区读取失败：" + ex.Message); }
        }

        private static void ReadSmart(List<SensorReading> list, Action<string> log)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("root\\wmi", "SELECT InstanceName,VendorSpecific FROM MSStorageDriver_ATAPISmartData"))
                {
                    int n = 0;
                    foreach (ManagementObject o in s.Get())
                    {
                        byte[] vs = o["VendorSpecific"] as byte[];
                        if (vs == null) continue;
                        // 属性表从偏移 2 开始，每条 12 字节：[0] 属性号，[5] 原始值最低字节
                        int t194 = -1, t190 = -1;
                        // The bound keeps only complete 12-byte entries. A 362-byte buffer gives
                        // 30 entries, at offsets 2 through 350.
                        for (int i = 2; i + 12 <= vs.Length; i += 12)
                        {
                            // If an attribute number occurs more than once, the last occurrence
                            // wins.
                            if (vs[i] == 194) t194 = vs[i + 5];
                            else if (vs[i] == 190) t190 = vs[i + 5];
                        }
                        // Attribute 194 is used whenever it read above zero; otherwise 190 is
                        // used. Detail records which one supplied the value. Because one byte is
                        // read, t is 0–255, and only 1–120 is accepted.
                        int t = t194 > 0 ? t194 : t190;
                        int id = t194 > 0 ? 194 : 190;
                        // A disk with neither attribute, or with an out-of-range value, is skipped
                        // without advancing the disk number.
                        if (t <= 0 || t > 120) continue;
                        n++;
                        SensorReading r = new SensorReading();
                        r.Name = "硬盘" + n;
                        r.Celsius = t;
                        r.Source = "SMART";
                        r.Detail = "属性 " + id;
                        list.Add(r);
                    }
                }
            }
            catch (Exception ex) { if (log != null) log("SMART 温度读取失败：" + ex.Message); }
        }
    }
}
