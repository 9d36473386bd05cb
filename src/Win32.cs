namespace PcCleaner
{
    internal enum TargetKind { Folder, RecycleBin, Command }

    /// <summary>
    /// Field order mirrors the native layouts, because these types are passed to native code.
    /// </summary>
    internal struct LUID { internal uint LowPart; internal int HighPart; }
    internal struct LUID_AND_ATTRIBUTES { internal LUID Luid; internal uint Attributes; }
    internal struct TOKEN_PRIVILEGES { internal uint PrivilegeCount; internal LUID_AND_ATTRIBUTES Privileges; }
    internal struct SHQUERYRBINFO { internal int cbSize; internal long i64Size; internal long i64NumItems; }

    internal static class Runtime
    {
        /// <summary>
        /// Process-wide mutable flags that other code can read and set.
        /// </summary>
        internal static bool SelfTest = false;
        internal static bool ResumeClean = false;
    }
}
