/*
 * Plain mutable record of string fields, an enabled flag and an integer value kind, with no
 * behaviour.
 */
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PcCleaner
{
    sealed class StartupItem { internal string Name, Source, Command, Kind, Hive, SubKey, ValueName, ValueData, FilePath, OrigPath, TaskName, Suggestion, Reason;
    internal bool Enabled; internal int ValueKind;}
}
