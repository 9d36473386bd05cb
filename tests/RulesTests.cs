/*
 * Exercises the rules beneath the pages and the CLI by calling them directly with real files,
 * registry values and JSON text: disk cleaning with and without file patterns, which
 * space-analyzer items get a clean action, startup suggestions and backup reconciliation, the
 * usage history file, sensor JSON parsing, size text and long paths, and online checks that stop
 * before or at the network. Tests that change shared state (the Run key, the history file, the
 * server setting, MachineGuid) restore it in finally blocks. The assembly attribute in Kit turns
 * off parallel runs, so these tests don't race on that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace PcCleaner.Tests
{
    /// <summary>The rules, branches and error paths beneath the pages and the CLI.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Per-user Run key. The startup test writes its values here and removes them, and their
        /// copies under StartupManager.BackupKey, afterwards.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Creates the parent folders first, so nested paths such as sub/thumbcache_96.db work. The
        /// content is zeros, so each file's length equals bytes.
        /// </summary>
        static void Put(string path, int bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[bytes]);
        }

        [Fact]
        public void DiskCleanerHonoursPatternsAndReportsWhatItFreed()
        {
            string dir = Kit.NewDir();
            Put(Path.Combine(dir, "thumbcache_32.db"), 100);
            Put(Path.Combine(dir, "iconcache_16.db"), 50);
            Put(Path.Combine(dir, "keep.txt"), 30);
            Put(Path.Combine(dir, "sub", "thumbcache_96.db"), 70);
            CleanTarget t = new CleanTarget { Key = "thumbcache", Name = "thumbs", Kind = TargetKind.Folder,
                Paths = new[] { dir, Path.Combine(dir, "missing") }, Patterns = new[] { "thumbcache_*.db", "iconcache_*.db" } };
            // 100 + 50 from the two top-level matches. keep.txt (30) matches neither pattern, the
            // 70 in sub is not searched, and the missing second path adds nothing instead of
            // throwing.
            Assert.Equal(150, DiskCleaner.Measure(t));     // matching files only, not in subfolders
            // Clean returns the bytes it freed, the same 150 that Measure counted.
            Assert.Equal(150, DiskCleaner.Clean(t, null));
            Assert.True(File.Exists(Path.Combine(dir, "keep.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "sub", "thumbcache_96.db")));
            Assert.False(File.Exists(Path.Combine(dir, "thumbcache_32.db")));

            // Without patterns the whole tree goes; the folder itself stays.
            string tree = Kit.NewDir();
            Put(Path.Combine(tree, "a.tmp"), 10);
            Put(Path.Combine(tree, "d", "e", "b.tmp"), 20);
            CleanTarget all = new CleanTarget { Key = "usertemp", Name = "temp", Kind = TargetKind.Folder, Paths = new[] { tree } };
            // The 10 and 20 bytes are both counted, including the file two folders deep, so an
            // unpatterned target is measured recursively.
            Assert.Equal(30, DiskCleaner.Measure(all));
            Assert.True(DiskCleaner.Execute(all, null));
            Assert.Equal(0, DiskCleaner.Measure(all));
            Assert.True(Directory.Exists(tree));
            Assert.Empty(Directory.GetFileSystemEntries(tree));

            // Comparing the key count with the size of a HashSet of the keys fails if any key
            // appears twice.
            List<CleanTarget> targets = DiskCleaner.BuildTargets();
            List<string> keys = targets.ConvertAll(x => x.Key);
            Assert.Equal(keys.Count, new HashSet<string>(keys).Count);
            Assert.Contains("recyclebin", keys);
        }

        [Fact]
        public void CleanActionRefusesWhatTheSystemNeeds()
        {
            // Both methods are private static and are reached by reflection. A rename makes
            // GetMethod return null and the test fails at Invoke.
            MethodInfo m = typeof(MainForm).GetMethod("CleanActionText", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo root = typeof(SpaceAnalyzer).GetMethod("MakeRootItem", BindingFlags.NonPublic | BindingFlags.Static);
            // act wraps a path and a verdict in a SpaceItem of size 1. rootAct builds the item
            // through MakeRootItem for a top-level entry under C:\.
            Func<string, string, string> act = (path, verdict) =>
                (string)m.Invoke(null, new object[] { new SpaceItem(Path.GetFileName(path), path, 1, verdict, "") });
            Func<string, string> rootAct = name =>
                (string)m.Invoke(null, new object[] { root.Invoke(null, new object[] { name, "C:\\" + name, 1L }) });

            // Items whose verdict marks them as needed by the system or as already cleaned get no
            // action, which is a null result.
            Assert.Null(act("C:\\Windows\\WinSxS", "系统必需"));
            Assert.Null(act("C:\\Windows\\System32", "系统必需"));
            Assert.Null(act("C:\\Windows\\Temp", "已清理"));
            Assert.Null(act("—", "系统占用"));                      // 未归类空间: no folder
            // The page file and Recovery get no action at the root, while the recycle bin, the
            // hibernation file and restore points each get their own specific action.
            Assert.Null(rootAct("pagefile.sys"));
            Assert.Null(rootAct("Recovery"));
            Assert.StartsWith("清空回收站", rootAct("$Recycle.Bin"));
            Assert.StartsWith("关闭休眠", rootAct("hiberfil.sys"));
            Assert.Contains("还原点配额", rootAct("System Volume Information"));
            Assert.Equal("删除这个系统升级残留目录", rootAct("$WINDOWS.~BT"));
            Assert.Equal("删除这个系统升级残留目录", rootAct("Windows.old"));   // force-deleted, not recycled
            Assert.StartsWith("清空", act("C:\\Windows\\SoftwareDistribution", "可清理"));
            Assert.StartsWith("清空", act("C:\\Windows\\Logs", "可清理"));
            Assert.Equal("把整个目录移入回收站（可还原）", rootAct("Intel"));
        }

        [Fact]
        public void StartupSuggestionsAndWhatBackupStillHolds()
        {
            // Each name gets a Run value chosen to hit one suggestion rule. The /tparts-gone paths
            // don't exist, so those targets count as gone.
            string[] names = { "tparts_ghost", "tparts_gonedrv", "tparts_upd", "tparts_drv", "tparts_odd" };
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                k.SetValue(names[0], "\"/tparts-gone/ghost.exe\" -min");
                k.SetValue(names[1], "/tparts-gone/nvidia/nvtray.exe");
                k.SetValue(names[2], "acmeupdate.exe /silent");
                k.SetValue(names[3], "nvidia-update.exe");
                k.SetValue(names[4], "zzwidget.exe --run");
            }
            try
            {
                Func<string, StartupItem> find = n => StartupManager.Load().Find(i => i.Name == n);
                Assert.Equal("可禁用", find(names[0]).Suggestion);       // target gone
                Assert.Contains("失效", find(names[0]).Reason);
                Assert.Equal("可禁用", find(names[1]).Suggestion);       // gone beats a keep word
                Assert.Equal("可禁用", find(names[2]).Suggestion);       // updater
                Assert.Equal("建议保留", find(names[3]).Suggestion);     // keep word beats delay word
                Assert.Equal("按需", find(names[4]).Suggestion);

                string note;
                // held records the rows that already exist, so the checks below compare counts
                // instead of relying on an empty backup.
                int held = Backup.ReconcileState().Count;
                Assert.True(StartupManager.Disable(find(names[2]), out note), note);
                Assert.True(StartupManager.Disable(find(names[0]), out note), note);
                Assert.False(find(names[2]).Enabled);
                Assert.True(Backup.HasAny());
                // Two entries are disabled, but the count rises by one only.
                Assert.Equal(held + 1, Backup.ReconcileState().Count);   // names[0]: its program is gone

                // Put back by other means: the row goes.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue(names[2], "acmeupdate.exe /silent");
                Assert.Equal(held, Backup.ReconcileState().Count);
            }
            finally
            {
                // DeleteValue with false ignores values that are absent, so the cleanup also works
                // when the test failed before disabling anything.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                    foreach (string n in names) k.DeleteValue(n, false);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(StartupManager.BackupKey + "\\HKCU\\" + RunKey))
                    foreach (string n in names) k.DeleteValue(n, false);
            }
        }

        [Fact]
        public void UsageHistoryRecordsTheFirstRunAndLimitsRetries()
        {
            string path = UsageLog.HistoryPath;
            // Any existing history is kept in memory, and the finally block writes it back or
            // deletes the file the test created.
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                if (saved != null) File.Delete(path);
                Assert.True(UsageLog.HasRoomForRecord(2));             // new data folder: first run is recorded
                // This record is three hours old, and the unparseable line follows it. Per the
                // check below, neither is counted against the limit.
                UsageLog.Append(new UsageRecord { Time = DateTime.Now.AddHours(-3), Garbage = "1 MB" });
                File.AppendAllText(path, "not a record\r\n");
                UsageLog.Append(new UsageRecord { Time = DateTime.Now, Garbage = "a\tb", Kept = new List<string> { "x", "y" } });
                Assert.True(UsageLog.HasRoomForRecord(2));             // the old and the bad line don't count
                // With a limit of 1, the one recent record already fills it.
                Assert.False(UsageLog.HasRoomForRecord(1));
                UsageLog.Append(new UsageRecord { Time = DateTime.Now });
                Assert.False(UsageLog.HasRoomForRecord(2));
                // Index 2 is the third line, the second record written, after the old record and
                // the bad line.
                string[] last = File.ReadAllLines(path)[2].Split('\t');
                Assert.Equal(9, last.Length);                          // a tab in a field does not split it
                // The Kept list is stored as one field joined with '|', here the ninth field.
                Assert.Equal("x|y", last[8]);
            }
            finally
            {
                if (saved != null) File.WriteAllText(path, saved); else File.Delete(path);
            }
        }

        [Fact]
        public void LhmParseWalksTheTreeAndReportsBadReplies()
        {
            // The tree nests root, machine, hardware, category and sensor. It includes an escaped
            // degree sign, a comma decimal, a node with no Value and a name with escaped quotes.
            string json = "{\"Text\":\"Sensor\",\"Children\":[{\"Text\":\"PC\",\"Children\":[" +
                "{\"Text\":\"AMD Ryzen 5\",\"Children\":[{\"Text\":\"Temperatures\",\"Value\":\"\",\"Children\":[" +
                "{\"Text\":\"CPU Package\",\"Value\":\"55.5 \\u00b0C\",\"Children\":[]},{\"Text\":\"Core Max\",\"Value\":\"60,0 °C\"},{\"Text\":\"No value\",\"Children\":[]}]}," +
                "{\"Text\":\"Fans\",\"Children\":[{\"Text\":\"Fan #2\",\"Value\":\"1200 RPM\"}]}]}," +
                "{\"Text\":\"Samsung SSD\",\"Children\":[{\"Text\":\"Load\",\"Children\":[{\"Text\":\"Used \\\"Space\\\"\",\"Value\":\"40.2 %\"}]}]}]}]}";
            string err;
            List<LhmSensor> s = LhmBridge.Parse(json, out err);
            Assert.Equal("", err);
            // The node with no Value is absent from the result. Known English names are
            // translated, while "Used \"Space\"" keeps its unescaped text.
            Assert.Equal(new[] { "CPU 封装", "核心最高", "风扇 2", "Used \"Space\"" }, s.ConvertAll(x => x.Name).ToArray());
            Assert.Equal(new[] { "温度", "温度", "风扇", "负载" }, s.ConvertAll(x => x.Type).ToArray());
            // Each sensor's Group is the hardware node above its category, not the category
            // itself.
            Assert.Equal("AMD Ryzen 5", s[0].Group);
            Assert.Equal("Samsung SSD", s[3].Group);
            Assert.Equal("55.5 °C", s[0].Value);

            // HTML, a top-level array, an empty string and whitespace each give an empty list and
            // a non-empty error instead of throwing.
            foreach (string bad in new[] { "<html>503</html>", "[1,2]", "", "   " })
            {
                List<LhmSensor> none = LhmBridge.Parse(bad, out err);
                Assert.Empty(none);
                Assert.NotEqual("", err);
            }

            // MiniJson returns numbers as double (-1.5e2 gives -150.0), arrays as List<object>,
            // objects as Dictionary<string, object> and null as null, and it decodes \\ and \/.
            Dictionary<string, object> d = (Dictionary<string, object>)MiniJson.Parse("{\"n\":-1.5e2,\"t\":true,\"f\":false,\"z\":null,\"a\":[1,[2]],\"s\":\"x\\\\y\\/z\"}");
            Assert.Equal(-150.0, d["n"]);
            Assert.Equal(true, d["t"]);
            Assert.Equal(false, d["f"]);
            Assert.Null(d["z"]);
            Assert.Equal(2.0, ((List<object>)((List<object>)d["a"])[1])[0]);
            Assert.Equal("x\\y/z", d["s"]);
        }

        [Fact]
        public void SizeTextAndLongPathBoundaries()
        {
            // Below 1024 the text stays in bytes. 1024 gives "1 KB" with no decimals, 1572864 (1.5
            // × 1048576) gives "1.5 MB", and gigabytes show two decimals.
            Assert.Equal("1023 B", Util.Fmt(1023));
            Assert.Equal("1 KB", Util.Fmt(1024));
            Assert.Equal("1.5 MB", Util.Fmt(1572864));
            Assert.Equal("1.00 GB", Util.Fmt(1L << 30));
            Assert.Equal("3.00 GB", Util.Fmt(3L << 30));
            // 3 + 244 = 247 characters comes back as the same instance, while 248 characters gets
            // the \\?\ prefix. A prefixed path is left as is, and \\srv\... becomes
            // \\?\UNC\srv\...
            string shortPath = "C:\\" + new string('a', 244);
            string longPath = "C:\\" + new string('a', 245);
            Assert.Same(shortPath, Util.LongPath(shortPath));
            Assert.Equal("\\\\?\\" + longPath, Util.LongPath(longPath));
            Assert.Equal("\\\\?\\" + longPath, Util.LongPath("\\\\?\\" + longPath));
            Assert.Equal("\\\\?\\UNC\\srv\\" + new string('s', 250), Util.LongPath("\\\\srv\\" + new string('s', 250)));
        }

        [Fact]
        public void OnlineChecksFeedbackAndMachineIdWithoutAServer()
        {
            // BaseUrl is saved, so the finally block can put the real server setting back.
            string server = Online.BaseUrl;
            Config.SetValue("server", "http://127.0.0.1:9");   // nothing listens: a request would say 网络不通
            string msg;
            try
            {
                // The title " a " trims to one character and fails the two-character minimum
                // before any request is made.
                Assert.False(Online.SendFeedback(Online.FeedbackKind.Issue, " a ", "long enough body", "", false, out msg));
                Assert.Equal("标题太短（至少 2 个字）", msg);
                // The body "  abcd   " trims to four characters, one short of the minimum.
                Assert.False(Online.SendFeedback(Online.FeedbackKind.Suggest, "Title", "  abcd   ", "", true, out msg));
                Assert.Equal("内容太短（至少 5 个字）", msg);
                // This call passes both length checks, so only this one reaches the network and
                // fails there.
                Assert.False(Online.SendFeedback(Online.FeedbackKind.Consult, "Title", "abcde", null, false, out msg));
                Assert.StartsWith("网络不通", msg);
            }
            finally { Config.SetValue("server", server); }

            const string crypt = @"SOFTWARE\Microsoft\Cryptography";
            // The spaces and braces are there to check that MachineGuid trims the value, removes
            // the braces and lowercases it.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(crypt)) k.SetValue("MachineGuid", " {0A1B2C3D-AAAA-BBBB-CCCC-0123456789AB} ");
            try
            {
                Assert.Equal("0a1b2c3d-aaaa-bbbb-cccc-0123456789ab", Online.MachineGuid());
                string id = Online.MachineId();
                // The ID is 16 lowercase hex characters and comes out the same on a second call.
                Assert.Matches("^[0-9a-f]{16}$", id);
                Assert.Equal(id, Online.MachineId());
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(crypt)) k.SetValue("MachineGuid", "0A1B2C3D-aaaa-BBBB-cccc-0123456789ab");
                Assert.Equal(id, Online.MachineId());             // same GUID in another form, same ID
            }
            finally
            {
                // MachineGuid is removed afterwards, so the test leaves no value behind in the
                // registry it runs against.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(crypt)) k.DeleteValue("MachineGuid", false);
            }
        }
    }
}
