/*
 * Checks that LauncherConfig reads an existing file and derives its URLs and paths from it. It
 * also checks that changed settings are written back so a second load sees them, and that a
 * missing file is filled with defaults.
 */
using System.IO;
using Xunit;

namespace TalbeDor.Tests
{
    public class LauncherConfigTests
    {
        [Fact]
        public void SettingsAndTheHelpersLocalVersionComeBackThroughTheFile()
        {
            string root = TestUtil.NewFolder();
            // The key LauncherUpdater.exe writes after a self-update, and the address a user sets.
            TestUtil.WriteText(Path.Combine(root, "Launcher", "launcher_config.ini"), "[Launcher]\nBaseUpdateUrl=http://127.0.0.1:9/\n[UpdateState]\nLocalVersion=1.2\n");

            LauncherConfig config = LauncherConfig.LoadOrCreate(root);
            Assert.Equal("1.2", config.LocalVersion);
            Assert.Equal("http://127.0.0.1:9/latest.ini", config.LatestUrl());
            Assert.Equal("http://127.0.0.1:9/p.zip", config.UpdateZipUrl("p.zip"));
            // The file sets only the base, so the assets URL comes from the default
            // LauncherAssetsUrl: BaseUpdateUrl plus "launcher/".
            Assert.Equal("http://127.0.0.1:9/launcher/logo.png", config.AssetUrl("logo.png"));
            Assert.Equal(Path.Combine(root, "Launcher", "Assets"), config.AssetsPath);

            config.Resolution = "1920x1080";
            config.Language = "ENG";
            config.Music = false;
            config.WindowMode = false;
            config.DefaultUser = "Jugador";
            config.AllowedTopLevel = "Data,Sound";
            // SaveLocalVersion writes every field, so the edits above reach the file through this
            // one call.
            config.SaveLocalVersion("3");

            LauncherConfig again = LauncherConfig.LoadOrCreate(root);
            Assert.Equal("1920x1080", again.Resolution);
            Assert.Equal("ENG", again.Language);
            Assert.False(again.Music);
            // Sound was never changed, so its default of true must survive the round trip next to
            // the changed values.
            Assert.True(again.Sound);
            Assert.False(again.WindowMode);
            Assert.Equal("Jugador", again.DefaultUser);
            Assert.Equal("Data,Sound", again.AllowedTopLevel);
            Assert.Equal("3", again.LocalVersion);
            // Reads the raw file as well, confirming that the version sits under [UpdateState],
            // where the updater writes it.
            Assert.Equal("3", IniFile.Load(again.ConfigPath).Get("UpdateState", "LocalVersion", ""));
        }

        [Fact]
        public void MissingFileIsWrittenWithDefaults()
        {
            string root = TestUtil.NewFolder();

            LauncherConfig config = LauncherConfig.LoadOrCreate(root);

            Assert.True(File.Exists(config.ConfigPath));
            Assert.Equal("main.exe", config.MainExe);
            Assert.True(config.RequireDataFolder);
            Assert.Equal("0", config.LocalVersion);
            Assert.Contains("LauncherUpdater.exe", config.ProtectedPaths);
        }
    }
}
