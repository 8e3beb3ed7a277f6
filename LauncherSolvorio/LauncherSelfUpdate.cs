using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace TalbeDor
{
    public class LauncherSelfUpdate
    {
        private readonly string _rootPath;
        private readonly LauncherConfig _config;

        public event Action<string> Log;

        public LauncherSelfUpdate(string rootPath, LauncherConfig config)
        {
            _rootPath = rootPath;
            _config = config;
        }

        /// <summary>
        /// Deja el paquete en Launcher\_SelfUpdate, firma request.ini y arranca LauncherUpdater.exe,
        /// que espera a que este launcher se cierre para reemplazar sus archivos.
        /// </summary>
        public void StageAndLaunchHelper(string zipPath, RemoteUpdateInfo info)
        {
            string helperExe = Path.Combine(_rootPath, "LauncherUpdater.exe");
            if (!File.Exists(helperExe))
                throw new Exception("No se encontro LauncherUpdater.exe en la carpeta del cliente.");

            string selfUpdateDir = Path.Combine(_config.LauncherPath, "_SelfUpdate");
            if (Directory.Exists(selfUpdateDir))
                Directory.Delete(selfUpdateDir, true);

            string stagePath = Path.Combine(selfUpdateDir, "Stage");
            ZipFile.ExtractToDirectory(zipPath, stagePath);
            if (Log != null)
                Log("Paquete del launcher preparado en: " + stagePath);

            // Ruta completa: el token firma LauncherExe resuelto con el directorio actual, y el de
            // LauncherUpdater.exe es la raiz aunque este launcher se haya iniciado desde otro.
            SelfUpdateRequest request = SelfUpdateRequest.Create(_rootPath, stagePath, Path.Combine(_rootPath, "LauncherSolvorio.exe"), info.Version);
            string requestPath = Path.Combine(selfUpdateDir, "request.ini");
            request.Save(requestPath);

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = helperExe;
            psi.Arguments = "\"" + requestPath + "\"";
            psi.WorkingDirectory = _rootPath;
            Process.Start(psi);
            if (Log != null)
                Log("LauncherUpdater.exe iniciado con: " + requestPath);
        }
    }
}
