// Stand-in for Windows WMI, its data (Wmi.cs takes the queries): the rows of each WMI class src/ queries, read at each query
// from this Linux machine (/etc/os-release, /proc, /sys). Values have the CIM types Windows gives
// (uint32 counts, uint64 sizes, "yyyyMMddHHmmss.ffffff+MMM" dates). Not used on Windows.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace System.Management
{
    internal static class Machine
    {
        internal static List<Row> Rows(string ns, string cls)
        {
            switch (ns + ":" + cls)
            {
                case @"root\cimv2:win32_operatingsystem": return Os();
                case @"root\cimv2:win32_computersystem": return Dmi("Manufacturer", "sys_vendor", "Model", "product_name");
                case @"root\cimv2:win32_baseboard": return Dmi("Manufacturer", "board_vendor", "Product", "board_name", "Version", "board_version");
                case @"root\cimv2:win32_bios": return Bios();
                case @"root\cimv2:win32_processor": return Cpus();
                case @"root\cimv2:win32_physicalmemory": return MemoryDevices();
                case @"root\cimv2:win32_videocontroller": return Video();
                case @"root\cimv2:win32_diskdrive": return Disks(false);
                case @"root\microsoft\windows\storage:msft_physicaldisk": return Disks(true);
                case @"root\microsoft\windows\storage:msft_storagereliabilitycounter": return Reliability();
                case @"root\wmi:msstoragedriver_atapismartdata": return SmartData();
                case @"root\cimv2:win32_networkadapter": return Net();
                case @"root\cimv2:win32_sounddevice": return Sound();
                case @"root\cimv2:win32_pnpsigneddriver": return Drivers();
                case @"root\cimv2:win32_battery": return Batteries("win32");
                case @"root\wmi:batterystaticdata": return Batteries("static");
                case @"root\wmi:batterycyclecount": return Batteries("cycle");
                case @"root\wmi:batteryfullchargedcapacity": return Batteries("full");
                case @"root\wmi:msacpi_thermalzonetemperature": return Thermal();
                case @"root\wmi:wmimonitorid": return Monitors();
                case @"root\librehardwaremonitor:sensor": return HwmonSensors();
            }
            // A namespace or class not listed above gives an empty result in this stub, unlike
            // Windows WMI, which reports an unknown namespace or an invalid class as an error.
            return new List<Row>();
        }

        // ---------------- system, board, processor, memory ----------------

        static List<Row> Os()
        {
            var rel = new Dictionary<string, string>();
            string text = Read("/etc/os-release") ?? Read("/usr/lib/os-release") ?? "";
            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) rel[line.Substring(0, eq)] = line.Substring(eq + 1).Trim().Trim('"');
            }
            string v;
            Row r = New("Caption", rel.TryGetValue("PRETTY_NAME", out v) ? v : null, "Version", rel.TryGetValue("VERSION_ID", out v) ? v : null,
                "BuildNumber", Read("/proc/sys/kernel/osrelease"), "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
            Match bt = Regex.Match(Read("/proc/stat") ?? "", @"^btime\s+(\d+)", RegexOptions.Multiline);
            if (bt.Success) r["LastBootUpTime"] = WmiDate(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(bt.Groups[1].Value)).ToLocalTime());
            return One(r);
        }

        /// <summary>One row of /sys/class/dmi/id files (property, file pairs); none without DMI.</summary>
        static List<Row> Dmi(params string[] map)
        {
            if (!Directory.Exists("/sys/class/dmi/id")) return new List<Row>();
            Row r = New();
            for (int i = 0; i + 1 < map.Length; i += 2) r[map[i]] = Read("/sys/class/dmi/id/" + map[i + 1]);
            return One(r);
        }

        static List<Row> Bios()
        {
            List<Row> rows = Dmi("Manufacturer", "bios_vendor", "SMBIOSBIOSVersion", "bios_version");
            string d = Read("/sys/class/dmi/id/bios_date");   // MM/DD/YYYY
            DateTime t;
            if (rows.Count > 0 && d != null && DateTime.TryParseExact(d, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
                rows[0]["ReleaseDate"] = t.ToString("yyyyMMdd") + "000000.000000+000";
            return rows;
        }

        /// <summary>One row per physical package of /proc/cpuinfo.</summary>
        static List<Row> Cpus()
        {
            var rows = new List<Row>();
            var byPkg = new SortedDictionary<int, Row>();
            foreach (string block in (Read("/proc/cpuinfo") ?? "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = new Dictionary<string, string>();
                foreach (string line in block.Split('\n'))
                {
                    int c = line.IndexOf(':');
                    if (c > 0) f[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
                }
                if (!f.ContainsKey("processor")) continue;
                string s;
                int pkg = f.TryGetValue("physical id", out s) ? int.Parse(s) : 0;
                Row r;
                if (!byPkg.TryGetValue(pkg, out r))
                {
                    r = New("Name", f.TryGetValue("model name", out s) ? s : null, "Manufacturer", f.TryGetValue("vendor_id", out s) ? s : null,
                        "NumberOfLogicalProcessors", 0u);
                    if (f.TryGetValue("cpu cores", out s)) r["NumberOfCores"] = uint.Parse(s);
                    string max = Read("/sys/devices/system/cpu/cpu" + f["processor"] + "/cpufreq/cpuinfo_max_freq");   // kHz
                    // Without a cpufreq entry, this stub reports the current clock from
                    // /proc/cpuinfo as MaxClockSpeed, whereas Win32_Processor gives the
                    // processor's maximum speed.
                    if (max != null) r["MaxClockSpeed"] = (uint)(long.Parse(max) / 1000);
                    else if (f.TryGetValue("cpu MHz", out s)) r["MaxClockSpeed"] = (uint)Math.Round(double.Parse(s, CultureInfo.InvariantCulture));
                    byPkg[pkg] = r;
                }
                r["NumberOfLogicalProcessors"] = (uint)r["NumberOfLogicalProcessors"] + 1;
            }
            foreach (Row r in byPkg.Values)
            {
                // Where /proc/cpuinfo has no "cpu cores" line, this stub reports the logical
                // processor count as NumberOfCores, whereas Windows counts physical cores
                // separately from logical processors.
                if (!r.ContainsKey("NumberOfCores")) r["NumberOfCores"] = r["NumberOfLogicalProcessors"];
                rows.Add(r);
            }
            return rows;
        }

        /// <summary>SMBIOS type 17 (memory device) records of the firmware's DMI table (readable by root).</summary>
        static List<Row> MemoryDevices()
        {
            var rows = new List<Row>();
            byte[] t;
            try { t = File.ReadAllBytes("/sys/firmware/dmi/tables/DMI"); } catch { return rows; }
            int p = 0;
            while (p + 4 <= t.Length && t[p] != 127)
            {
                int len = t[p + 1];
                if (len < 4) break;
                int e = p + len;
                var strs = new List<string> { null };
                while (e + 1 < t.Length && !(t[e] == 0 && t[e + 1] == 0))
                {
                    int z = Array.IndexOf(t, (byte)0, e);
                    if (z < 0) break;
                    strs.Add(Encoding.ASCII.GetString(t, e, z - e).Trim());
                    e = z;
                    if (t[e + 1] != 0) e++;
                }
                if (t[p] == 17 && len >= 0x15)
                {
                    int size = W(t, p + 0x0C);
                    if (size != 0 && size != 0xFFFF)
                    {
                        long bytes = size == 0x7FFF && len >= 0x20 ? (long)(BitConverter.ToUInt32(t, p + 0x1C) & 0x7FFFFFFF) << 20
                            : (size & 0x8000) != 0 ? (long)(size & 0x7FFF) << 10 : (long)size << 20;
                        Row r = New("Capacity", (ulong)bytes, "DeviceLocator", Str(strs, t[p + 0x10]), "SMBIOSMemoryType", (uint)t[p + 0x12]);
                        if (len >= 0x17 && W(t, p + 0x15) != 0) r["Speed"] = (uint)W(t, p + 0x15);
                        if (len >= 0x18) r["Manufacturer"] = Str(strs, t[p + 0x17]);
                        if (len >= 0x1B) r["PartNumber"] = Str(strs, t[p + 0x1A]);
                        if (len >= 0x22 && W(t, p + 0x20) != 0) r["ConfiguredClockSpeed"] = (uint)W(t, p + 0x20);
                        rows.Add(r);
                    }
                }
                p = e + 2;
            }
            return rows;
        }

        static int W(byte[] t, int at) { return t[at] | t[at + 1] << 8; }
        static string Str(List<string> strs, int i) { return i > 0 && i < strs.Count ? strs[i] : null; }

        // ---------------- disks ----------------

        sealed class Disk
        {
            internal int Index;
            internal string Name, Dir, Model, Iface, Serial, State;
            internal ulong Size;
            internal ushort Bus;
            internal bool Rotational, Removable;
        }

        /// <summary>Whole disks of /sys/block backed by a device (no loop, zram, dm or CD-ROM).</summary>
        static List<Disk> DiskList()
        {
            var list = new List<Disk>();
            foreach (string dir in Sorted("/sys/block"))
            {
                string name = Path.GetFileName(dir);
                if (!Directory.Exists(dir + "/device") || name.StartsWith("sr")) continue;
                string real = RealPath(dir) ?? "";
                var d = new Disk { Index = list.Count, Name = name, Dir = dir };
                d.Model = Read(dir + "/device/model") ?? name + " (" + Driver(dir + "/device") + ")";
                d.Size = ulong.Parse(Read(dir + "/size") ?? "0") * 512;
                d.Rotational = Read(dir + "/queue/rotational") == "1";
                d.Removable = Read(dir + "/removable") == "1";
                d.Serial = Read(dir + "/device/serial") ?? Read(dir + "/serial");
                d.State = Read(dir + "/device/state");
                // Windows' own names for the bus: NVMe and SAS/virtio disks show as SCSI, SATA as IDE.
                if (real.Contains("/usb")) { d.Iface = "USB"; d.Bus = 7; }
                else if (real.Contains("/ata")) { d.Iface = "IDE"; d.Bus = 11; }
                else if (real.Contains("/nvme")) { d.Iface = "SCSI"; d.Bus = 17; }
                else if (name.StartsWith("mmcblk")) { d.Iface = "SCSI"; d.Bus = 12; }
                else { d.Iface = "SCSI"; d.Bus = 1; }
                list.Add(d);
            }
            return list;
        }

        static List<Row> Disks(bool storage)
        {
            var rows = new List<Row>();
            foreach (Disk d in DiskList())
            {
                // In this stub HealthStatus is only 0 (Healthy), 2 (Unhealthy) or absent, taken
                // from the device state file; MSFT_PhysicalDisk also reports 1 (Warning) and 5
                // (Unknown).
                string status = d.State == null ? null : d.State == "running" || d.State == "live" ? "OK" : "Error";
                if (storage)
                    rows.Add(New("DeviceId", d.Index.ToString(), "FriendlyName", d.Model, "MediaType", (ushort)(d.Rotational ? 3 : 4),
                        "BusType", d.Bus, "HealthStatus", status == null ? null : (object)(ushort)(status == "OK" ? 0 : 2)));
                else
                    rows.Add(New("Model", d.Model, "Size", d.Size, "InterfaceType", d.Iface, "MediaType", d.Removable ? "Removable Media" : "Fixed hard disk media",
                        "Status", status, "SerialNumber", d.Serial));
            }
            return rows;
        }

        /// <summary>Per disk what this machine can tell: the drive's temperature (hwmon) and ATA SMART counters.</summary>
        static List<Row> Reliability()
        {
            var rows = new List<Row>();
            foreach (Disk d in DiskList())
            {
                Row r = New("DeviceId", d.Index.ToString());
                foreach (string h in Hwmons(d.Dir + "/device"))
                {
                    string t = Read(h + "/temp1_input");
                    if (t != null) { r["Temperature"] = (byte)(long.Parse(t) / 1000); break; }
                }
                byte[] smart = AtaSmart(d.Name);
                if (smart != null)
                {
                    long hours = SmartRaw(smart, 9), temp = SmartRaw(smart, 194);
                    if (hours >= 0) r["PowerOnHours"] = (uint)(hours & 0xFFFFFFFF);
                    if (temp > 0 && !r.ContainsKey("Temperature")) r["Temperature"] = (byte)(temp & 0xFF);
                }
                if (r.Count > 1) rows.Add(r);
            }
            return rows;
        }

        static List<Row> SmartData()
        {
            var rows = new List<Row>();
            foreach (Disk d in DiskList())
            {
                byte[] smart = AtaSmart(d.Name);
                if (smart == null) continue;
                // Windows gives the first 362 bytes: revision + 30 attribute entries of 12 bytes.
                byte[] vs = new byte[362];
                Array.Copy(smart, vs, vs.Length);
                rows.Add(New("InstanceName", @"SCSI\Disk\" + d.Name + "_0", "VendorSpecific", vs));
            }
            return rows;
        }

        static long SmartRaw(byte[] s, int id)
        {
            for (int i = 2; i + 12 <= 362; i += 12)
                if (s[i] == id) return BitConverter.ToUInt32(s, i + 5) | (long)W(s, i + 9) << 32;
            return -1;
        }

        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int ioctl(int fd, UIntPtr request, byte[] arg);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern IntPtr realpath(string path, IntPtr resolved);
        [DllImport("libc")] static extern void free(IntPtr p);

        /// <summary>The drive's 512-byte SMART data (ATA SMART READ DATA through HDIO_DRIVE_CMD); null when not an ATA disk or not allowed.</summary>
        static byte[] AtaSmart(string name)
        {
            if (!name.StartsWith("sd") && !name.StartsWith("hd")) return null;
            int fd = open("/dev/" + name, 0x800);   // O_RDONLY | O_NONBLOCK
            if (fd < 0) return null;
            try
            {
                byte[] b = new byte[4 + 512];
                b[0] = 0xB0; b[2] = 0xD0; b[3] = 1;    // SMART, feature READ DATA, 1 sector
                if (ioctl(fd, (UIntPtr)0x031F, b) != 0) return null;   // HDIO_DRIVE_CMD
                byte[] data = new byte[512];
                Array.Copy(b, 4, data, 0, 512);
                return data;
            }
            finally { close(fd); }
        }

        // ---------------- devices: video, monitors, network, sound, drivers ----------------

        static List<Row> Video()
        {
            var rows = new List<Row>();
            foreach (string card in Sorted("/sys/class/drm"))
            {
                if (!Regex.IsMatch(Path.GetFileName(card), @"^card\d+$") || !Directory.Exists(card + "/device")) continue;
                string driver = Driver(card + "/device");
                Row r = New("Name", PciName(card + "/device") ?? driver, "DriverVersion", ModVersion(driver));
                string vram = Read(card + "/device/mem_info_vram_total");
                if (vram != null) r["AdapterRAM"] = (uint)Math.Min(ulong.Parse(vram), uint.MaxValue);
                foreach (string con in Sorted("/sys/class/drm"))
                {
                    if (!Path.GetFileName(con).StartsWith(Path.GetFileName(card) + "-") || Read(con + "/status") != "connected") continue;
                    string mode = (Read(con + "/modes") ?? "").Split('\n')[0];
                    if (mode.Length > 0) { r["VideoModeDescription"] = mode.Replace("x", " x "); break; }
                }
                rows.Add(r);
            }
            return rows;
        }

        /// <summary>EDID of each connected display: maker (3 letters) and the model-name descriptor, as Windows' ushort arrays.</summary>
        static List<Row> Monitors()
        {
            var rows = new List<Row>();
            foreach (string con in Sorted("/sys/class/drm"))
            {
                byte[] e;
                try { e = File.ReadAllBytes(con + "/edid"); } catch { continue; }
                if (e.Length < 128 || Read(con + "/status") != "connected") continue;
                int id = e[8] << 8 | e[9];
                var maker = new ushort[16];
                for (int i = 0; i < 3; i++) maker[i] = (ushort)('@' + (id >> (10 - 5 * i) & 31));
                var name = new ushort[13];
                for (int dsc = 54; dsc <= 108; dsc += 18)
                {
                    if (e[dsc] != 0 || e[dsc + 1] != 0 || e[dsc + 3] != 0xFC) continue;
                    for (int i = 0; i < 13 && e[dsc + 5 + i] != 0x0A; i++) name[i] = e[dsc + 5 + i];
                    break;
                }
                rows.Add(New("ManufacturerName", maker, "UserFriendlyName", name));
            }
            return rows;
        }

        static List<Row> Net()
        {
            var rows = new List<Row>();
            foreach (string dir in Sorted("/sys/class/net"))
            {
                string ifname = Path.GetFileName(dir);
                bool phys = Directory.Exists(dir + "/device");
                Row r = New("Name", phys ? PciName(dir + "/device") ?? ifname + " (" + Driver(dir + "/device") + ")" : ifname,
                    "NetConnectionID", ifname, "PhysicalAdapter", phys, "MACAddress", (Read(dir + "/address") ?? "").ToUpperInvariant());
                long mbps;
                if (long.TryParse(Read(dir + "/speed"), out mbps) && mbps > 0) r["Speed"] = (ulong)mbps * 1000000;
                rows.Add(r);
            }
            return rows;
        }

        /// <summary>Cards of /proc/asound/cards; the name is the part after " - " of each card's first line.</summary>
        static List<Row> Sound()
        {
            var rows = new List<Row>();
            foreach (Match m in Regex.Matches(Read("/proc/asound/cards") ?? "", @"^\s*(\d+)\s+\[[^\]]*\]:\s*.*? - (.*)$", RegexOptions.Multiline))
                rows.Add(New("Name", m.Groups[2].Value.Trim(), "DeviceID", "card" + m.Groups[1].Value));
            return rows;
        }

        /// <summary>Display, network and sound devices with the kernel driver that runs them.</summary>
        static List<Row> Drivers()
        {
            var rows = new List<Row>();
            foreach (Row v in Video()) rows.Add(New("DeviceName", v["Name"], "DriverVersion", v["DriverVersion"], "DeviceClass", "DISPLAY"));
            foreach (Row n in Net())
                if ((bool)n["PhysicalAdapter"])
                    rows.Add(New("DeviceName", n["Name"], "DriverVersion", ModVersion(Driver("/sys/class/net/" + n["NetConnectionID"] + "/device")), "DeviceClass", "NET"));
            foreach (Row s in Sound())
                rows.Add(New("DeviceName", s["Name"], "DriverVersion", ModVersion(Driver("/sys/class/sound/" + s["DeviceID"] + "/device")), "DeviceClass", "MEDIA"));
            return rows;
        }

        // ---------------- battery, temperatures ----------------

        static List<Row> Batteries(string what)
        {
            var rows = new List<Row>();
            foreach (string b in Sorted("/sys/class/power_supply"))
            {
                if (Read(b + "/type") != "Battery" || Read(b + "/scope") == "Device") continue;
                if (what == "win32")
                {
                    string st = Read(b + "/status");
                    ushort code = (ushort)(st == "Discharging" ? 1 : st == "Charging" ? 6 : st == "Full" ? 3 : 2);
                    Row r = New("Name", Read(b + "/model_name") ?? Path.GetFileName(b), "BatteryStatus", code);
                    string cap = Read(b + "/capacity");
                    if (cap != null) r["EstimatedChargeRemaining"] = ushort.Parse(cap);
                    rows.Add(r);
                    continue;
                }
                if (what == "cycle")
                {
                    string cycles = Read(b + "/cycle_count");
                    if (cycles != null) rows.Add(New("CycleCount", uint.Parse(cycles)));
                    continue;
                }
                // mWh, as Windows reports them; from energy (µWh) or charge (µAh) × design voltage (µV).
                long mwh = MilliWattHours(b, what == "static" ? "_full_design" : "_full");
                if (mwh <= 0) continue;
                rows.Add(what == "static" ? New("DesignedCapacity", (uint)mwh) : New("FullChargedCapacity", (uint)mwh));
            }
            return rows;
        }

        static long MilliWattHours(string b, string suffix)
        {
            long e, c, v;
            if (long.TryParse(Read(b + "/energy" + suffix), out e)) return e / 1000;
            if (long.TryParse(Read(b + "/charge" + suffix), out c) && long.TryParse(Read(b + "/voltage_min_design"), out v)) return c * v / 1000000000;
            return -1;
        }

        /// <summary>/sys/class/thermal zones, in tenths of a kelvin like ACPI reports them.</summary>
        static List<Row> Thermal()
        {
            var rows = new List<Row>();
            var seen = new Dictionary<string, int>();
            foreach (string z in Sorted("/sys/class/thermal"))
            {
                long mc;
                if (!Path.GetFileName(z).StartsWith("thermal_zone") || !long.TryParse(Read(z + "/temp"), out mc)) continue;
                string type = Read(z + "/type") ?? Path.GetFileName(z);
                int n;
                seen.TryGetValue(type, out n);
                seen[type] = n + 1;
                rows.Add(New("InstanceName", @"ACPI\ThermalZone\" + type + "_" + n, "CurrentTemperature", (uint)Math.Round(mc / 100.0 + 2731.5)));
            }
            return rows;
        }

        /// <summary>Temperature sensors of /sys/class/hwmon, named the way LibreHardwareMonitor names their hardware.</summary>
        static List<Row> HwmonSensors()
        {
            var rows = new List<Row>();
            foreach (string h in Sorted("/sys/class/hwmon"))
            {
                string chip = Read(h + "/name") ?? Path.GetFileName(h);
                string hw = chip == "coretemp" ? "intelcpu" : chip == "k10temp" || chip == "zenpower" ? "amdcpu" : chip == "amdgpu" ? "gpu-amd" : chip == "drivetemp" ? "hdd" : chip;
                string parent = "/" + hw + "/" + Path.GetFileName(h).Substring(5);
                for (int i = 1; i < 64; i++)
                {
                    long mc;
                    if (!long.TryParse(Read(h + "/temp" + i + "_input"), out mc)) continue;
                    rows.Add(New("Name", Read(h + "/temp" + i + "_label") ?? "Temperature #" + i, "Value", (float)(mc / 1000.0),
                        "SensorType", "Temperature", "Identifier", parent + "/temperature/" + (i - 1), "Parent", parent));
                }
            }
            return rows;
        }

        // ---------------- helpers ----------------

        static Row New(params object[] kv)
        {
            var r = new Row(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < kv.Length; i += 2) r[(string)kv[i]] = kv[i + 1];
            return r;
        }

        static List<Row> One(Row r) { return new List<Row> { r }; }

        /// <summary>Trimmed text of a file; null when it is absent, unreadable or empty.</summary>
        static string Read(string path)
        {
            try { string s = File.ReadAllText(path).Trim(); return s.Length > 0 ? s : null; } catch { return null; }
        }

        static string[] Sorted(string dir)
        {
            try { string[] a = Directory.GetFileSystemEntries(dir); Array.Sort(a, StringComparer.Ordinal); return a; } catch { return new string[0]; }
        }

        static string RealPath(string path)
        {
            IntPtr p = realpath(path, IntPtr.Zero);
            if (p == IntPtr.Zero) return null;
            try { return Marshal.PtrToStringAnsi(p); } finally { free(p); }
        }

        static string Driver(string device) { return Path.GetFileName(RealPath(device + "/driver") ?? ""); }

        /// <summary>
        /// When a kernel module has no version file, this stub reports the kernel release as the
        /// driver version; on Windows, DriverVersion is the installed driver's own version.
        /// </summary>
        static string ModVersion(string driver) { return Read("/sys/module/" + driver + "/version") ?? Read("/proc/sys/kernel/osrelease"); }

        static IEnumerable<string> Hwmons(string device)
        {
            foreach (string h in Sorted(device)) if (Path.GetFileName(h).StartsWith("hwmon") && File.Exists(h + "/temp1_input")) yield return h;
            foreach (string h in Sorted(device + "/hwmon")) yield return h;
        }

        /// <summary>"Vendor Device" from the system's pci.ids for a PCI device (or the PCI device under a virtio one); null without pci.ids.</summary>
        static string PciName(string device)
        {
            string dev = RealPath(device);
            if (dev == null) return null;
            if (Path.GetFileName(dev).StartsWith("virtio")) dev = Path.GetDirectoryName(dev);
            string ven = Read(dev + "/vendor"), id = Read(dev + "/device");
            string ids = File.Exists("/usr/share/misc/pci.ids") ? "/usr/share/misc/pci.ids" : "/usr/share/hwdata/pci.ids";
            if (ven == null || id == null || !File.Exists(ids)) return null;
            ven = ven.Replace("0x", ""); id = id.Replace("0x", "");
            string vname = null;
            foreach (string line in File.ReadLines(ids))
            {
                if (vname == null) { if (line.StartsWith(ven + "  ")) vname = line.Substring(6); continue; }
                if (line.Length > 0 && line[0] != '\t' && line[0] != '#') break;
                if (line.StartsWith("\t" + id + "  ")) return vname + " " + line.Substring(7);
            }
            return vname;
        }

        /// <summary>WMI DATETIME of a local time, e.g. "20240131083000.000000+480".</summary>
        static string WmiDate(DateTime local)
        {
            int off = (int)TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes;
            return local.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (off < 0 ? "-" : "+") + Math.Abs(off).ToString("000");
        }
    }
}
