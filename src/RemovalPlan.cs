/*
 * Holds what a full uninstall found for one directory: related processes, autostart entries, size
 * and uninstall registration. CanJustRecycle looks only at processes, autostart entries and
 * registration; Running and Bytes do not affect it.
 */
using System.Collections.Generic;

namespace PcCleaner
{
    /// <summary>一次「彻底卸载」的清点结果。</summary>
    internal sealed class RemovalPlan
    {
        internal string Dir;
        /// <summary>相关的进程</summary>
        internal List<ProcRef> Procs = new List<ProcRef>();
        internal List<AutoRef> Autos = new List<AutoRef>();
        internal long Bytes;
        internal bool Registered;
        /// <summary>目录里有正在运行的进程（DLL 被锁时整个目录都删不掉）</summary>
        internal bool Running;
        internal string RegisteredName;

        /// <summary>没有相关进程、没有自启动项，也没有注册卸载项 → 可以直接删</summary>
        internal bool CanJustRecycle { get { return Procs.Count == 0 && Autos.Count == 0 && !Registered; } }
    }

    internal sealed class ProcRef { internal int Pid; internal string Name; internal string Path; }
    internal sealed class AutoRef { internal string Kind; internal string Display; internal string KeyPath, ValueName, LnkPath, TaskName, ServiceName; }
}
