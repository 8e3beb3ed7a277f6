// Stand-in for the game client's main.exe (the real game is not part of this project).
// It reads the settings the launcher wrote to HKCU\Software\Webzen\Mu\Config, appends them
// with the time to main_started.log beside itself, and exits.
using System;
using System.IO;
using Microsoft.Win32;

namespace TalbeDor.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " main.exe iniciado";
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Webzen\Mu\Config"))
            {
                foreach (string name in new string[] { "ID", "LangSelection", "Resolution", "WindowMode", "MusicOnOff", "SoundOnOff" })
                    line += " " + name + "=" + (key == null ? "" : Convert.ToString(key.GetValue(name)));
            }

            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "main_started.log"), line + Environment.NewLine);
        }
    }
}
