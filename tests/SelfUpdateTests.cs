/*
 * Exercises self-update end to end with the built LauncherUpdater.exe in a temporary client
 * folder. The first test stages a launcher package through LauncherSelfUpdate. It then waits for
 * the helper to copy the files, record the version and remove the staging folder. The second test
 * writes request.ini by hand and checks that the helper refuses three faults, leaving the client
 * unchanged. The faults are an edited request, a token made with another key, and a stage holding
 * a file outside the helper's allow list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TalbeDor.Tests
{
    public class SelfUpdateTests
    {
        /// <summary>
        /// Builds a minimal client root: an empty main.exe plus a copy of the helper, which
        /// StageAndLaunchHelper requires in the root.
        /// </summary>
        private static string NewClient()
        {
            string root = TestUtil.NewFolder();
            File.WriteAllText(Path.Combine(root, "main.exe"), "");
            File.Copy(TestUtil.BuiltFile("LauncherUpdater.exe"), Path.Combine(root, "LauncherUpdater.exe"));
            return root;
        }

        [Fact]
        public void StagedRequestIsAcceptedAndTheHelperAppliesFilesAndVersion()
        {
            string root = NewClient();
            // Loading creates the config and gives the LauncherPath under which _SelfUpdate is
            // staged.
            LauncherConfig config = LauncherConfig.LoadOrCreate(root);
            string zip = Path.Combine(TestUtil.NewFolder(), "launcher_7.zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // The helper relaunches this "new launcher"; a copy of the helper with no argument exits at once.
                z.CreateEntryFromFile(TestUtil.BuiltFile("LauncherUpdater.exe"), "LauncherSolvorio.exe");
                using (StreamWriter w = new StreamWriter(z.CreateEntry("Launcher/Assets/logo.png").Open()))
                    w.Write("logo");
            }

            new LauncherSelfUpdate(root, config).StageAndLaunchHelper(zip, new RemoteUpdateInfo { Version = "7", Type = "Launcher" });

            string requestPath = Path.Combine(root, "Launcher", "_SelfUpdate", "request.ini");
            SelfUpdateRequest request = SelfUpdateRequest.Load(requestPath);
            Assert.True(request.Verify());
            // The request records the process that staged it as the parent, here the test runner
            // itself.
            Assert.Equal(Process.GetCurrentProcess().Id, request.ParentPid);
            // The helper waits up to 30 s for this process, its parent, before it copies.
            Assert.True(TestUtil.WaitFor(() => !Directory.Exists(Path.Combine(root, "Launcher", "_SelfUpdate")), 90), TestUtil.LogOf(root));
            Assert.Equal("logo", File.ReadAllText(Path.Combine(root, "Launcher", "Assets", "logo.png")));
            Assert.True(File.Exists(Path.Combine(root, "LauncherSolvorio.exe")));
            // Version 7 comes from the RemoteUpdateInfo passed in, carried through the signed
            // request into the config.
            Assert.Equal("7", LauncherConfig.LoadOrCreate(root).LocalVersion);
            Assert.DoesNotContain("LAUNCHERUPDATER ERROR", TestUtil.LogOf(root));
        }

        [Theory]
        [InlineData("edited", "Token interno invalido")]
        [InlineData("Data/evil.txt", "Archivo no permitido en self-update")]
        [InlineData("signed with the text once shipped as the key", "Token interno invalido")]
        public void HelperRefusesAnEditedRequestOrAFileOutsideTheAllowList(string fault, string expected)
        {
            string root = NewClient();
            string stage = Path.Combine(root, "Launcher", "_SelfUpdate", "Stage");
            TestUtil.WriteText(Path.Combine(stage, fault == "Data/evil.txt" ? fault : "LauncherSolvorio.exe"), "new");
            // The request is built and signed normally. Each fault then changes the token, the
            // saved text or the stage contents.
            SelfUpdateRequest request = new SelfUpdateRequest { RootPath = root, StagePath = stage, LauncherExe = Path.Combine(root, "LauncherSolvorio.exe"), PackageVersion = "9", ParentPid = 0, CreatedUtc = "2026-01-01" };
            request.Sign();
            if (fault.StartsWith("signed"))
            {
                // The token is replaced with an HMAC-SHA256 of the same payload under a key other
                // than the one Sign uses, so the helper must reject it.
                using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes("YOUR_INTERNAL_SECRET_HERE")))
                    request.Token = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(request.ToPayload()))).Replace("-", "").ToLowerInvariant();
            }
            string requestPath = Path.Combine(root, "Launcher", "_SelfUpdate", "request.ini");
            request.Save(requestPath);
            if (fault == "edited")
                File.WriteAllText(requestPath, File.ReadAllText(requestPath).Replace("PackageVersion=9", "PackageVersion=10"));

            using (Process helper = TestUtil.StartExe(Path.Combine(root, "LauncherUpdater.exe"), "\"" + requestPath + "\"", root))
            {
                // On a failure the helper logs, then waits on a message box: the test ends it.
                bool logged = TestUtil.WaitFor(() => TestUtil.LogOf(root).Contains(expected), 30);
                if (!helper.HasExited)
                    helper.Kill();
                Assert.True(logged, TestUtil.LogOf(root));
            }

            // No fault may reach the client: no launcher is copied, no Data file appears and no
            // config is written.
            Assert.False(File.Exists(Path.Combine(root, "LauncherSolvorio.exe")));
            Assert.False(File.Exists(Path.Combine(root, "Data", "evil.txt")));
            Assert.False(File.Exists(Path.Combine(root, "Launcher", "launcher_config.ini")));
        }
    }
}
