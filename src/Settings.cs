/*
 * Holds launcher settings in static fields and loads them from two sources in order: launcher.ini
 * beside the executable, then launcher.json under local application data. The ini wins for the
 * install directory, because the JSON value is applied only while InstallDir is still empty. Any
 * load error is logged and leaves the values read so far in place. Afterwards the server URL
 * always ends with a slash. Save writes the JSON file back; Connections is not among its keys.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanroLio
{
    static class Settings
    {
        static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanroLio");
        static readonly string File_ = Path.Combine(Dir, "launcher.json");

        public static string ServerUrl = BuildInfo.ServerUrl;   // launcher.ini overrides at runtime
        public static string InstallDir = "";
        public static bool CloseOnPlay = true;
        public static string InputMode = "";
        public static string InputStamp = "";
        public static string WoWpadXSettingsFixed = "";
        public static int Connections = 4;

        public static void Load()
        {
            try
            {
                string lini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.ini");
                if (File.Exists(lini))
                {
                    foreach (string line in File.ReadAllLines(lini))
                    {
                        string l = line.Trim();
                        int eq = l.IndexOf('=');
                        // Comment lines and lines without '=' are skipped. Keys are
                        // case-insensitive, and only the first '=' splits the line, so a value
                        // such as a URL with a query string keeps its own '=' signs.
                        if (l.StartsWith("#") || l.StartsWith(";") || eq < 0) continue;
                        string k = l.Substring(0, eq).Trim().ToLowerInvariant();
                        string v = l.Substring(eq + 1).Trim();
                        if (k == "server" && v.Length > 0) ServerUrl = v;
                        if (k == "installdir" && v.Length > 0) InstallDir = v;
                        // Connections is clamped to 1..8: "connections=20" gives 8 and "0" gives
                        // 1. A non-number leaves the default of 4.
                        int n; if (k == "connections" && int.TryParse(v, out n)) Connections = Math.Max(1, Math.Min(8, n));
                    }
                }
                if (File.Exists(File_))
                {
                    var o = Json.Parse(File.ReadAllText(File_)) as Dictionary<string, object>;
                    if (o != null)
                    {
                        if (o.ContainsKey("installDir") && InstallDir.Length == 0) InstallDir = Convert.ToString(o["installDir"]);
                        // A value that fails to convert throws into the catch below, so the keys
                        // after it keep their earlier values.
                        if (o.ContainsKey("closeOnPlay")) CloseOnPlay = Convert.ToBoolean(o["closeOnPlay"]);
                        if (o.ContainsKey("inputMode")) InputMode = Convert.ToString(o["inputMode"]) ?? "";
                        if (o.ContainsKey("inputStamp")) InputStamp = Convert.ToString(o["inputStamp"]) ?? "";
                        if (o.ContainsKey("wowpadxSettingsFixed")) WoWpadXSettingsFixed = Convert.ToString(o["wowpadxSettingsFixed"]) ?? "";
                    }
                }
            }
            catch (Exception ex) { Log.Write("settings load: " + ex.Message); }
            // This runs even after a load error, so concatenations such as ServerUrl +
            // "launcher/info.json" stay well formed.
            if (!ServerUrl.EndsWith("/")) ServerUrl += "/";
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var o = new Dictionary<string, object>();
                o["installDir"] = InstallDir; o["closeOnPlay"] = CloseOnPlay;
                o["server"] = ServerUrl; o["inputMode"] = InputMode;
                o["inputStamp"] = InputStamp; o["wowpadxSettingsFixed"] = WoWpadXSettingsFixed;
                // The whole file is overwritten each time with only these six keys.
                File.WriteAllText(File_, Json.Stringify(o));
            }
            catch (Exception ex) { Log.Write("settings save: " + ex.Message); }
        }
    }
}
