/*
 * Gathers a snapshot of the machine's hardware as a flat list of group, name, value and note rows,
 * mostly from WMI queries but also from the screen, the drives and the sensor and wear helpers.
 * Collect runs each section collector in a fixed order, and each call is wrapped so one failing
 * source drops only its own remaining rows. That order decides the group order that ToText depends
 * on, since it prints a heading each time the group changes. Add turns every empty value into a
 * placeholder, and small helpers convert raw WMI strings, dates, memory type codes and disk names
 * into display text. HwProfile keeps a separate summary of the machine and hashes part of it into
 * a short fingerprint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PcCleaner
{
    static class Hardware
    {
        /// <summary>
        /// Every collector appends to the same list. A collector that throws partway keeps the rows
        /// it has already added, and the next collector still runs.
        /// </summary>
        internal static List<HwItem> Collect()
        {
            var list = new List<HwItem>();
            try { CollectOs(list); } catch { }
            try { CollectCpu(list); } catch { }
            try { CollectMemory(list); } catch { }
            try { CollectGpu(list); } catch { }
            try { CollectBoard(list); } catch { }
            try { CollectDisplay(list); } catch { }
            try { CollectDisk(list); } catch { }
            try { CollectNetwork(list); } catch { }
            try { CollectBattery(list); } catch { }
            try { CollectAudio(list); } catch { }
            try { CollectTemps(list); } catch { }
            try { CollectDrivers(list); } catch { }
            try { CollectWear(list); } catch { }
            return list;
        }

        private static void Add(List<HwItem> list, string group, string name, string value, string note)
        {
            // A null or empty value is stored as the placeholder text, so every row shows
            // something. Other values are trimmed, and the note is stored as given, null included.
            var it = new HwItem(); it.Group = group; it.Name = name; it.Value = string.IsNullOrEmpty(value) ? "未读到" : value.Trim(); it.Note = note;
            list.Add(it);
        }

        private static void CollectOs(List<HwItem> list)
        {
            // Every field starts empty, so a query that returns no rows leads to placeholder rows.
            // If several rows come back, the last one wins.
            string cap = "", ver = "", build = "", arch = "", install = "", boot = "";
            using (var s = new ManagementObjectSearcher("SELECT Caption,Version,BuildNumber,OSArchitecture,InstallDate,LastBootUpTime FROM Win32_OperatingSystem")) {
                foreach (ManagementObject o in s.Get()) {
                    cap = Str(o, "Caption"); ver = Str(o, "Version"); build = Str(o, "BuildNumber");
                    arch = Str(o, "OSArchitecture"); install = WmiDate(Str(o, "InstallDate")); boot = WmiDate(Str(o, "LastBootUpTime"));
                }
            }
            Add(list, "系统", "操作系统", cap, null);
            // When both parts are empty this still yields "(build )" rather than an empty string,
            // so the placeholder is not used here.
            Add(list, "系统", "版本 / 内部版本", (ver + " (build " + build + ")").Trim(), null);
            Add(list, "系统", "系统类型", arch, null);
            // WmiDate returns an empty string for short or missing input, so an empty date skips
            // the row instead of showing the placeholder.
            if (install.Length > 0) Add(list, "系统", "安装时间", install, null);
            if (boot.Length > 0) {
                string run = "";
                // This parses the "yyyy-MM-dd HH:mm" text that WmiDate produced. If WmiDate
                // returned its raw input instead, Parse throws and the uptime note is left out.
                // Whole days are truncated by the int cast: an uptime of 2.4 days, 9 hours and 36
                // minutes gives "2 天 9 小时 36 分".
                try { DateTime b = DateTime.Parse(boot); TimeSpan d = DateTime.Now - b; run = (int)d.TotalDays + " 天 " + d.Hours + " 小时 " + d.Minutes + " 分"; } catch { }
                Add(list, "系统", "本次开机", boot, run.Length > 0 ? "已运行 " + run : null);
            }
            try {
                using (var s = new ManagementObjectSearcher("SELECT Manufacturer,Model FROM Win32_ComputerSystem")) {
                    // Adds one model row for each computer-system object returned, with
                    // manufacturer and model joined by a space.
                    foreach (ManagementObject o in s.Get()) Add(list, "系统", "整机型号", (Str(o, "Manufacturer") + " " + Str(o, "Model")).Trim(), null);
                }
            } catch { }
        }

        private static void CollectCpu(List<HwItem> list)
        {
            using (var s = new ManagementObjectSearcher("SELECT Name,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed,Manufacturer FROM Win32_Processor")) {
                foreach (ManagementObject o in s.Get()) {
                    Add(list, "处理器", "型号", Str(o, "Name"), null);
                    Add(list, "处理器", "核心 / 线程", Str(o, "NumberOfCores") + " 核 " + Str(o, "NumberOfLogicalProcessors") + " 线程", null);
                    string mhz = Str(o, "MaxClockSpeed");
                    if (mhz.Length > 0) Add(list, "处理器", "标称主频", mhz + " MHz", null);
                    // Only the first processor object is reported, so a machine with several
                    // sockets shows just one.
                    break;
                }
            }
        }

        private static void CollectMemory(List<HwItem> list)
        {
            // total sums capacity bytes over all sticks. n counts every stick, including those
            // whose Capacity could not be parsed and so add 0.
            long total = 0; int n = 0;
            var sticks = new List<string>();
            var gens = new List<string>();
            using (var s = new ManagementObjectSearcher("SELECT Capacity,Speed,ConfiguredClockSpeed,Manufacturer,PartNumber,DeviceLocator,SMBIOSMemoryType,MemoryType FROM Win32_PhysicalMemory")) {
                foreach (ManagementObject o in s.Get()) {
                    long cap = 0; try { cap = long.Parse(Str(o, "Capacity")); } catch { }
                    total += cap; n++;
                    // Speed falls back to ConfiguredClockSpeed when empty. The chosen text also
                    // feeds the speed-based generation guess.
                    string sp = Str(o, "Speed"); if (sp.Length == 0) sp = Str(o, "ConfiguredClockSpeed");
                    string maker = Str(o, "Manufacturer"); string part = Str(o, "PartNumber").Trim();
                    int smb = 0, memType = 0; int.TryParse(Str(o, "SMBIOSMemoryType"), out smb); int.TryParse(Str(o, "MemoryType"), out memType);
                    string gen = DdrGeneration(smb, memType, sp);
                    if (gen.Length > 0) {
                        // Removing the inferred suffix lets an inferred generation merge with a
                        // reported one in gens. Because gen itself is reassigned, the per-stick
                        // text also shows no suffix.
                        gen = gen.Replace("（按频率推断）", "");
                        if (!gens.Contains(gen)) gens.Add(gen);
                    }
                    // Each stick reads as capacity, generation, speed with MHz, maker and part
                    // number, separated by full-width spaces. Any empty piece is left out.
                    sticks.Add(Util.Fmt(cap) + (gen.Length > 0 ? " " + gen : "") + (sp.Length > 0 ? "　" + sp + "MHz" : "") + (maker.Length > 0 ? "　" + maker : "") + (part.Length > 0 ? "　" + part : ""));
                }
            }
            // Distinct generations are joined with " + ", so a mix of sticks gives "DDR4 + DDR5".
            string ddr = gens.Count > 0 ? "　" + string.Join(" + ", gens.ToArray()) : "";
            // With no sticks, or no parsable capacity, total stays 0 and the row shows the
            // placeholder.
            Add(list, "内存", "总容量", total > 0 ? Util.Fmt(total) + " / " + n + " 条" + ddr : "", null);
            // Only the first four sticks get their own row, although the total and the count
            // include all of them.
            for (int i = 0; i < sticks.Count && i < 4; i++) Add(list, "内存", "内存条 " + (i + 1), sticks[i], null);
            // Live load and free memory come from MemCleaner.Snapshot. A failure drops only this
            // row.
            try { MemoryInfo mi = MemCleaner.Snapshot(); Add(list, "内存", "当前占用", mi.LoadPercent + "%（可用 " + mi.AvailGB.ToString("0.00") + " GB）", null); } catch { }
        }

        private static void CollectGpu(List<HwItem> list)
        {
            using (var s = new ManagementObjectSearcher("SELECT Name,AdapterRAM,DriverVersion,VideoModeDescription FROM Win32_VideoController")) {
                // Adapters are numbered as they come back: the first is labelled plainly and later
                // ones get their index.
                int n = 0;
                foreach (ManagementObject o in s.Get()) {
                    n++;
                    string name = Str(o, "Name");
                    string vram = "";
                    // An AdapterRAM that is zero or cannot be parsed leaves vram empty, so the
                    // name is shown without a memory note.
                    try { long v = long.Parse(Str(o, "AdapterRAM")); if (v > 0) vram = Util.Fmt(v); } catch { }
                    Add(list, "显卡", n == 1 ? "显卡" : "显卡 " + n, name + (vram.Length > 0 ? "（显存 " + vram + "）" : ""), null);
                    string drv = Str(o, "DriverVersion");
                    // The driver and resolution rows use the same name for every adapter, so with
                    // two adapters these labels repeat.
                    if (drv.Length > 0) Add(list, "显卡", "驱动版本", drv, null);
                    string mode = Str(o, "VideoModeDescription");
                    string res = FirstTwoNumbers(mode);
                    if (res.Length > 0) Add(list, "显卡", "当前分辨率", res, null);
                }
            }
        }

        private static void CollectBoard(List<HwItem> list)
        {
            using (var s = new ManagementObjectSearcher("SELECT Manufacturer,Product,Version FROM Win32_BaseBoard")) {
                foreach (ManagementObject o in s.Get()) Add(list, "主板", "型号", (Str(o, "Manufacturer") + " " + Str(o, "Product")).Trim(), null);
            }
            using (var s = new ManagementObjectSearcher("SELECT Manufacturer,SMBIOSBIOSVersion,ReleaseDate FROM Win32_BIOS")) {
                // The BIOS row carries the release date, formatted by WmiDate, as its note. That
                // note may be empty.
                foreach (ManagementObject o in s.Get()) Add(list, "主板", "BIOS", (Str(o, "Manufacturer") + " " + Str(o, "SMBIOSBIOSVersion")).Trim(), WmiDate(Str(o, "ReleaseDate")));
            }
        }

        private static void CollectDisplay(List<HwItem> list)
        {
            try {
                Screen sc = Screen.PrimaryScreen;
                // This reports the primary screen's Bounds size in pixels. The note sends users to
                // the GPU section for the physical resolution.
                if (sc != null) Add(list, "显示器", "界面可用区域", sc.Bounds.Width + " × " + sc.Bounds.Height, "受系统显示缩放影响；物理分辨率见「显卡」");
            } catch { }
            try {
                // 真正的显示器型号：读 EDID（WMI：root\wmi 下的 WmiMonitorID 是 ushort 数组，按 ushort[] 收）
                using (var s = new ManagementObjectSearcher("root\\wmi", "SELECT UserFriendlyName,ManufacturerName FROM WmiMonitorID")) {
                    int n = 0;
                    foreach (ManagementObject o in s.Get()) {
                        n++;
                        // The as-cast yields null when the property is not a ushort array, and
                        // DecodeMonitorName turns null into an empty string.
                        string name = DecodeMonitorName(o["UserFriendlyName"] as ushort[]);
                        string maker = DecodeMonitorName(o["ManufacturerName"] as ushort[]);
                        string txt = (maker + " " + name).Trim();
                        // With no model name, the text becomes the maker, if any, followed by a
                        // fixed note, instead of the joined text.
                        if (name.Length == 0) txt = (maker.Length > 0 ? maker : "") + "（EDID 未提供型号）";
                        Add(list, "显示器", n == 1 ? "显示器" : "显示器 " + n, txt, null);
                    }
                }
            } catch { }
        }

        // WmiMonitorID 编码：每个字符是一个 ushort（code unit），以 0 结尾
        private static string DecodeMonitorName(ushort[] raw)
        {
            // Each ushort is cast straight to a char, and copying stops at the first zero, so
            // trailing padding is dropped. For example, {65, 66, 0, 67} gives "AB".
            if (raw == null) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < raw.Length; i++) {
                if (raw[i] == 0) break;
                sb.Append((char)raw[i]);
            }
            return sb.ToString().Trim();
        }

        private static void CollectDisk(List<HwItem> list)
        {
            using (var s = new ManagementObjectSearcher("SELECT Model,Size,InterfaceType,MediaType,Status,SerialNumber FROM Win32_DiskDrive")) {
                int n = 0;
                foreach (ManagementObject o in s.Get()) {
                    n++;
                    // A Size that cannot be parsed stays 0, and the size part is left out of the
                    // row.
                    long size = 0; try { size = long.Parse(Str(o, "Size")); } catch { }
                    string model = Str(o, "Model"), iface = Str(o, "InterfaceType"), media = Str(o, "MediaType");
                    // DiskKind runs its own storage query, once per disk.
                    string kind = DiskKind(model, iface);
                    Add(list, "硬盘", n == 1 ? "硬盘" : "硬盘 " + n, model + (size > 0 ? "　" + Util.Fmt(size) : "") + (kind.Length > 0 ? "　" + kind : "") + (iface.Length > 0 ? "　" + iface : ""), null);
                    string st = Str(o, "Status");
                    // A status row appears only when the status is present and differs from "OK".
                    if (st.Length > 0 && st != "OK") Add(list, "硬盘", "硬盘 " + n + " 状态", st, "⚠ 磁盘报告异常，建议尽快备份并做 SMART 检测");
                }
                // With no disks returned, a placeholder row with an explanatory note stands in for
                // them.
                if (n == 0) Add(list, "硬盘", "硬盘", "", "未读到磁盘信息");
            }
            try {
                foreach (DriveInfo d in DriveInfo.GetDrives()) {
                    // Only fixed drives that are ready are listed. Reading TotalSize on a drive
                    // that is not ready throws.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    // The drive name has its trailing backslash removed, so "C:\" becomes "C:".
                    // The note is the file system name.
                    Add(list, "硬盘", "分区 " + d.Name.TrimEnd('\\'), Util.Fmt(d.TotalSize) + "（可用 " + Util.Fmt(d.AvailableFreeSpace) + "）", d.DriveFormat);
                }
            } catch { }
        }

        private static void CollectNetwork(List<HwItem> list)
        {
            using (var s = new ManagementObjectSearcher("SELECT Name,MACAddress,Speed FROM Win32_NetworkAdapter WHERE PhysicalAdapter=TRUE")) {
                int n = 0;
                foreach (ManagementObject o in s.Get()) {
                    string name = Str(o, "Name"), mac = Str(o, "MACAddress");
                    // n is incremented before the check, so at most four adapters are listed.
                    n++; if (n > 4) break;
                    Add(list, "网络", n == 1 ? "网卡" : "网卡 " + n, name, mac.Length > 0 ? "MAC " + mac : null);
                }
            }
        }

        private static void CollectBattery(List<HwItem> list)
        {
            bool any = false;
            try {
                using (var s = new ManagementObjectSearcher("SELECT Name,EstimatedChargeRemaining,BatteryStatus FROM Win32_Battery")) {
                    foreach (ManagementObject o in s.Get()) {
                        any = true;
                        Add(list, "电池", "电池", Str(o, "Name"), null);
                        Add(list, "电池", "剩余电量", Str(o, "EstimatedChargeRemaining") + "%", null);
                    }
                }
            } catch { }
            // 电池健康度：设计容量 vs 满充容量
            try {
                long design = 0, full = 0;
                // If several rows come back, the last one wins. TryParse writes 0 when it fails,
                // which also blocks the health row.
                using (var s = new ManagementObjectSearcher("root\\wmi", "SELECT DesignedCapacity FROM BatteryStaticData"))
                    foreach (ManagementObject o in s.Get()) long.TryParse(Str(o, "DesignedCapacity"), out design);
                using (var s = new ManagementObjectSearcher("root\\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
                    foreach (ManagementObject o in s.Get()) long.TryParse(Str(o, "FullChargedCapacity"), out full);
                if (design > 0 && full > 0) {
                    // Health is full charge divided by design, rounded. For example, 38000 / 50000
                    // gives 76, below 80, so the warning note is attached.
                    int h = (int)Math.Round(full * 100.0 / design);
                    Add(list, "电池", "电池健康度", h + "%", h < 80 ? "⚠ 低于 80%，续航明显下降，可考虑换电池" : null);
                }
            } catch { }
        }

        private static void CollectAudio(List<HwItem> list)
        {
            using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_SoundDevice")) {
                int n = 0;
                // As with the network adapters, the counter is checked after incrementing, so at
                // most three sound devices are listed.
                foreach (ManagementObject o in s.Get()) { n++; if (n > 3) break; Add(list, "声卡", n == 1 ? "声卡" : "声卡 " + n, Str(o, "Name"), null); }
            }
        }

        private static void CollectTemps(List<HwItem> list)
        {
            // 取自同一轮读数
            var sens = Sensors.Read(null);
            int disk = 0;
            for (int i = 0; i < sens.Count; i++) {
                SensorReading r = sens[i];
                if (r.Source == "SMART") { disk++; Add(list, "温度", "硬盘" + disk + "（SMART）", r.Celsius + " °C", "磁盘自报，准确"); }
                else Add(list, "温度", "系统 ACPI 热区", r.Celsius + " °C", "参考值：主板热区，不是 CPU 核心温度");
            }
            // This row is always added with an empty value, so it shows the placeholder plus a
            // note pointing to the sensors page.
            Add(list, "温度", "CPU 核心温度", "", "见「传感器」页（首次使用需授权，库已内置，无需另装）");
            // This extra hint appears only when the sensor read returned nothing at all.
            if (sens.Count == 0) Add(list, "温度", "温度", "", "未读到（温度传感器通常需要管理员权限，本程序以管理员运行时会重试）");
        }

        private static void CollectDrivers(List<HwItem> list)
        {
            // 只列显示、网络、声卡这类最可能需要手动更新的设备（带日期，便于判断是否过时）
            using (var s = new ManagementObjectSearcher("SELECT DeviceName,DriverVersion,DriverDate,DeviceClass FROM Win32_PnPSignedDriver WHERE DeviceClass='DISPLAY' OR DeviceClass='NET' OR DeviceClass='MEDIA'")) {
                int n = 0;
                foreach (ManagementObject o in s.Get()) {
                    // The cap counts only rows actually added, so skipped devices do not use up
                    // any of the four slots.
                    if (n >= 4) break;
                    string name = Str(o, "DeviceName"), ver = Str(o, "DriverVersion"), date = WmiDate(Str(o, "DriverDate"));
                    if (name.Length == 0) continue;
                    // The filters are case-insensitive substring matches on the device name, so
                    // any name containing one of these words is skipped.
                    if (name.IndexOf("WAN Miniport", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (name.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("RAS", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Teredo", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Bluetooth Device", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // Names longer than 40 characters are cut to 40 and end with an ellipsis.
                    if (name.Length > 40) name = name.Substring(0, 40) + "…";
                    string note = "";
                    DateTime dt;
                    // date is WmiDate's output. Years before 2010 get the built-in note. Otherwise
                    // age is measured in 365-day years: about 5 years gives the outdated warning,
                    // while 2 years shows just the date. If the date cannot be parsed, the note
                    // stays empty.
                    if (DateTime.TryParse(date, out dt)) {
                        if (dt.Year < 2010) note = "系统内置驱动（无独立日期）";
                        else { double age = (DateTime.Now - dt).TotalDays / 365.0; note = age >= 4 ? "⚠ 驱动日期 " + date + "，偏旧（超过 4 年）" : date; }
                    }
                    // The device name becomes the row name and the driver version becomes the
                    // value.
                    Add(list, "驱动", name, ver, note);
                    n++;
                }
                if (n == 0) Add(list, "驱动", "驱动信息", "", "未读到（需要 WMI PnP 支持）");
            }
        }

        // ============ 损耗 ============
        // 硬盘用 MSFT_PhysicalDisk.Wear / PowerOnHours（Windows 存储栈自己算的），
        // 电池用 root\wmi 的 BatteryCycleCount + BatteryFullChargedCapacity。
        private static void CollectWear(List<HwItem> list)
        {
            // 连接传感器后端（已授权时立刻读，不弹窗）；读到的机械硬盘温度会顺手补进寿命行里
            List<DiskWear> disks = Wear.Disks();
            bool granted;
            // Disk wear and temperature are filled from the sensor backend. granted tells the
            // two hint texts below apart.
            Wear.FillFromSensors(disks, out granted);
            for (int i = 0; i < disks.Count; i++) {
                DiskWear d = disks[i];
                // With a single disk the tag is empty, so labels carry no number. Otherwise they
                // get " 1", " 2" and so on.
                string tag = disks.Count == 1 ? "" : " " + (i + 1);
                // Negative values mean a counter is not available, and its row is skipped.
                // HealthStatus 0 maps to normal, 1 to warning and anything else to abnormal.
                if (d.HealthStatus >= 0)
                    Add(list, "损耗", "硬盘" + tag + "健康状态", d.HealthStatus == 0 ? "正常" : d.HealthStatus == 1 ? "警告" : "异常", d.HealthStatus == 0 ? null : "⚠ 磁盘自报异常，请尽快备份");
                if (d.PowerOnHours >= 0)
                    Add(list, "损耗", "硬盘" + tag + "通电时间", Wear.HoursText(d.PowerOnHours), null);
                // Wear is a used-life percentage. For example, 85 triggers the warning, while 30
                // shows "剩余 70%".
                if (d.Wear >= 0)
                    Add(list, "损耗", "硬盘" + tag + "已用寿命（SSD）", d.Wear + " %", d.Wear >= 80 ? "⚠ 磨损接近上限，建议备份并准备换盘" : "剩余 " + (100 - d.Wear) + "%");
                // Temperature is shown only when above 0 and is flagged at 55 °C or more.
                if (d.Temperature > 0)
                    Add(list, "损耗", "硬盘" + tag + "温度", d.Temperature + " °C", d.Temperature >= 55 ? "⚠ 温度偏高" : null);
                // The row appears if either counter exists. A missing one is shown as a dash.
                if (d.ReadErrors >= 0 || d.WriteErrors >= 0)
                    Add(list, "损耗", "硬盘" + tag + "累计错误", "读 " + (d.ReadErrors < 0 ? "—" : d.ReadErrors.ToString()) + " / 写 " + (d.WriteErrors < 0 ? "—" : d.WriteErrors.ToString()), null);
                // The hint depends on granted: without sensor access it tells the user to
                // authorize. With access it says the disk has no lifetime counters.
                if (!d.HasReliability)
                    Add(list, "损耗", "硬盘" + tag + "寿命明细", "", granted ? "这块硬盘不提供寿命计数器（可通过「传感器」页查看它的温度/健康）" : "需要授权传感器：去「传感器」页点「启用 / 说明」授权后点「重新检测」");
            }
            // Battery rows appear only when a battery is present, and each one is gated by its own
            // sentinel.
            BatteryWear bw = Wear.Battery();
            if (bw.Present) {
                if (bw.CycleCount >= 0)
                    Add(list, "损耗", "电池循环次数", bw.CycleCount + " 次", bw.CycleCount >= 800 ? "⚠ 已超过多数锂电的 800 次循环" : null);
                if (bw.DesignCapacity > 0)
                    Add(list, "损耗", "电池设计容量", bw.DesignCapacity + " mWh", null);
                if (bw.FullChargeCapacity > 0)
                    Add(list, "损耗", "电池当前满充容量", bw.FullChargeCapacity + " mWh", bw.HealthPercent >= 0 ? "健康度 " + bw.HealthPercent + "%" : null);
            }
            // 综合分（取与「综合评分」页同一份数据）
            bool any = false;
            // The score is computed only if some disk reports wear or power-on hours, or the
            // battery reports health or cycles. Otherwise a hint row is written instead.
            for (int i = 0; i < disks.Count; i++) if (disks[i].Wear >= 0 || disks[i].PowerOnHours >= 0) any = true;
            if (bw.HealthPercent >= 0 || bw.CycleCount >= 0) any = true;
            if (any) {
                string grade;
                // Score returns the number and puts the grade text in its out parameter.
                int s = Wear.Score(disks, bw, out grade);
                Add(list, "损耗", "综合损耗", s + " 分（" + grade + "）", "按 SSD 磨损 / 通电时长 / 电池健康与循环推算；100 = 接近全新");
            } else {
                Add(list, "损耗", "综合损耗", "", granted ? "这块硬盘不提供寿命计数器，无法算损耗分" : "需要授权传感器：去「传感器」页点「启用 / 说明」，授权后点「重新检测」");
            }
        }

        /// <summary>
        /// Returns "固态", "机械" or an empty string. The caller leaves the kind out of the row when it
        /// is empty.
        /// </summary>
        private static string DiskKind(string model, string iface)
        {
            // 优先用存储栈的真实介质类型（MSFT_PhysicalDisk.MediaType：3=HDD，4=SSD）
            try {
                // Only the disk whose FriendlyName is this drive's model counts. The model-based
                // guess runs only if that disk gives neither 3 nor 4.
                using (var s = new ManagementObjectSearcher("root\\Microsoft\\Windows\\Storage", "SELECT MediaType,BusType,FriendlyName FROM MSFT_PhysicalDisk")) {
                    foreach (ManagementObject o in s.Get()) {
                        if (!string.Equals(Str(o, "FriendlyName"), model, StringComparison.OrdinalIgnoreCase)) continue;
                        // A MediaType that cannot be parsed stays -1, so the loop moves on to any
                        // other disk with the same name.
                        int m = -1; try { m = int.Parse(Str(o, "MediaType")); } catch { }
                        if (m == 4) return "固态";
                        if (m == 3) return "机械";
                    }
                }
            } catch { }
            // 退路：靠型号猜（会把很多 NVMe SSD 误判成机械，所以只作兜底）
            string M = (model ?? "").ToUpperInvariant();
            // These are plain substring checks on the upper-cased model, and the first hit
            // classifies the disk as solid state.
            if (M.Contains("SSD") || M.Contains("NVME") || M.Contains("SN5") || M.Contains("SN7") || M.Contains("MZ-") || M.Contains("CT") || M.Contains("MX5")) return "固态";
            // A SCSI interface together with "WD" in the model also counts as solid state.
            // Anything else stays undecided.
            if ((iface ?? "").IndexOf("SCSI", StringComparison.OrdinalIgnoreCase) >= 0 && M.Contains("WD")) return "固态";
            return "";
        }

        private static string FirstTwoNumbers(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Takes the first "digits x digits" pair, with x, X or × and optional spaces. For
            // example, "1920 x 1080 x 4294967296 colors" gives "1920 × 1080".
            Match m = Regex.Match(s, @"(\d+)\s*[xX×]\s*(\d+)");
            if (m.Success) return m.Groups[1].Value + " × " + m.Groups[2].Value;
            return "";
        }

        // 内存代数：SMBIOS 类型优先；SMBIOSMemoryType=0 时退回 MemoryType；
        // 再退回按速率推断（DDR5 普遍 ≥4800、DDR4 2400-3600、DDR3 ≤2133）
        private static string DdrGeneration(int smbiosType, int memoryType, string speedText)
        {
            // The SMBIOS code is checked first. A nonzero code not listed here returns text naming
            // the code, so MemoryType and speed are never tried.
            switch (smbiosType) {
                case 18: return "DDR";
                case 19: return "DDR2";
                case 24: return "DDR3";
                case 26: return "DDR4";
                case 34: return "DDR5";
                case 27: return "LPDDR";
                case 28: return "LPDDR2";
                case 30: return "LPDDR4";
                case 35: return "LPDDR5";
                case 29: return "LPDDR3";
            }
            if (smbiosType != 0) return "未知代（代码 " + smbiosType + "）";
            // Only when SMBIOSMemoryType is 0 do the MemoryType codes apply.
            switch (memoryType) {
                case 24: return "DDR3";
                case 26: return "DDR4";
                case 34: return "DDR5";
            }
            int sp = 0;
            // The last fallback uses speed: "3200" gives DDR4 with the inferred suffix. Speeds
            // below 1000, or text that is not a number, return an empty string.
            if (int.TryParse(speedText, out sp) && sp > 0) {
                if (sp >= 4800) return "DDR5（按频率推断）";
                if (sp >= 2400) return "DDR4（按频率推断）";
                if (sp >= 1000) return "DDR3（按频率推断）";
            }
            return "";
        }

        private static string Str(ManagementObject o, string prop)
        {
            // Any exception from the property indexer, such as a missing property, yields an empty
            // string, as does a null value.
            try { object v = o[prop]; return v == null ? "" : v.ToString().Trim(); } catch { return ""; }
        }

        // WMI 日期 "yyyyMMddHHmmss.ffffff+060" -> "yyyy-MM-dd HH:mm"
        private static string WmiDate(string raw)
        {
            // Characters 0–7 are the date, 8–9 the hour and 10–11 the minute. Seconds and the
            // time-zone offset are ignored, so no offset is applied. Input shorter than 8
            // characters gives an empty string, and a parse failure returns the raw text
            // unchanged.
            if (string.IsNullOrEmpty(raw) || raw.Length < 8) return "";
            try {
                int y = int.Parse(raw.Substring(0, 4)), mo = int.Parse(raw.Substring(4, 2)), d = int.Parse(raw.Substring(6, 2));
                int h = raw.Length >= 10 ? int.Parse(raw.Substring(8, 2)) : 0, mi = raw.Length >= 12 ? int.Parse(raw.Substring(10, 2)) : 0;
                return new DateTime(y, mo, d, h, mi, 0).ToString("yyyy-MM-dd HH:mm");
            } catch { return raw; }
        }

        /// <summary>
        /// Writes a header with the version and the current time, then a blank line, then a group
        /// heading whenever Group differs from the previous row. Groups split apart in the list
        /// would therefore print their heading twice.
        /// </summary>
        internal static string ToText(List<HwItem> items)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("symeria " + AppInfo.VersionText + "　硬件信息（本机采集，未上传）");
            sb.AppendLine("采集时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();
            string groupLast = "";
            for (int i = 0; i < items.Count; i++) {
                HwItem it = items[i];
                if (it.Group != groupLast) { sb.AppendLine("【" + it.Group + "】"); groupLast = it.Group; }
                // PadRight counts characters, not display width, so names in wide characters do
                // not line up visually.
                sb.AppendLine("  " + it.Name.PadRight(12, ' ') + " " + it.Value + (string.IsNullOrEmpty(it.Note) ? "" : "　（" + it.Note + "）"));
            }
            return sb.ToString();
        }
    }

    // 硬件画像：综合评分按这份画像加权，而不是给所有机器套同一把尺子
    sealed class HwProfile
    {
        internal long RamBytes;
        internal int RamSticks;
        internal bool IsSsd;
        internal long SystemTotal;
        internal long SystemFree;
        internal bool HasBattery;
        internal bool WindowsOldExists;
        internal long WindowsOldBytes;
        internal bool HibernateExists;
        internal long HibernateBytes;
        internal string CpuName = "", GpuName = "", DiskModel = "", MachineModel = "", OsCaption = "";
        /// <summary>
        /// Defaults to -1 until it is set.
        /// </summary>
        internal int BatteryHealth = -1;
        internal string BiosDate = "";

        /// <summary>
        /// Joins six fields with "|", hashes the UTF-8 bytes with SHA-256 and keeps the first 8
        /// bytes as 16 lowercase hex characters. Free space, battery and file sizes are left out,
        /// so the value stays the same as these change.
        /// </summary>
        internal string Fingerprint()
        {
            // 同一台机器这几项基本不变，足够用来避免重复检查
            string id = CpuName + "|" + RamBytes + "|" + RamSticks + "|" + GpuName + "|" + DiskModel + "|" + MachineModel;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(id));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
