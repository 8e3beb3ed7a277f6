/*
 * Holds the launcher's paths and settings and moves them to and from Launcher\launcher_config.ini
 * under the client root. LoadOrCreate derives the three paths from the root and reads each key
 * with a fallback default. If the file did not exist, it then writes it once, so a fresh client
 * gets a full file of defaults. Save loads the existing file and sets every managed key on it
 * before writing it back. The URL helpers only append a name to BaseUpdateUrl or
 * LauncherAssetsUrl, so those values need a trailing slash.
 */
using System.IO;

namespace TalbeDor
{
    public class LauncherConfig
    {
        public string LauncherPath;
        public string ConfigPath;
        public string AssetsPath;

        public string BaseUpdateUrl;
        public string LauncherAssetsUrl;
        public string MainExe;
        public bool RequireDataFolder;
        public string LocalVersion;

        // Campos (no propiedades) porque MainForm los combina con security_policy.ini por ref.
        public string AllowedTopLevel;
        public string AllowedRootFiles;
        public string ProtectedPaths;

        public string Resolution;
        public string Language;
        public bool WindowMode;
        public bool Music;
        public bool Sound;
        public string DefaultUser;

        public string WebUrl;
        public string DiscordUrl;
        public string RankingUrl;
        public string ShopUrl;

        public static LauncherConfig LoadOrCreate(string rootPath)
        {
            LauncherConfig c = new LauncherConfig();
            c.LauncherPath = Path.Combine(rootPath, "Launcher");
            c.ConfigPath = Path.Combine(c.LauncherPath, "launcher_config.ini");
            c.AssetsPath = Path.Combine(c.LauncherPath, "Assets");

            IniFile ini = IniFile.Load(c.ConfigPath);
            c.BaseUpdateUrl = ini.Get("Launcher", "BaseUpdateUrl", "http://127.0.0.1:8000/");
            c.LauncherAssetsUrl = ini.Get("Launcher", "LauncherAssetsUrl", c.BaseUpdateUrl + "launcher/");
            c.MainExe = ini.Get("Launcher", "MainExe", "main.exe");
            c.RequireDataFolder = ini.GetBool("Launcher", "RequireDataFolder", true);
            // LauncherUpdater.exe escribe esta misma clave tras una autoactualizacion.
            c.LocalVersion = ini.Get("UpdateState", "LocalVersion", "0");

            c.AllowedTopLevel = ini.Get("Security", "AllowedTopLevel", "Data");
            c.AllowedRootFiles = ini.Get("Security", "AllowedRootFiles", "main.exe");
            // UpdatePackageApplier matches these comma-separated entries against a whole path or a
            // folder prefix. With these defaults, a game package cannot overwrite the Launcher
            // folder or either executable.
            c.ProtectedPaths = ini.Get("Security", "ProtectedPaths", "Launcher,LauncherSolvorio.exe,LauncherUpdater.exe");

            c.Resolution = ini.Get("Client", "Resolution", "1024x768");
            c.Language = ini.Get("Client", "Language", "SPN");
            c.WindowMode = ini.GetBool("Client", "WindowMode", true);
            c.Music = ini.GetBool("Client", "Music", true);
            c.Sound = ini.GetBool("Client", "Sound", true);
            c.DefaultUser = ini.Get("Client", "DefaultUser", "NombreUsuario");

            c.WebUrl = ini.Get("Links", "WebUrl", "");
            c.DiscordUrl = ini.Get("Links", "DiscordUrl", "");
            c.RankingUrl = ini.Get("Links", "RankingUrl", "");
            c.ShopUrl = ini.Get("Links", "ShopUrl", "");

            // Only a missing file is created here; an existing file is not rewritten on load, even
            // when some of its keys were absent and took defaults.
            if (!File.Exists(c.ConfigPath))
                c.Save();

            return c;
        }

        public string LatestUrl()
        {
            return BaseUpdateUrl + "latest.ini";
        }

        public string UpdateZipUrl(string file)
        {
            return BaseUpdateUrl + file;
        }

        public string AssetUrl(string name)
        {
            return LauncherAssetsUrl + name;
        }

        /// <summary>
        /// Save writes every field, not just the version, so any other changes made on this
        /// instance are persisted by the same call.
        /// </summary>
        public void SaveLocalVersion(string version)
        {
            LocalVersion = version;
            Save();
        }

        public void Save()
        {
            // The folder is created first so that saving works on a fresh root where LoadOrCreate
            // found no file.
            if (!Directory.Exists(LauncherPath))
                Directory.CreateDirectory(LauncherPath);

            IniFile ini = IniFile.Load(ConfigPath);
            ini.Set("Launcher", "BaseUpdateUrl", BaseUpdateUrl);
            ini.Set("Launcher", "LauncherAssetsUrl", LauncherAssetsUrl);
            ini.Set("Launcher", "MainExe", MainExe);
            // Booleans are stored as 1 or 0, which GetBool reads back on the next load.
            ini.Set("Launcher", "RequireDataFolder", RequireDataFolder ? "1" : "0");
            ini.Set("UpdateState", "LocalVersion", LocalVersion);

            ini.Set("Security", "AllowedTopLevel", AllowedTopLevel);
            ini.Set("Security", "AllowedRootFiles", AllowedRootFiles);
            ini.Set("Security", "ProtectedPaths", ProtectedPaths);

            ini.Set("Client", "Resolution", Resolution);
            ini.Set("Client", "Language", Language);
            ini.Set("Client", "WindowMode", WindowMode ? "1" : "0");
            ini.Set("Client", "Music", Music ? "1" : "0");
            ini.Set("Client", "Sound", Sound ? "1" : "0");
            ini.Set("Client", "DefaultUser", DefaultUser);

            ini.Set("Links", "WebUrl", WebUrl);
            ini.Set("Links", "DiscordUrl", DiscordUrl);
            ini.Set("Links", "RankingUrl", RankingUrl);
            ini.Set("Links", "ShopUrl", ShopUrl);
            ini.Save(ConfigPath);
        }
    }
}
