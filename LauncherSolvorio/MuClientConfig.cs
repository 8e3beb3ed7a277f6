/*
 * Writes the chosen client settings into the game client's registry key under HKEY_CURRENT_USER,
 * where the client reads them at start. The written values are reported through the optional Log
 * callback.
 */
using System;
using Microsoft.Win32;

namespace TalbeDor
{
    public class MuClientConfig
    {
        private const string RegistryPath = @"Software\Webzen\Mu\Config";

        // Mismo orden que la lista de resolucion del launcher: el cliente lee la posicion.
        private static readonly string[] Resolutions = new string[] { "800x600", "1024x768", "1280x720", "1366x768", "1600x900", "1920x1080" };

        public Action<string> Log;

        public void Save(string rootPath, string mainExe, string resolution, string language, bool music, bool sound, bool windowMode, string user)
        {
            // An unknown or null resolution falls back to index 1, "1024x768", which is also
            // LauncherConfig's default. For example, "1366x768" gives 3.
            int resolutionIndex = Array.IndexOf(Resolutions, resolution);
            if (resolutionIndex < 0)
                resolutionIndex = 1;

            // CreateSubKey opens the key or creates it, so the first run on a machine works even
            // if the client never made it.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                key.SetValue("ID", user ?? "", RegistryValueKind.String);
                key.SetValue("LangSelection", language ?? "", RegistryValueKind.String);
                key.SetValue("Resolution", resolutionIndex, RegistryValueKind.DWord);
                key.SetValue("WindowMode", windowMode ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("MusicOnOff", music ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("SoundOnOff", sound ? 1 : 0, RegistryValueKind.DWord);
                key.Flush();
            }

            if (Log != null)
                Log("Regedit HKCU\\" + RegistryPath + " para " + mainExe + ": ID=" + user + ", LangSelection=" + language + ", Resolution=" + resolutionIndex + ", WindowMode=" + (windowMode ? "1" : "0") + ", MusicOnOff=" + (music ? "1" : "0") + ", SoundOnOff=" + (sound ? "1" : "0"));
        }
    }
}
