/*
 * Installs a game update zip into the client folder. Each entry is resolved against the root and
 * checked against LauncherConfig's allowed and protected lists, and any failure throws. The staged
 * copies in Launcher\_UpdateTemp are then copied over the client, with a Log and a Progress report
 * for each file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace TalbeDor
{
    public class UpdatePackageApplier
    {
        private readonly string _rootPath;
        private readonly LauncherConfig _config;

        public event Action<string> Log;
        public event Action<int, string> Progress;

        public UpdatePackageApplier(string rootPath, LauncherConfig config)
        {
            _rootPath = rootPath;
            _config = config;
        }

        public void Apply(string zipPath)
        {
            string temp = Path.Combine(_config.LauncherPath, "_UpdateTemp");
            if (Directory.Exists(temp))
                Directory.Delete(temp, true);
            Directory.CreateDirectory(temp);

            string root = Path.GetFullPath(_rootPath);
            // The trailing separator makes the prefix test match whole folder names. Without it, a
            // root of C:\Client would also accept C:\ClientOther\x.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;

            // Se extrae y valida todo el paquete antes de tocar la carpeta del cliente.
            List<string> files = new List<string>();
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // An entry with an empty Name is a directory entry and is skipped; folders are
                    // created as their files are placed.
                    if (entry.Name.Length == 0)
                        continue;

                    // GetFullPath resolves ".." segments, so an entry such as ../x.dll resolves
                    // outside the root and is rejected.
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Ruta fuera de la carpeta del cliente en el paquete: " + entry.FullName);

                    string relative = target.Substring(root.Length);
                    // The path is passed with forward slashes because ValidateAllowedPath splits
                    // and compares on "/".
                    ValidateAllowedPath(relative.Replace(Path.DirectorySeparatorChar, '/'), entry.FullName);

                    string tempFile = Path.Combine(temp, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(tempFile));
                    entry.ExtractToFile(tempFile, true);
                    files.Add(relative);
                }
            }

            for (int i = 0; i < files.Count; i++)
            {
                string target = Path.Combine(root, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(target));

                // File.Copy cannot overwrite a read-only file, so that attribute is cleared first.
                if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(target, FileAttributes.Normal);

                File.Copy(Path.Combine(temp, files[i]), target, true);

                if (Log != null)
                    Log("Archivo actualizado: " + files[i]);
                if (Progress != null)
                    Progress((i + 1) * 100 / files.Count, files[i]);
            }
        }

        private void ValidateAllowedPath(string relative, string name)
        {
            string[] parts = relative.Split('/');
            // A one-part path is a file in the client root and must appear in AllowedRootFiles. A
            // deeper path is judged by its first folder against AllowedTopLevel, so Data/x.bmp
            // passes with the default "Data".
            string allowed = parts.Length == 1 ? _config.AllowedRootFiles : _config.AllowedTopLevel;
            if (!ContainsIgnoreCase(allowed, parts[0]))
                throw new Exception("Archivo no permitido en el paquete: " + name);

            foreach (string item in (_config.ProtectedPaths ?? "").Split(','))
            {
                string p = item.Trim().Replace('\\', '/').Trim('/');
                if (p.Length == 0)
                    continue;

                // A protected entry matches the path itself or anything beneath it as a folder.
                // "Launcher" blocks Launcher/a.png but not LauncherX.txt.
                if (relative.Equals(p, StringComparison.OrdinalIgnoreCase) || relative.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Ruta protegida en el paquete: " + name);
            }
        }

        private bool ContainsIgnoreCase(string csv, string value)
        {
            foreach (string v in (csv ?? "").Split(','))
                if (string.Equals(v.Trim(), value, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
