/*
 * Starts the launcher's Windows Forms window after storing the command-line arguments and hooking
 * a handler that appends each unhandled exception, with a timestamp, to a crash log in the user's
 * roaming application data.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace TalbeDor
{
    public static class Program
    {
        public static string[] AppArgs;

        [STAThread]
        public static void Main(string[] args)
        {
            // A null array becomes empty, so readers of AppArgs need no null check.
            AppArgs = args ?? new string[0];
            AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs e)
            {
                // Any failure while writing the log is swallowed, so the handler itself cannot
                // throw.
                try
                {
                    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Software\CyviTix26");
                    Directory.CreateDirectory(root);
                    File.AppendAllText(Path.Combine(root, "launcher_crash.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + e.ExceptionObject + Environment.NewLine);
                }
                catch { }
            };

            Application.EnableVisualStyles();
            // This must run before any window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
