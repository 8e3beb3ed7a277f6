/*
 * Applies a signed self-update to the launcher: it reads a request INI named by the first
 * argument, checks its HMAC token and where the file sits, waits for the launcher process that
 * wrote it to exit, copies allowed files from a staging folder over the install root, records the
 * new version and starts the launcher again. SelfUpdateRequest carries the request, and
 * LauncherAuth signs and checks it with a per-user key, so the launcher and this helper must run
 * as the same user. IniFile does all INI reading and writing. Any exception stops the run, goes to
 * a log and is shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace TalbeDor
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // Started with no arguments, the helper exits silently and touches nothing.
                if (args == null || args.Length == 0)
                {
                    return;
                }

                string requestPath = args[0];
                SelfUpdateRequest request = SelfUpdateRequest.Load(requestPath);

                // The token is checked and the request location validated before the wait or any
                // copy, so a rejected request leaves the install unchanged.
                if (!request.Verify())
                {
                    throw new Exception("Token interno invalido. Se cancela autoactualizacion del launcher.");
                }

                ValidateRequestLocation(requestPath, request);

                // Esperar a que termine el launcher padre.
                WaitParentExit(request.ParentPid);

                // Aplicar staging del launcher.
                ApplySelfUpdate(request);

                // Relanzar launcher nuevo.
                Relaunch(request);
            }
            catch (Exception ex)
            {
                try
                {
                    // This log sits beside the helper's own executable, not under RootPath,
                    // because the failure may have happened before the request was read.
                    string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher", "launcher.log");
                    string dir = Path.GetDirectoryName(logPath);

                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    File.AppendAllText(
                        logPath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - LAUNCHERUPDATER ERROR: " + ex.ToString() + Environment.NewLine
                    );
                }
                catch
                {
                }

                MessageBox.Show(
                    "No se pudo autoactualizar el launcher. Revisa Launcher\\launcher.log",
                    "LauncherUpdater",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        private static void ValidateRequestLocation(string requestPath, SelfUpdateRequest request)
        {
            // With RootPath C:\Game, only request files under C:\Game\Launcher\_SelfUpdate\ pass.
            string root = Path.GetFullPath(request.RootPath);
            string allowed = Path.Combine(root, "Launcher", "_SelfUpdate");
            string fullRequest = Path.GetFullPath(requestPath);
            string fullAllowed = Path.GetFullPath(allowed);

            // The trailing separator stops a sibling folder such as _SelfUpdateX from passing the
            // prefix test.
            if (!fullAllowed.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullAllowed += Path.DirectorySeparatorChar;
            }

            if (!fullRequest.StartsWith(fullAllowed, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("request.ini fuera de Launcher\\_SelfUpdate.");
            }

            // main.exe in the root is required, so a request whose RootPath points somewhere else
            // is refused.
            if (!File.Exists(Path.Combine(root, "main.exe")))
            {
                throw new Exception("Raiz invalida para autoactualizacion: no se encontro main.exe.");
            }
        }

        private static void WaitParentExit(int parentPid)
        {
            // A ParentPid of 0, which is what Load gives when the key is missing or not a number,
            // skips the wait.
            if (parentPid <= 0)
            {
                return;
            }

            try
            {
                // GetProcessById throws when the process has already exited. The empty catch
                // treats that as done waiting.
                Process parent = Process.GetProcessById(parentPid);
                // This waits at most 30 s, then continues even if the parent is still running.
                // HasExited is polled: under Mono, WaitForExit returns at once for a process that
                // is not a child of this one.
                Stopwatch waited = Stopwatch.StartNew();
                while (!parent.HasExited && waited.ElapsedMilliseconds < 30000)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch
            {
            }
        }

        private static void ApplySelfUpdate(SelfUpdateRequest request)
        {
            string root = Path.GetFullPath(request.RootPath);
            string stage = Path.GetFullPath(request.StagePath);

            Log(root, "Aplicando autoactualizacion desde: " + stage);

            if (!Directory.Exists(stage))
            {
                throw new Exception("No existe staging de autoactualizacion: " + stage);
            }

            // The search is recursive, so nested files under the staging folder are copied with
            // their relative paths kept.
            string[] files = Directory.GetFiles(stage, "*", SearchOption.AllDirectories);

            foreach (string sourceFile in files)
            {
                string relative = GetRelativePath(stage, sourceFile);

                // Each file is checked against the allow list and then against the root before it
                // is copied. The first rejected file throws, which stops the loop and leaves files
                // copied before it in place.
                ValidateAllowedSelfUpdatePath(relative);

                string target = SafeCombine(root, relative);
                string parent = Path.GetDirectoryName(target);

                if (!Directory.Exists(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                if (File.Exists(target))
                {
                    // Clearing attributes first lets the overwrite succeed on a read-only target.
                    File.SetAttributes(target, FileAttributes.Normal);
                }

                Log(root, "SelfUpdate copiando: " + relative);
                File.Copy(sourceFile, target, true);
            }

            // The version is written only after every file has copied. The fixed _SelfUpdate
            // folder under the root is deleted, whatever StagePath names.
            UpdateLocalVersion(root, request.PackageVersion);
            TryDeleteDirectory(Path.Combine(root, "Launcher", "_SelfUpdate"));
        }

        private static void Relaunch(SelfUpdateRequest request)
        {
            // If LauncherExe is an absolute path, Path.Combine returns it unchanged and the root
            // is ignored.
            string launcherExe = Path.Combine(request.RootPath, request.LauncherExe);

            if (!File.Exists(launcherExe))
            {
                launcherExe = Path.Combine(request.RootPath, "LauncherSolvorio.exe");
            }

            // When neither executable exists, nothing is started and no error is raised.
            if (File.Exists(launcherExe))
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = launcherExe;
                psi.WorkingDirectory = request.RootPath;
                Process.Start(psi);
            }
        }

        private static void ValidateAllowedSelfUpdatePath(string relative)
        {
            // Forward slashes are changed to backslashes so the prefix tests below match either
            // form.
            string v = relative.Replace('/', '\\');

            // Solo archivos propios del launcher.
            if (v.Equals("LauncherSolvorio.exe", StringComparison.OrdinalIgnoreCase) ||
                v.Equals("LauncherSolvorio.exe.config", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Anything under Launcher\Assets\, at any depth and of any type, is allowed.
            if (v.StartsWith("Launcher\\Assets\\", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A .dll anywhere under Launcher\ passes, for example Launcher\Lib\x.dll. Files such
            // as main.exe at the root throw.
            if (v.StartsWith("Launcher\\", StringComparison.OrdinalIgnoreCase) &&
                v.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            throw new Exception("Archivo no permitido en self-update: " + relative);
        }

        private static void UpdateLocalVersion(string root, string version)
        {
            try
            {
                // A missing config yields an empty IniFile, so the file is created with just this
                // key. On an existing file, Save rewrites it without the comments and blank lines
                // that Load skipped.
                string cfgPath = Path.Combine(root, "Launcher", "launcher_config.ini");
                IniFile cfg = IniFile.Load(cfgPath);
                cfg.Set("UpdateState", "LocalVersion", version ?? "0");
                cfg.Save(cfgPath);
                Log(root, "LocalVersion actualizado por LauncherUpdater: " + version);
            }
            catch (Exception ex)
            {
                // Failure is only logged, so the relaunch still goes ahead.
                Log(root, "No se pudo actualizar LocalVersion desde helper: " + ex.Message);
            }
        }

        private static string SafeCombine(string root, string relative)
        {
            // GetFullPath resolves "..". With root C:\Game, "..\x.dll" becomes C:\x.dll, fails the
            // prefix test and throws. An absolute relative path replaces the root inside
            // Path.Combine and is caught the same way.
            string combined = Path.GetFullPath(Path.Combine(root, relative));
            string full = Path.GetFullPath(root);

            if (!full.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                full += Path.DirectorySeparatorChar;
            }

            if (!combined.StartsWith(full, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Ruta intenta salir de raiz en self-update: " + relative);
            }

            return combined;
        }

        private static string GetRelativePath(string basePath, string fullPath)
        {
            // Without the trailing separator, Uri treats the last folder as a file, and the result
            // would begin with the staging folder's own name.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            Uri baseUri = new Uri(basePath);
            Uri fileUri = new Uri(fullPath);
            // MakeRelativeUri escapes characters such as spaces (%20), and UnescapeDataString
            // restores them. With stage C:\S and file C:\S\Launcher\a.dll, the result is
            // Launcher\a.dll.
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fileUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    return;
                }

                // Read-only files would block the recursive delete, so their attributes are reset
                // first. Any failure leaves the folder in place.
                foreach (string f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(f, FileAttributes.Normal);
                }

                Directory.Delete(path, true);
            }
            catch
            {
            }
        }

        private static void Log(string root, string message)
        {
            try
            {
                // The Launcher folder is not created here. If it is missing, the line is lost
                // without error.
                string logPath = Path.Combine(root, "Launcher", "launcher.log");
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - " + message + Environment.NewLine);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Holds INI data as section, then key, then value, with section names and keys compared
    /// without regard to case.
    /// </summary>
    public class IniFile
    {
        private readonly Dictionary<string, Dictionary<string, string>> _data;

        public IniFile()
        {
            _data = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        }

        public static IniFile Load(string path)
        {
            IniFile ini = new IniFile();
            if (!File.Exists(path)) { return ini; }

            // Keys that come before any [section] header go into the section named "", which Save
            // writes without a header.
            string currentSection = "";
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0) { continue; }
                if (line.StartsWith(";") || line.StartsWith("#")) { continue; }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    ini.EnsureSection(currentSection);
                    continue;
                }

                int pos = line.IndexOf('=');
                // Lines with no '=', or with '=' as the first character, are skipped.
                if (pos <= 0) { continue; }

                string key = line.Substring(0, pos).Trim();
                // The split is at the first '=', so values may contain '='. A repeated key keeps
                // its last value.
                string val = line.Substring(pos + 1).Trim();
                ini.Set(currentSection, key, val);
            }

            return ini;
        }

        public string Get(string section, string key, string defaultValue)
        {
            Dictionary<string, string> sec;
            if (!_data.TryGetValue(section, out sec)) { return defaultValue; }
            string val;
            if (!sec.TryGetValue(key, out val)) { return defaultValue; }
            return val;
        }

        public int GetInt(string section, string key, int defaultValue)
        {
            int v;
            // The default goes through Get as text and is parsed back, so a missing key and an
            // unparsable value both return defaultValue.
            if (int.TryParse(Get(section, key, defaultValue.ToString()), out v)) { return v; }
            return defaultValue;
        }

        public bool GetBool(string section, string key, bool defaultValue)
        {
            string v = Get(section, key, defaultValue ? "1" : "0");
            // Only "1", "true" and "yes" count as true. Any other stored text, for example "on",
            // gives false even when defaultValue is true.
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        public void Set(string section, string key, string value)
        {
            EnsureSection(section);
            _data[section][key] = value;
        }

        public void Save(string path)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, string>> sec in _data)
            {
                if (sec.Key.Length > 0) { sb.AppendLine("[" + sec.Key + "]"); }
                foreach (KeyValuePair<string, string> kv in sec.Value)
                {
                    sb.AppendLine(kv.Key + "=" + kv.Value);
                }
                sb.AppendLine();
            }
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        private void EnsureSection(string section)
        {
            if (!_data.ContainsKey(section))
            {
                _data[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    public static class LauncherAuth
    {
        // The key is made at random on first use and kept in the user's profile, so no key ships
        // in the binary. The launcher signs and this helper verifies as the same user.
        private static byte[] InternalSecret()
        {
            // An existing key file is read as it stands, whatever its length. Only a missing file
            // makes a new 32-byte key.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyviTix26", "launcher.key");
            if (!File.Exists(path))
            {
                byte[] secret = new byte[32];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(secret);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, secret);
            }
            return File.ReadAllBytes(path);
        }

        public static string CreateToken(string payload)
        {
            using (HMACSHA256 hmac = new HMACSHA256(InternalSecret()))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload ?? ""));
                // The result is 64 lowercase hex characters. A null payload is hashed as an empty
                // string.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public static bool VerifyToken(string payload, string token)
        {
            // The stored token is trimmed and compared without regard to case. A null or empty
            // token never equals the 64-character hash.
            return string.Equals(CreateToken(payload), (token ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SelfUpdateRequest
    {
        /// <summary>
        /// These fields are all signed through ToPayload, except Token, which holds the signature.
        /// Changing any of them after Sign makes Verify fail.
        /// </summary>
        public string RootPath;
        public string StagePath;
        public string LauncherExe;
        public string PackageVersion;
        public int ParentPid;
        public string CreatedUtc;
        public string Token;

        public string ToPayload()
        {
            // Paths are normalized before joining with '|', so C:\Game\ and C:\Game sign the same.
            // PackageVersion and CreatedUtc are used as written.
            return Normalize(RootPath) + "|" +
                   Normalize(StagePath) + "|" +
                   Normalize(LauncherExe) + "|" +
                   PackageVersion + "|" +
                   ParentPid.ToString() + "|" +
                   CreatedUtc;
        }

        public void Sign()
        {
            Token = LauncherAuth.CreateToken(ToPayload());
        }

        public bool Verify()
        {
            return LauncherAuth.VerifyToken(ToPayload(), Token);
        }

        public void Save(string path)
        {
            IniFile ini = new IniFile();
            ini.Set("SelfUpdate", "RootPath", RootPath);
            ini.Set("SelfUpdate", "StagePath", StagePath);
            ini.Set("SelfUpdate", "LauncherExe", LauncherExe);
            ini.Set("SelfUpdate", "PackageVersion", PackageVersion);
            ini.Set("SelfUpdate", "ParentPid", ParentPid.ToString());
            ini.Set("SelfUpdate", "CreatedUtc", CreatedUtc);
            ini.Set("SelfUpdate", "Token", Token);
            ini.Save(path);
        }

        public static SelfUpdateRequest Load(string path)
        {
            IniFile ini = IniFile.Load(path);
            // Missing keys fall back to defaults: empty paths, a fixed launcher name, version "0"
            // and pid 0. A request with no Token then fails Verify.
            return new SelfUpdateRequest
            {
                RootPath = ini.Get("SelfUpdate", "RootPath", ""),
                StagePath = ini.Get("SelfUpdate", "StagePath", ""),
                LauncherExe = ini.Get("SelfUpdate", "LauncherExe", "LauncherSolvorio.exe"),
                PackageVersion = ini.Get("SelfUpdate", "PackageVersion", "0"),
                ParentPid = ToInt(ini.Get("SelfUpdate", "ParentPid", "0"), 0),
                CreatedUtc = ini.Get("SelfUpdate", "CreatedUtc", ""),
                Token = ini.Get("SelfUpdate", "Token", "")
            };
        }

        public static SelfUpdateRequest Create(string rootPath, string stagePath, string launcherExe, string packageVersion)
        {
            SelfUpdateRequest req = new SelfUpdateRequest();
            req.RootPath = Path.GetFullPath(rootPath);
            req.StagePath = Path.GetFullPath(stagePath);
            req.LauncherExe = launcherExe;
            req.PackageVersion = packageVersion;
            // The caller's own process id is recorded, so the helper waits for the process that
            // created the request.
            req.ParentPid = Process.GetCurrentProcess().Id;
            // The "o" format gives a round-trip ISO 8601 timestamp. Sign runs last, after every
            // signed field is set.
            req.CreatedUtc = DateTime.UtcNow.ToString("o");
            req.Sign();
            return req;
        }

        private static int ToInt(string value, int fallback)
        {
            int v;
            if (int.TryParse(value, out v)) { return v; }
            return fallback;
        }

        private static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            // The full path is taken and trailing backslashes are removed. Blank input gives ""
            // rather than letting GetFullPath throw.
            return Path.GetFullPath(path).TrimEnd('\\');
        }
    }
}
