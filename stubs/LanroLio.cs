// Stand-in for the game client (LanroLio.exe). start.sh builds it and the sample site serves it as
// one of the game files. It does what the launcher relies on a client doing: it reads its realm
// list, logs in through whatever address that names (the launcher's relay), writes what came back
// to LanroLio-client.log in its folder, and stays open until it is closed. On its first login it
// writes the character's AddOns.txt, as the real client does.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class Client
{
    static string dir = AppDomain.CurrentDomain.BaseDirectory;

    static void Log(string line)
    {
        File.AppendAllText(Path.Combine(dir, "LanroLio-client.log"), DateTime.Now.ToString("HH:mm:ss ") + line + "\n");
    }

    static void Main()
    {
        string realmlist = null;
        foreach (string loc in Directory.GetDirectories(Path.Combine(dir, "Data")))
            if (File.Exists(Path.Combine(loc, "realmlist.wtf"))) { realmlist = Path.Combine(loc, "realmlist.wtf"); break; }
        if (realmlist == null) { Log("no realmlist.wtf"); return; }
        string[] words = File.ReadAllText(realmlist).Trim().Split(' ');
        string host = words[words.Length - 1];
        Log("realmlist " + host);

        string realm = "Realm";
        string cfg = Path.Combine(Path.Combine(dir, "WTF"), "Config.wtf");
        if (File.Exists(cfg))
            foreach (string line in File.ReadAllLines(cfg))
                if (line.StartsWith("SET realmName ")) realm = line.Substring(14).Trim('"');
        WriteAddOns(realm);

        foreach (int port in new[] { 3724, 8085 })
        {
            try
            {
                using (var c = new TcpClient(host, port))
                {
                    var s = c.GetStream();
                    byte[] hello = Encoding.ASCII.GetBytes("HELLO " + realm + " port " + port + "\n");
                    s.Write(hello, 0, hello.Length);
                    s.ReadTimeout = 5000;
                    var got = new StringBuilder();
                    int b;
                    while ((b = s.ReadByte()) >= 0 && b != '\n') got.Append((char)b);
                    Log(host + ":" + port + " answered: " + got);
                }
            }
            catch (Exception e) { Log(host + ":" + port + " failed: " + e.Message); }
        }
        Thread.Sleep(Timeout.Infinite);
    }

    // WTF/Account/<account>/<realm>/<character>/AddOns.txt, every installed add-on enabled.
    static void WriteAddOns(string realm)
    {
        string charDir = Path.Combine(Path.Combine(Path.Combine(Path.Combine(dir, "WTF"), "Account"), "PLAYER"), Path.Combine(realm, "Hero"));
        string file = Path.Combine(charDir, "AddOns.txt");
        string addOns = Path.Combine(Path.Combine(dir, "Interface"), "AddOns");
        if (File.Exists(file) || !Directory.Exists(addOns)) return;
        Directory.CreateDirectory(charDir);
        var sb = new StringBuilder();
        foreach (string a in Directory.GetDirectories(addOns)) sb.Append(Path.GetFileName(a)).Append(": enabled\r\n");
        File.WriteAllText(file, sb.ToString());
        Log("first login: wrote " + file);
    }
}
