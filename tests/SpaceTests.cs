/*
 * Exercises the scanning and removal code behind the space page against throwaway folders and
 * registry entries. Each test builds a small file tree with Put, so every byte total it checks is
 * known in advance. It then runs FastScan, SpaceAnalyzer.ExpandCategory or ProgramRemover and
 * checks the sizes, order, verdicts and plan flags that come back. FastScan.Cancel is a static
 * flag, so the tests clear it before scanning, and the registry tests remove their values in
 * finally blocks even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PcCleaner.Tests
{
    /// <summary>
    /// The parts of the space page that run here (SpaceAnalyzer.Run needs a C: drive): the single-pass scan,
    /// category expansion, the residue actions (recycle, force remove) and the removal plan's rules.
    /// </summary>
    public class SpaceTests
    {
        /// <summary>
        /// Registry paths where the tests plant entries. Uninstall and Run entries go under the
        /// current user, and services go under the local machine.
        /// </summary>
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        /// <summary>
        /// Writes a zero-filled file of the given size and stamps its write time, creating any
        /// missing parent folders. The scanners then see exact byte counts and a known newest time.
        /// </summary>
        static void Put(string path, int bytes, DateTime when)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[bytes]);
            File.SetLastWriteTime(path, when);
        }

        [Fact]
        public void FastScanSizesEachWantedFolderWithItsSubfolders()
        {
            string root = Kit.NewDir();
            DateTime old = new DateTime(2020, 1, 1, 12, 0, 0), newer = new DateTime(2023, 5, 6, 7, 8, 9);
            Put(Path.Combine(root, "a", "f1"), 100, old);
            Put(Path.Combine(root, "a", "sub", "f2"), 200, newer);
            Put(Path.Combine(root, "b", "f3"), 50, old);
            Put(Path.Combine(root, "c", "f4"), 7, old);
            // Creating files stamps their folders with the current time. Resetting the folder
            // times means the newest time under a can only come from f2.
            Directory.SetLastWriteTime(Path.Combine(root, "a"), old);
            Directory.SetLastWriteTime(Path.Combine(root, "a", "sub"), old);
            Directory.SetLastWriteTime(Path.Combine(root, "b"), old);

            List<int> pcts = new List<int>();
            // Cancel is shared static state, so it is cleared in case an earlier test left it set.
            FastScan.Cancel = false;
            FastScanResult r = FastScan.Scan(root,
                new[] { Path.Combine(root, "a"), Path.Combine(root, "b") + "/", Path.Combine(root, "missing") },
                357, p => { lock (pcts) pcts.Add(p); });

            long size; DateTime newest;
            Assert.True(r.TrySize(Path.Combine(root, "a"), out size));
            Assert.Equal(300, size);                                   // subfolder included
            Assert.True(r.TrySize(Path.Combine(root, "b"), out size)); // wanted with a trailing separator
            Assert.Equal(50, size);
            Assert.True(r.TryNewest(Path.Combine(root, "a"), out newest));
            Assert.Equal(newer, newest);
            // A wanted folder that does not exist gets no entry, rather than a zero size.
            Assert.False(r.TrySize(Path.Combine(root, "missing"), out size));
            Assert.False(r.TrySize(Path.Combine(root, "c"), out size)); // not wanted
            // Counts cover the whole tree under root, wanted or not: four files, and five folders
            // counting root, a, a\sub, b and c.
            Assert.Equal(4, r.Files);
            Assert.Equal(5, r.Dirs);
            Assert.False(r.Cancelled);
            // A scan that completes finishes by reporting 100, and every report stays within 0 to
            // 100.
            Assert.Equal(100, pcts[pcts.Count - 1]);
            Assert.All(pcts, p => Assert.InRange(p, 0, 100));

            // MeasureTree sums a folder with its subfolders (100 + 200), returns a file's own size
            // when given a file, and returns 0 for a missing path.
            Assert.Equal(300, FastScan.MeasureTree(Path.Combine(root, "a")));
            Assert.Equal(200, FastScan.MeasureTree(Path.Combine(root, "a", "sub", "f2")));
            Assert.Equal(0, FastScan.MeasureTree(Path.Combine(root, "missing")));
        }

        [Fact]
        public void FastScanCancelStopsTheScanAndSaysSo()
        {
            string root = Kit.NewDir();
            // Sixty folders with one file each give a full scan of 61 folders, counting root. A
            // count below 61 proves the scan stopped early.
            for (int i = 0; i < 60; i++) Put(Path.Combine(root, "d" + i, "f"), 10, DateTime.Now);
            List<int> pcts = new List<int>();
            FastScan.Cancel = false;
            try
            {
                // The UI's cancel button sets the flag while the scan runs.
                FastScanResult r = FastScan.Scan(root, new[] { root }, 600, p => { lock (pcts) pcts.Add(p); FastScan.Cancel = true; });
                // The callback raises Cancel on its first progress report. The result must be
                // marked cancelled, stop short of all folders, and never report 100.
                Assert.True(r.Cancelled);
                Assert.True(r.Dirs < 61, "scan went on after Cancel: " + r.Dirs + " folders");
                Assert.DoesNotContain(100, pcts);
            }
            finally { FastScan.Cancel = false; }
        }

        [Fact]
        public void ExpandUsersListsProfileFoldersAndTheAppDataSums()
        {
            // The profile is two levels above ApplicationData (…\User\AppData\Roaming), as on Windows.
            string prof = Kit.NewDir();
            string roaming = Path.Combine(prof, "AppData", "Roaming");
            Put(Path.Combine(roaming, "x.dat"), 10, DateTime.Now);
            Put(Path.Combine(prof, "Documents", "d.txt"), 1000, DateTime.Now);
            Put(Path.Combine(prof, "Tools", "deep", "t.bin"), 3000, DateTime.Now);
            Directory.CreateDirectory(Path.Combine(prof, "Empty"));
            // The old value is kept so the finally block can restore it. On non-Windows .NET,
            // ApplicationData follows XDG_CONFIG_HOME, which the next assertion checks.
            string was = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", roaming);
            try
            {
                Assert.Equal(roaming, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                SpaceCategory c = new SpaceCategory("用户数据", 0, Brand.Green, "");
                c.Kind = "users";
                // Kind "users" makes the expansion list the profile's folders and the AppData
                // sums, with the profile found two levels above ApplicationData.
                List<SpaceItem> items = SpaceAnalyzer.ExpandCategory(c, null);

                // Only Tools (3000 bytes) and Documents (1000) remain once AppData entries are
                // filtered out. The empty folder is not listed at all.
                Assert.Equal(new[] { "Tools", "Documents" }, items.FindAll(i => !i.Name.StartsWith("AppData")).ConvertAll(i => i.Name).ToArray());
                SpaceItem tools = items.Find(i => i.Name == "Tools");
                Assert.Equal(3000, tools.Bytes);               // largest first (above), subfolders counted
                // Documents is labelled as personal files. Any other folder, such as Tools, needs
                // a person to judge it.
                Assert.Equal("需人工判断", tools.Verdict);
                Assert.Equal("个人文件", items.Find(i => i.Name == "Documents").Verdict);
                // AppData\Local and AppData\LocalLow are still listed even though the test created
                // nothing under them.
                Assert.Equal(10, items.Find(i => i.Name == "AppData\\Roaming").Bytes);
                Assert.NotNull(items.Find(i => i.Name == "AppData\\Local"));
                Assert.NotNull(items.Find(i => i.Name == "AppData\\LocalLow"));
                // The expansion is stored on the category, and a second call returns that same
                // list instead of rescanning.
                Assert.Same(items, c.Items);
                Assert.Same(items, SpaceAnalyzer.ExpandCategory(c, null)); // expanded once

                SpaceCategory other = new SpaceCategory("其他", 0, Brand.Green, "");
                other.Kind = "others";
                // Kind "others" expands to an empty list.
                Assert.Empty(SpaceAnalyzer.ExpandCategory(other, null));
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", was); }
        }

        [Fact]
        public void ForceRemoveTakesTheStartupEntryAndTheFolder()
        {
            // A random suffix gives the Run value built from the folder name a name no other run
            // uses.
            string dir = Path.Combine(Kit.NewDir(), "App" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Put(Path.Combine(dir, "app.exe"), 500, DateTime.Now);
            Put(Path.Combine(dir, "lib", "x.dll"), 300, DateTime.Now);
            string val = "tparts_" + Path.GetFileName(dir);
            // The command is a quoted exe path followed by an argument, so the plan has to read
            // the path out of the quotes to match it to the folder.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue(val, "\"" + dir + "\\app.exe\" --tray");
            try
            {
                RemovalPlan p = ProgramRemover.BuildPlan(dir);
                // The size is 500 + 300, including the lib subfolder.
                Assert.Equal(800, p.Bytes);
                Assert.Single(p.Autos);
                Assert.Equal("注册表启动项", p.Autos[0].Kind);
                Assert.Equal(val, p.Autos[0].ValueName);
                // A startup entry pointing into the folder means recycling the folder alone would
                // not be enough.
                Assert.False(p.CanJustRecycle);

                List<string> log = new List<string>();
                // Execute removes both the Run value and the folder. The log reports that the
                // folder was moved to the recycle bin.
                ProgramRemover.Execute(p, log.Add);
                Assert.False(Directory.Exists(dir));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Null(k.GetValue(val));
                Assert.Contains(log, l => l.Contains("已移入回收站"));
            }
            finally
            {
                // Passing false lets the delete pass quietly when Execute has already removed the
                // value.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.DeleteValue(val, false);
            }
        }

        [Fact]
        public void RemovalPlanRules()
        {
            string dir = Path.Combine(Kit.NewDir(), "Tool");
            Put(Path.Combine(dir, "t.exe"), 40, DateTime.Now);
            string entry = "tparts-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                RemovalPlan plain = ProgramRemover.BuildPlan(dir);
                // With no uninstall entry, Run value or service pointing at it, the folder is
                // marked as fine to recycle on its own.
                Assert.True(plain.CanJustRecycle);            // nothing refers to it
                Assert.False(plain.Registered);
                Assert.False(plain.Running);

                // An uninstall entry whose InstallLocation is the folder (any case, trailing backslash) registers it.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey + "\\" + entry))
                {
                    k.SetValue("DisplayName", "Tool 1.0");
                    k.SetValue("InstallLocation", dir.ToUpperInvariant() + "\\");
                }
                RemovalPlan reg = ProgramRemover.BuildPlan(dir);
                Assert.True(reg.Registered);
                Assert.Equal("Tool 1.0", reg.RegisteredName);
                // Being registered alone is enough to rule out plain recycling.
                Assert.False(reg.CanJustRecycle);
                Assert.Empty(reg.Autos);                      // registration only marks the plan

                // A location inside the folder counts (registry paths use backslashes); a sibling
                // whose name starts with the folder's, and the folder's parent, do not.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey + "\\" + entry))
                    k.SetValue("InstallLocation", dir + "\\bin");
                Assert.True(ProgramRemover.BuildPlan(dir).Registered);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey + "\\" + entry))
                    k.SetValue("InstallLocation", dir + "Bar");
                // A path such as ToolBar shares the folder's name as a prefix but is not inside
                // it. Matching must therefore stop at a path separator.
                Assert.False(ProgramRemover.BuildPlan(dir).Registered);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey + "\\" + entry))
                    k.SetValue("InstallLocation", Path.GetDirectoryName(dir));
                // An entry whose InstallLocation is the folder's parent leaves the plan back to
                // plain recycling.
                Assert.True(ProgramRemover.BuildPlan(dir).CanJustRecycle);

                // Run values and services count when their command is inside the folder; a sibling's
                // (Tool2\t.exe) are not in the plan.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    k.SetValue(entry, "\"" + dir + "\\t.exe\" --tray");
                    // The second value points at the sibling folder Tool2, which starts with the
                    // same name.
                    k.SetValue(entry + "2", "\"" + dir + "2\\t.exe\" --tray");
                }
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(ServicesKey + "\\" + entry)) k.SetValue("ImagePath", dir + "\\t.exe");
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(ServicesKey + "\\" + entry + "2")) k.SetValue("ImagePath", dir + "2\\t.exe");
                // Only the folder's own Run value and service appear, with the Run value listed
                // before the service.
                Assert.Equal(new[] { "注册表启动项 " + entry, "服务 " + entry },
                    ProgramRemover.BuildPlan(dir).Autos.ConvertAll(a => a.Kind + " " + (a.ValueName ?? a.ServiceName)));
            }
            finally
            {
                // Cleanup removes the uninstall key, both Run values and both service keys
                // whichever step failed. The false flags skip any that were never created.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey)) k.DeleteSubKeyTree(entry, false);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) { k.DeleteValue(entry, false); k.DeleteValue(entry + "2", false); }
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(ServicesKey)) { k.DeleteSubKeyTree(entry, false); k.DeleteSubKeyTree(entry + "2", false); }
            }
        }
    }
}
