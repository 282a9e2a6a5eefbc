// Stand-in for WoWpadX, the controller helper the launcher downloads (it cannot be here: no
// internet, and its checksum is pinned). Built and put where the launcher looks for it (see the
// README), it does what the launcher relies on: started with "-m -k" it reads its settings.json and
// stays running; started with "--stop" it ends the running copy. It records both in WoWpadX.log.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class WoWpadX
{
    static string dir = AppDomain.CurrentDomain.BaseDirectory;

    static void Log(string line)
    {
        File.AppendAllText(Path.Combine(dir, "WoWpadX.log"), DateTime.Now.ToString("HH:mm:ss ") + line + "\n");
    }

    static void Main(string[] args)
    {
        string pidFile = Path.Combine(dir, "WoWpadX.pid");
        if (Array.IndexOf(args, "--stop") >= 0)
        {
            try { Process.GetProcessById(int.Parse(File.ReadAllText(pidFile))).Kill(); Log("stopped"); }
            catch (Exception e) { Log("stop: nothing running (" + e.Message + ")"); }
            File.Delete(pidFile);
            return;
        }
        string settings = Path.Combine(dir, "settings.json");
        Log("started " + string.Join(" ", args) + ", settings.json " +
            (File.Exists(settings) ? File.ReadAllText(settings).Split(':').Length - 1 + " keys" : "missing"));
        File.WriteAllText(pidFile, Process.GetCurrentProcess().Id.ToString());
        Thread.Sleep(Timeout.Infinite);
    }
}
