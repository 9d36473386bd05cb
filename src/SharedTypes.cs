/*
 * Plain data holders shared by the space analysis, hardware, sensor and memory features, with no
 * logic beyond two constructors and DaysIdle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PcCleaner
{
    /// <summary>硬件页的一行：分组 / 名称 / 数值 / 备注。</summary>
    sealed class HwItem { internal string Group, Name, Value, Note; }

    /// <summary>空间构成里的一类。Items 在展开（ExpandCategory）之前为 null。</summary>
    sealed class SpaceCategory
    {
        internal string Name, Note, Kind;
        internal long Bytes;
        internal Color Color;
        internal List<SpaceItem> Items;
        /// <summary>
        /// Kind and Items are not set here; both stay null until assigned afterwards.
        /// </summary>
        internal SpaceCategory(string name, long bytes, Color color, string note) { Name = name; Bytes = bytes; Color = color; Note = note; }
    }

    /// <summary>某一类展开后的一项；Verdict 是「能不能删」。</summary>
    sealed class SpaceItem
    {
        internal string Name, Path, Verdict, Note;
        internal long Bytes;
        /// <summary>
        /// Verdict and Note are stored as given, with no check of their values.
        /// </summary>
        internal SpaceItem(string name, string path, long bytes, string verdict, string note) { Name = name; Path = path; Bytes = bytes; Verdict = verdict; Note = note; }
    }

    /// <summary>一次 C 盘空间分析的结果。</summary>
    sealed class SpaceReport
    {
        internal long Total, Used, Free;
        internal List<SpaceCategory> Composition = new List<SpaceCategory>();
        internal List<SpaceCategory> WindowsDetail = new List<SpaceCategory>();
        internal List<SpaceCategory> UserDetail = new List<SpaceCategory>();
        internal List<ResidueCandidate> Candidates = new List<ResidueCandidate>();
        internal List<ResidueCandidate> InUseList = new List<ResidueCandidate>();
        internal long ResidueBytes, InUseCandidateBytes;
        internal int RegisteredCount, RunningPathCount, UnregisteredCount;
        internal bool Cancelled;
    }

    /// <summary>一个疑似残留的数据目录。</summary>
    sealed class ResidueCandidate
    {
        internal string Path, Evidence;
        internal long Bytes;
        /// <summary>
        /// When LastWrite is left at DateTime.MinValue, DaysIdle is 0 instead of a huge count.
        /// Otherwise it counts whole local-time days since LastWrite, truncated, so 2.9 days gives
        /// 2.
        /// </summary>
        internal DateTime LastWrite;
        internal bool InUse, Unregistered;
        /// <summary>距最后写入的天数。</summary>
        internal int DaysIdle { get { return LastWrite == DateTime.MinValue ? 0 : (int)(DateTime.Now - LastWrite).TotalDays; } }
    }

    /// <summary>一个温度读数。Source = "SMART"（硬盘）或 ACPI 热区名。</summary>
    sealed class SensorReading { internal string Name, Source, Detail; internal float Celsius; }

    /// <summary>某一刻的物理内存状况。</summary>
    sealed class MemoryInfo { internal double TotalGB, UsedGB, AvailGB; internal int LoadPercent; }

    /// <summary>一次内存清理的结果；三个 Status 是 NTSTATUS。</summary>
    sealed class MemoryCleanReport
    {
        internal MemoryInfo Before, After;
        internal long FreedBytes, ElapsedMs;
        internal int Enumerated, Trimmed, Skipped;
        internal bool ProfilePrivilege;
        /// <summary>
        /// Raw NTSTATUS codes as int, where 0 means success.
        /// </summary>
        internal int SystemTrimStatus, FlushStatus, StandbyStatus;
    }
}
