/*
 * Entry point. It enables TLS 1.1 and 1.2 and allows up to 16 concurrent connections per host
 * before any request is made. It then installs a handler that logs and shows unhandled exceptions,
 * and runs the main form with the command-line arguments.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace LanroLio
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.DefaultConnectionLimit = 16;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The handler only reports. The process still ends after an unhandled exception.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Log.Write("FATAL " + e.ExceptionObject);
                MessageBox.Show("The launcher hit an unexpected error:\r\n\r\n" + e.ExceptionObject,
                                "LanroLio Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Application.Run(new MainForm(args));
        }
    }
}
