/*
 * Checks that applying a zipped update package writes each entry into the client folder,
 * overwriting what is there, and raises a progress event per file. It also checks that a package
 * naming a path outside the allowed top folders and root files, or a protected one, throws an
 * error naming that entry and leaves every file unchanged. Each test loads a config, adjusts it,
 * builds the zip, then calls Apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TalbeDor.Tests
{
    public class UpdatePackageApplierTests
    {
        [Fact]
        public void ApplyCopiesEveryFileIntoTheClientAndReportsIt()
        {
            string root = TestUtil.NewFolder();
            LauncherConfig config = LauncherConfig.LoadOrCreate(root);
            string old = Path.Combine(root, "Data", "item.bmd");
            TestUtil.WriteText(old, "old");
            // The existing file is read-only, so the assertion below shows that Apply still
            // overwrites it.
            File.SetAttributes(old, FileAttributes.ReadOnly);
            string zip = TestUtil.MakeZip(Path.Combine(root, "Launcher", "p.zip"), "Data/item.bmd", "new", "Data/Sub/map.att", "map", "main.exe", "exe");

            UpdatePackageApplier applier = new UpdatePackageApplier(root, config);
            List<int> progress = new List<int>();
            applier.Progress += delegate (int percent, string file) { progress.Add(percent); };
            applier.Apply(zip);

            Assert.Equal("new", File.ReadAllText(old));
            Assert.Equal("map", File.ReadAllText(Path.Combine(root, "Data", "Sub", "map.att")));
            Assert.Equal("exe", File.ReadAllText(Path.Combine(root, "main.exe")));
            // With three entries, these values match each file's share of the count rounded down:
            // 100/3 gives 33, then 66, then 100.
            Assert.Equal(new[] { 33, 66, 100 }, progress.ToArray());
        }

        [Theory]
        [InlineData("../outside.txt")]
        [InlineData("Other/x.txt")]
        [InlineData("readme.txt")]
        [InlineData("Launcher/launcher_config.ini")]
        [InlineData("Data/../LauncherSolvorio.exe")]
        public void RefusedFileLeavesTheClientFolderAsItWas(string bad)
        {
            string parent = TestUtil.NewFolder();
            string root = Path.Combine(parent, "client");
            LauncherConfig config = LauncherConfig.LoadOrCreate(root);
            // Launcher is a top folder a package may name, yet it stays protected; so does the launcher exe.
            config.AllowedTopLevel = "Data,Launcher";
            config.AllowedRootFiles = "main.exe,LauncherSolvorio.exe";
            // The snapshot covers the parent, so a file written beside the client folder, such as
            // ../outside.txt, would also show up.
            string before = Snapshot(parent);
            // The allowed entry comes first, so nothing may be written even when a valid file
            // precedes the refused one.
            string zip = TestUtil.MakeZip(Path.Combine(TestUtil.NewFolder(), "p.zip"), "Data/ok.txt", "ok", bad, "bad");

            // Assert.Throws passes only on exactly Exception, not a subclass.
            Exception ex = Assert.Throws<Exception>(() => new UpdatePackageApplier(root, config).Apply(zip));

            Assert.Contains(bad, ex.Message);
            Assert.Equal(before, Snapshot(parent));
        }

        // Every file and its text under the folder, but the applier's own work folder.
        private static string Snapshot(string folder)
        {
            string all = "";
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                if (!file.Contains("_UpdateTemp"))
                    all += file + "=" + File.ReadAllText(file) + "\n";
            return all;
        }
    }
}
