/*
 * Runs the built launcher in a temporary client folder against a local HTTP host. The test waits
 * up to 60 seconds for Launcher\launcher.log to contain the expected text. It covers three cases:
 * a host offering version 3, nothing listening on the port, and a folder without main.exe.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TalbeDor.Tests
{
    /// <summary>LauncherSolvorio.exe itself, started in a client folder under the test's display.</summary>
    public class LauncherProcessTests
    {
        [Theory]
        [InlineData("host up", "Actualizacion pendiente. Local: 0 Remota: 3")]
        [InlineData("host down", "No se pudo revisar actualizacion")]
        [InlineData("no main.exe", "El launcher debe estar en la misma carpeta que main.exe.")]
        public void LauncherChecksTheHostAtStart(string situation, string expected)
        {
            string root = TestUtil.NewFolder();
            string host = TestUtil.NewFolder();
            // In the host-down case nothing is started on this port, so the launcher's request
            // fails.
            int port = TestUtil.FreePort();
            File.Copy(TestUtil.BuiltFile("LauncherSolvorio.exe"), Path.Combine(root, "LauncherSolvorio.exe"));
            File.Copy(TestUtil.BuiltFile("LauncherUpdater.exe"), Path.Combine(root, "LauncherUpdater.exe"));
            Directory.CreateDirectory(Path.Combine(root, "Data"));
            if (situation != "no main.exe")
                File.WriteAllText(Path.Combine(root, "main.exe"), "");
            TestUtil.WriteText(Path.Combine(root, "Launcher", "launcher_config.ini"), "[Launcher]\nBaseUpdateUrl=http://127.0.0.1:" + port + "/\n");
            // The host lists one game package, version 3, which is newer than the local default of
            // 0, so the launcher reports it as pending.
            TestUtil.WriteText(Path.Combine(host, "latest.ini"), "[Packages]\nCount=1\n[Package1]\nVersion=3\nType=Game\nFile=update_3.zip\nSha256=00\nRequired=0\n");
            TestUtil.WriteText(Path.Combine(host, "launcher", "security_policy.ini"), "[Security]\nAllowedTopLevel=Data,Sound\n");
            TestUtil.WriteText(Path.Combine(host, "launcher", "logo.png"), "png");

            using (System.Net.HttpListener server = situation == "host down" ? null : TestUtil.Serve(host, port))
            using (Process launcher = TestUtil.StartExe(Path.Combine(root, "LauncherSolvorio.exe"), "", root))
            {
                bool logged = TestUtil.WaitFor(() => TestUtil.LogOf(root).Contains(expected), 60);
                // The launcher is killed whether or not the text appeared, so it does not outlive
                // the test.
                launcher.Kill();
                Assert.True(logged, TestUtil.LogOf(root));
            }

            if (situation == "host up")
            {
                // With the host up, the launcher has merged the host's security_policy.ini into
                // its config and downloaded logo.png into Launcher\Assets.
                Assert.Equal("Data,Sound", LauncherConfig.LoadOrCreate(root).AllowedTopLevel);
                Assert.Equal("png", File.ReadAllText(Path.Combine(root, "Launcher", "Assets", "logo.png")));
            }
        }
    }
}
