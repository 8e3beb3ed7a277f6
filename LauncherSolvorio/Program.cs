using System;
using System.Windows.Forms;

namespace TalbeDor
{
    public static class Program
    {
        public static string[] AppArgs;

        [STAThread]
        public static void Main(string[] args)
        {
            AppArgs = args ?? new string[0];
            AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs e)
            {
                try
                {
                    string root = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"Software\CyviTix26");
                    System.IO.Directory.CreateDirectory(root);
                    System.IO.File.AppendAllText(System.IO.Path.Combine(root, "launcher_crash.log"), System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + e.ExceptionObject + System.Environment.NewLine);
                }
                catch { }
            };

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
