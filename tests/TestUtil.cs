/*
 * Helpers shared by the tests. They create fresh temporary folders, zips and text files to set up
 * a client, start built executables and read the launcher log. They also poll for a condition,
 * pick a free loopback port and serve a folder over HTTP as the update host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TalbeDor.Tests
{
    internal static class TestUtil
    {
        public static string NewFolder()
        {
            // A GUID-based name keeps parallel tests and reruns from sharing a folder.
            string path = Path.Combine(Path.GetTempPath(), "talbedor_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Writes a zip from pairs of entry name and text.</summary>
        public static string MakeZip(string path, params string[] entries)
        {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Arguments alternate between name and text, so the array needs an even length;
                // MakeZip(p, "a.txt", "hi") writes one entry.
                for (int i = 0; i < entries.Length; i += 2)
                {
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(entries[i]).Open()))
                        w.Write(entries[i + 1]);
                }
            }
            return path;
        }

        public static string BuiltFile(string name)
        {
            // Resolves the name against the test assembly's base directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        /// <summary>Starts a program of this build; under Mono a managed .exe runs through mono.</summary>
        public static Process StartExe(string exe, string arguments, string workingDirectory)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, arguments);
            // With shell execution off, the program starts directly in the given working directory
            // and returns a Process the test can kill.
            psi.UseShellExecute = false;
            psi.WorkingDirectory = workingDirectory;
            return Process.Start(psi);
        }

        public static string LogOf(string root)
        {
            string path = Path.Combine(root, "Launcher", "launcher.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (condition())
                    return true;
                Thread.Sleep(250);
            }
            // One last check after the deadline lets a condition that became true during the final
            // sleep still count.
            return condition();
        }

        public static int FreePort()
        {
            // Binding to port 0 makes the system pick a free port, which is read and then released
            // for the caller.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Serves the files of a folder on 127.0.0.1 until disposed: the update host.</summary>
        public static HttpListener Serve(string folder, int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(delegate ()
            {
                try
                {
                    // GetContext blocks until a request arrives. Disposing the listener makes it
                    // throw, and the empty catch turns that into the end of the thread.
                    while (listener.IsListening)
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        // The URL path maps to a file under the folder; for example,
                        // /launcher/logo.png maps to launcher/logo.png there. A missing file gets
                        // a 404.
                        string file = Path.Combine(folder, ctx.Request.Url.AbsolutePath.TrimStart('/'));
                        if (File.Exists(file))
                        {
                            byte[] body = File.ReadAllBytes(file);
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        else
                            ctx.Response.StatusCode = 404;
                        ctx.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        public static void WriteText(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, Encoding.UTF8);
        }
    }
}
