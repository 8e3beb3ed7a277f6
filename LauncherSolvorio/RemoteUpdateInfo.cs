/*
 * Describes one package listed in the remote latest.ini and selects which packages still need
 * installing. Any Type other than "Launcher", including the default "Game", counts as a game
 * package. Versions are compared part by part as numbers, and a missing part counts as 0, so "2"
 * equals "2.0".
 */
using System;
using System.Collections.Generic;

namespace TalbeDor
{
    public class RemoteUpdateInfo
    {
        public string Version;
        public string Type;
        public string File;
        public string Sha256;
        public bool Required;

        public bool IsLauncherPackage
        {
            get { return string.Equals(Type, "Launcher", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsGamePackage
        {
            get { return !IsLauncherPackage; }
        }

        /// <summary>
        /// Lee latest.ini ([Packages] Count=N, luego [Package1]..[PackageN]) y devuelve los
        /// paquetes mas nuevos que localVersion, del mas antiguo al mas nuevo.
        /// </summary>
        public static List<RemoteUpdateInfo> LoadPendingPackages(string latestPath, string localVersion)
        {
            IniFile ini = IniFile.Load(latestPath);
            List<RemoteUpdateInfo> pending = new List<RemoteUpdateInfo>();
            // A missing or zero Count yields an empty list, and sections numbered past Count are
            // ignored.
            int count = ini.GetInt("Packages", "Count", 0);

            for (int i = 1; i <= count; i++)
            {
                string section = "Package" + i;
                RemoteUpdateInfo info = new RemoteUpdateInfo();
                info.Version = ini.Get(section, "Version", "0");
                info.Type = ini.Get(section, "Type", "Game");
                info.File = ini.Get(section, "File", "");
                info.Sha256 = ini.Get(section, "Sha256", "");
                info.Required = ini.GetBool(section, "Required", false);

                // Only strictly newer versions pass: with local "1.2", package "1.2" is dropped
                // and "1.9" is kept.
                if (CompareVersions(info.Version, localVersion) > 0)
                    pending.Add(info);
            }

            // Sorting uses the same numeric comparison, so packages listed as 1.10 then 1.9 come
            // back as 1.9 then 1.10.
            pending.Sort(delegate (RemoteUpdateInfo a, RemoteUpdateInfo b) { return CompareVersions(a.Version, b.Version); });
            return pending;
        }

        /// <summary>
        /// Compara versiones como numeros separados por puntos: "1.10" es mas nueva que "1.9".
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            string[] pa = (a ?? "").Trim().Split('.');
            string[] pb = (b ?? "").Trim().Split('.');
            int length = Math.Max(pa.Length, pb.Length);

            for (int i = 0; i < length; i++)
            {
                long va = 0;
                long vb = 0;
                // A part that is not a number fails TryParse and stays 0, so "beta" compares equal
                // to "0"; the shorter version is padded with zeros.
                if (i < pa.Length) long.TryParse(pa[i], out va);
                if (i < pb.Length) long.TryParse(pb[i], out vb);
                if (va != vb)
                    return va < vb ? -1 : 1;
            }

            return 0;
        }
    }
}
