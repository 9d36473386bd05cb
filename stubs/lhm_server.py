#!/usr/bin/env python3
"""Stand-in for LibreHardwareMonitor's remote web server (what src/LhmBridge.cs reads
from http://127.0.0.1:8085/data.json), for running symeria on Linux; not used on Windows.

  python3 stubs/lhm_server.py [port]        (default 8085, listens on 127.0.0.1 only)

Each request builds LHM's tree from this machine: root -> machine -> hardware -> sensor group ->
sensor, every node {Text, Value, Children} (all that LhmBridge reads), values in LHM's units
("12.5 %", "2700.0 MHz", "45.0 °C", "3.2 GB"). Sources: /proc/stat (load), /proc/cpuinfo (clocks), /proc/meminfo,
/sys/class/hwmon and /sys/class/thermal (temperatures), /proc/mounts + statvfs (space in use).
"""
import glob, json, os, socket, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOCK = threading.Lock()
LAST = {}              # cpu line of /proc/stat -> (busy, total) at the previous request


def read(path):
    try:
        with open(path) as f:
            return f.read().strip()
    except OSError:
        return None


def sensor(text, value, unit):
    return {"Text": text, "Value": "%.1f %s" % (value, unit), "Children": []}


def node(text, children):
    return {"Text": text, "Value": "", "Children": children}


def groups(by_group):
    """Sensor group nodes ("Load", "Clocks", ...) that have sensors, in LHM's order."""
    order = ["Clocks", "Temperatures", "Load", "Data"]
    return [node(g, by_group[g]) for g in order if by_group.get(g)]


def cpu_times():
    out = {}
    for line in (read("/proc/stat") or "").splitlines():
        f = line.split()
        if f and f[0].startswith("cpu"):
            v = [int(x) for x in f[1:9]]
            out[f[0]] = (sum(v) - v[3] - v[4], sum(v))      # idle and iowait are not busy
    return out


def cpu_loads():
    """Busy share of each cpu line since the previous request (or over the next quarter second)."""
    now = cpu_times()
    with LOCK:
        prev = dict(LAST)
        LAST.clear(); LAST.update(now)
    if not prev or all(now[k][1] - prev.get(k, (0, 0))[1] <= 0 for k in now):
        time.sleep(0.25)
        prev, now = now, cpu_times()
        with LOCK:
            LAST.clear(); LAST.update(now)
    return {k: 100.0 * (now[k][0] - prev[k][0]) / max(1, now[k][1] - prev[k][1]) for k in now if k in prev}


def hwmon_temps(h):
    out = []
    for inp in sorted(glob.glob(h + "/temp*_input"), key=lambda p: int(os.path.basename(p)[4:-6])):
        n = int(os.path.basename(inp)[4:-6])
        v = read(inp)
        if v and v.lstrip("-").isdigit():
            out.append(sensor(read("%s/temp%d_label" % (h, n)) or "Temperature #%d" % n, int(v) / 1000.0, "°C"))
    return out


def cpu_hardware(hwmons):
    procs, name = [], None
    for block in (read("/proc/cpuinfo") or "").split("\n\n"):
        f = dict((a.strip(), b.strip()) for a, b in (l.split(":", 1) for l in block.splitlines() if ":" in l))
        if "processor" in f:
            procs.append(f)
            name = name or f.get("model name") or f.get("Model") or "CPU"
    cores = []                                   # (physical id, core id) in first-seen order
    for p in procs:
        key = (p.get("physical id", "0"), p.get("core id", p["processor"]))
        if key not in cores:
            cores.append(key)
    loads, load, clocks = cpu_loads(), [], []
    if "cpu" in loads:
        load.append(sensor("CPU Total", loads["cpu"], "%"))
    for p in procs:
        key = (p.get("physical id", "0"), p.get("core id", p["processor"]))
        k = cores.index(key) + 1
        threads = [q["processor"] for q in procs if (q.get("physical id", "0"), q.get("core id", q["processor"])) == key]
        text = "CPU Core #%d" % k + (" Thread #%d" % (threads.index(p["processor"]) + 1) if len(threads) > 1 else "")
        if "cpu" + p["processor"] in loads:
            load.append(sensor(text, loads["cpu" + p["processor"]], "%"))
        if "cpu MHz" in p and threads[0] == p["processor"]:
            clocks.append(sensor("CPU Core #%d" % k, float(p["cpu MHz"]), "MHz"))
    temps = []
    for h in hwmons:
        if read(h + "/name") in ("coretemp", "k10temp", "zenpower"):
            temps += hwmon_temps(h)
    return node(name or "CPU", groups({"Load": load, "Clocks": clocks, "Temperatures": temps}))


def memory_hardware():
    m = {}
    for line in (read("/proc/meminfo") or "").splitlines():
        k, _, v = line.partition(":")
        m[k] = int(v.split()[0]) * 1024 if v.split() else 0
    total, avail = m.get("MemTotal", 0), m.get("MemAvailable", m.get("MemFree", 0))
    gb = 1024.0 ** 3
    data = [sensor("Memory Used", (total - avail) / gb, "GB"), sensor("Memory Available", avail / gb, "GB")]
    load = [sensor("Memory", 100.0 * (total - avail) / max(1, total), "%")]
    return node("Generic Memory", groups({"Data": data, "Load": load}))


def disk_of(dev):
    """The whole disk (name in /sys/block) under a block device name: itself, its parent, or a dm device's slave."""
    if os.path.isdir("/sys/block/" + dev):
        slaves = os.listdir("/sys/block/%s/slaves" % dev) if os.path.isdir("/sys/block/%s/slaves" % dev) else []
        return disk_of(slaves[0]) if slaves else dev
    real = os.path.realpath("/sys/class/block/" + dev)
    return os.path.basename(os.path.dirname(real)) if os.path.exists(real) else None


def storage_hardware():
    used = {}
    for line in (read("/proc/mounts") or "").splitlines():
        f = line.split()
        if len(f) > 1 and f[0].startswith("/dev/"):
            d = disk_of(os.path.basename(os.path.realpath(f[0])))
            try:
                st = os.statvfs(f[1])
            except OSError:
                continue
            if d and st.f_blocks:
                t, u = used.get(d, (0, 0))
                used[d] = (t + st.f_blocks * st.f_frsize, u + (st.f_blocks - st.f_bfree) * st.f_frsize)
    out = []
    for name in (n for n in sorted(os.listdir("/sys/block")) if os.path.isdir("/sys/block/%s/device" % n) and not n.startswith("sr")):
        dev = "/sys/block/%s/device" % name
        model = read(dev + "/model") or "%s (%s)" % (name, os.path.basename(os.path.realpath(dev + "/driver")))
        temps = []
        for h in sorted(glob.glob(dev + "/hwmon*") + glob.glob(dev + "/hwmon/hwmon*")):
            if os.path.exists(h + "/temp1_input"):
                temps += hwmon_temps(h)
        load = []
        if name in used:
            load.append(sensor("Used Space", 100.0 * used[name][1] / used[name][0], "%"))
        out.append(node(model, groups({"Temperatures": temps, "Load": load})))
    return out


def other_hardware(hwmons):
    """hwmon chips not shown under the CPU or a disk, then thermal zones no hwmon chip already gives."""
    out, names = [], set()
    for h in hwmons:
        chip = read(h + "/name") or os.path.basename(h)
        names.add(chip)
        if chip in ("coretemp", "k10temp", "zenpower", "drivetemp", "nvme"):
            continue
        temps = hwmon_temps(h)
        if temps:
            out.append(node(chip, groups({"Temperatures": temps})))
    zones = []
    for z in sorted(glob.glob("/sys/class/thermal/thermal_zone*"), key=lambda p: int(p.rsplit("zone", 1)[1])):
        t, kind = read(z + "/temp"), read(z + "/type") or os.path.basename(z)
        if t and t.lstrip("-").isdigit() and kind not in names:
            zones.append(sensor(kind, int(t) / 1000.0, "°C"))
    if zones:
        out.append(node("Thermal Zones", groups({"Temperatures": zones})))
    return out


def tree():
    hwmons = sorted(glob.glob("/sys/class/hwmon/hwmon*"), key=lambda p: int(p.rsplit("hwmon", 1)[1]))
    hardware = [cpu_hardware(hwmons), memory_hardware()] + storage_hardware() + other_hardware(hwmons)
    return node("Sensor", [node(socket.gethostname(), hardware)])


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/data.json":
            body, code, ctype = b"not found", 404, "text/plain"
        else:
            body, code, ctype = json.dumps(tree(), ensure_ascii=False).encode("utf-8"), 200, "application/json; charset=utf-8"
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8085
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("LibreHardwareMonitor stand-in on http://127.0.0.1:%d/data.json" % server.server_port, flush=True)
    server.serve_forever()
