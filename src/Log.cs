/*
 * Appends timestamped lines to launcher.log under the user's local application data. A lock
 * serializes the writers, and any I/O failure is swallowed so logging never throws to callers.
 */
using System;
using System.IO;

namespace LanroLio
{
    static class Log
    {
        // appended from several worker threads; serialize the writes or lines corrupt
        static readonly object Gate = new object();
        public static readonly string File_ = Path.Combine(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanroLio"), "launcher.log");

        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(File_));
                    // Once the file passes about 2 MB it is deleted and started fresh, so all
                    // older lines are lost.
                    if (File.Exists(File_) && new FileInfo(File_).Length > 2000000) File.Delete(File_);
                    File.AppendAllText(File_, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + "\r\n");
                }
            }
            catch { }
        }
    }
}
