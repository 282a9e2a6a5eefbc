/*
 * Prepares controller or keyboard play before the game starts. Apply writes the ConsolePort addon
 * state into each character's AddOns.txt and records handled files in a marker file in the game
 * folder. It also writes a small Lua saved-variables table per account holding the mode and a
 * stamp kept in Settings. EnsureWoWpadX downloads, verifies and unpacks the controller helper
 * under local application data, and WriteWoWpadXSettings merges its settings.json with the
 * launcher's defaults. StartWoWpadX refreshes those settings and launches the helper unless one is
 * already running, and StopWoWpadX acts only after a start from here; VcRuntimePresent and
 * InstallVcRuntime check for and install the x64 Visual C++ runtime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LanroLio
{
    /// <summary>
    /// Decides what the Play button puts on the screen: the game's
    /// ConsolePort addons and the WoWpadX helper for controller play, or
    /// nothing extra for mouse and keyboard.
    /// </summary>
    internal static class PlayControls
    {
        /// <summary>
        /// These mode strings are compared with Settings.InputMode and written as the mode value in
        /// the per-account Lua table.
        /// </summary>
        public const string Keyboard   = "keyboard";
        public const string Controller = "controller";

        public static bool IsController
        {
            get { return Settings.InputMode == Controller; }
        }

        /// <summary>
        /// Folder names under Interface\AddOns; Apply appends an entry for each one that is
        /// installed but not yet listed, and marks all of them as handled for every file it
        /// processes.
        /// </summary>
        public static readonly string[] ConsolePortAddons = new string[]
        {
            "ConsolePort", "ConsolePortAdvanced", "ConsolePortBar", "ConsolePortHelp",
            "ConsolePortKeyboard", "ConsolePortLoader", "ConsolePortUI_Loot", "ConsolePortUI_Menu"
        };
        public const string WoWpadXVersion = "1.0.0";
        const string WoWpadXUrl = "https://github.com/example-dev/" +
            "WoWpadX/releases/download/" + WoWpadXVersion + "/WoWpadX-" + WoWpadXVersion + "-x64.zip";
        /// <summary>
        /// Lowercase hex without dashes, the form EnsureWoWpadX produces before comparing.
        /// </summary>
        const string WoWpadXSha256 =
            "ebf85db0b3012d1c3f111f9a39ee429f7b70ecf26ab429ea05d1c01aa08fc8c1";

        /// <summary>
        /// Compared with Settings.WoWpadXSettingsFixed; while they differ, WriteWoWpadXSettings
        /// ignores the existing settings.json and writes it whole, then stores this value, so
        /// changing it forces one full rewrite per install.
        /// </summary>
        const string WoWpadXSettingsFix = "2";

        public static bool IsConsolePort(string addon)
        {
            // Case-insensitive prefix test, so any addon whose name starts with ConsolePort
            // counts, including ones not in ConsolePortAddons.
            return addon.StartsWith("ConsolePort", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns the ConsolePort addons on or off in every character's
        /// AddOns.txt and tells every account which mode is in use through a
        /// saved-variables file. A character file already handled is left
        /// alone unless forced.
        /// </summary>
        public static void Apply(string dir, bool on, bool force, Action<string> log)
        {
            // An empty or missing game folder, or one without WTF\Account, means there is nothing
            // to change and nothing is logged.
            if (dir.Length == 0 || !Directory.Exists(dir)) return;
            string account = Path.Combine(Path.Combine(dir, "WTF"), "Account");
            if (!Directory.Exists(account)) return;

            // Each marker line is a character's AddOns.txt path joined to an addon name with "|".
            // A missing or unreadable marker leaves the set empty, so every file is treated as
            // new.
            string initFile = Path.Combine(dir, ".lanrolio-addon-init");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(initFile))
                    foreach (string line in File.ReadAllLines(initFile))
                    {
                        string t = line.Trim();
                        if (t.Length > 0) seen.Add(t);
                    }
            }
            catch {}

            bool seenChanged = false;
            int changed = 0;
            string state = on ? "enabled" : "disabled";
            string[] files;
            try { files = Directory.GetFiles(account, "AddOns.txt", SearchOption.AllDirectories); }
            catch { files = new string[0]; }

            foreach (string file in files)
            {
                try
                {
                    // A file counts as handled once its "path|ConsolePort" entry exists; without
                    // force it is skipped even if its entries were edited since, so a choice made
                    // for that character stays in place.
                    if (!force && seen.Contains(file + "|ConsolePort")) continue;
                    List<string> lines = new List<string>(File.ReadAllLines(file));
                    HashSet<string> listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    bool dirty = false;
                    for (int i = 0; i < lines.Count; i++)
                    {
                        // Entries look like "Name: enabled"; the last colon splits name from
                        // state, and lines with no colon, or one at the very start, are passed
                        // over.
                        int colon = lines[i].LastIndexOf(':');
                        if (colon <= 0) continue;
                        string name = lines[i].Substring(0, colon).Trim();
                        if (!IsConsolePort(name)) continue;
                        listed.Add(name);
                        string want = name + ": " + state;
                        // Rewriting to the exact "Name: state" form also normalises spacing, so a
                        // line differing only in whitespace counts as dirty. Example:
                        // "ConsolePort:enabled" with on true becomes "ConsolePort: enabled".
                        if (lines[i].Trim() != want) { lines[i] = want; dirty = true; }
                    }
                    // Trailing blank lines are dropped so any appended entries follow the last
                    // existing one.
                    while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0)
                        lines.RemoveAt(lines.Count - 1);

                    string addOnsDir = Path.Combine(Path.Combine(dir, "Interface"), "AddOns");
                    foreach (string addon in ConsolePortAddons)
                    {
                        // Only addons installed in the game's Interface\AddOns folder and absent
                        // from this file are appended, with the same state.
                        if (!listed.Contains(addon) && Directory.Exists(Path.Combine(addOnsDir, addon)))
                        {
                            lines.Add(addon + ": " + state);
                            dirty = true;
                        }
                    }
                    // The file is marked handled whether or not it changed, so a later run without
                    // force leaves it alone.
                    foreach (string addon in ConsolePortAddons)
                    {
                        if (seen.Add(file + "|" + addon)) seenChanged = true;
                    }
                    if (dirty)
                    {
                        // Only changed files are written and counted; a failure for one file is
                        // logged and the loop moves on to the next.
                        File.WriteAllLines(file, lines.ToArray(), Encoding.ASCII);
                        changed++;
                    }
                }
                catch (Exception e) { log("controls: " + file + ": " + e.Message); }
            }
            try
            {
                // UTF-8, so a realm or character folder with accented letters reads back as the
                // same path.
                if (seenChanged)
                    File.WriteAllLines(initFile, new List<string>(seen).ToArray(), new UTF8Encoding(false));
            }
            catch {}

            // The stamp is renewed on every forced run and set once otherwise, so the Lua table
            // gets a new 14-digit UTC stamp only through a forced apply or on first use.
            if (force || Settings.InputStamp.Length == 0)
            {
                Settings.InputStamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                Settings.Save();
            }

            int told = 0;
            // Every folder under WTF\Account except one named SavedVariables is treated as an
            // account. This listing is outside the try, so an error here reaches the caller.
            foreach (string acc in Directory.GetDirectories(account))
            {
                if (Path.GetFileName(acc).Equals("SavedVariables", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    string savedDir = Path.Combine(acc, "SavedVariables");
                    Directory.CreateDirectory(savedDir);
                    // A Lua table holding the mode string and the stamp, with CRLF line endings;
                    // it is rewritten only when its text differs, yet every account reached counts
                    // toward told.
                    string lua = "\r\nLanroLio_ControlsDB = {\r\n\t[\"mode\"] = \"" +
                        (on ? Controller : Keyboard) + "\",\r\n\t[\"stamp\"] = \"" +
                        Settings.InputStamp + "\",\r\n}\r\n";
                    string luaFile = Path.Combine(savedDir, "LanroLio_Controls.lua");
                    if (!File.Exists(luaFile) || File.ReadAllText(luaFile) != lua)
                        File.WriteAllText(luaFile, lua, Encoding.ASCII);
                    told++;
                }
                catch (Exception e) { log("controls: savedvariables " + acc + ": " + e.Message); }
            }
            log("controls: " + (on ? Controller : "mouse & keyboard") + " - " + changed +
                " character file(s) changed, " + told + " account(s) told");
        }

        public static string WoWpadXDir
        {
            get
            {
                // The install root; the helper itself lives in its WoWpadX subfolder, which is
                // also where settings.json is read and written.
                return Path.Combine(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "LanroLio"), "wowpadx");
            }
        }

        public static string WoWpadXExe
        {
            get { return Path.Combine(Path.Combine(WoWpadXDir, "WoWpadX"), "WoWpadX.exe"); }
        }

        public static bool WoWpadXReady
        {
            // Only the executable's presence counts as installed; the archive hash is not checked
            // again.
            get { return File.Exists(WoWpadXExe); }
        }

        /// <summary>
        /// Downloads WoWpadX once, checks it against its pinned SHA-256 and
        /// unpacks it; an existing install only gets its settings refreshed.
        /// </summary>
        public static void EnsureWoWpadX(Action<string> log)
        {
            // An existing install is never downloaded again; only its settings are merged.
            if (WoWpadXReady) { WriteWoWpadXSettings(log); return; }
            Directory.CreateDirectory(WoWpadXDir);
            string zip = Path.Combine(WoWpadXDir, "WoWpadX.zip");

            // Network errors and timeouts, 30 seconds to connect and 60 per read or write, are not
            // caught here and reach the caller.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(WoWpadXUrl);
            req.UserAgent = Http.UserAgent;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.AllowAutoRedirect = true;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream src = resp.GetResponseStream())
            using (FileStream dst = File.Create(zip)) { src.CopyTo(dst); }

            string got;
            // The hash is turned into lowercase hex without dashes so it can be compared as a
            // plain string with the pinned constant.
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(zip))
                got = BitConverter.ToString(sha.ComputeHash(f))
                    .Replace("-", "").ToLowerInvariant();
            // On a mismatch the zip is deleted and nothing is unpacked.
            if (got != WoWpadXSha256)
            {
                try { File.Delete(zip); } catch {}
                throw new Exception("the WoWpadX download did not match its checksum - " +
                    "nothing was installed");
            }

            string extract = Path.Combine(WoWpadXDir, "unpack");
            // A leftover unpack folder is cleared first, since ExtractToDirectory throws when a
            // file it would create already exists.
            if (Directory.Exists(extract)) Directory.Delete(extract, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, extract);
            string inner = Path.Combine(extract, "WoWpadX");
            // The archive must hold a top-level WoWpadX folder containing WoWpadX.exe; that folder
            // then replaces any earlier install.
            if (!File.Exists(Path.Combine(inner, "WoWpadX.exe")))
                throw new Exception("the WoWpadX package has an unexpected layout");
            string dest = Path.Combine(WoWpadXDir, "WoWpadX");
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            Directory.Move(inner, dest);
            // Clean-up failures are ignored because the helper is already in place by this point.
            try { Directory.Delete(extract, true); File.Delete(zip); } catch {}

            WriteWoWpadXSettings(log);
            log("controls: WoWpadX " + WoWpadXVersion + " installed in " + dest);
        }

        /// <summary>
        /// The settings.json values this launcher gives WoWpadX.
        /// </summary>
        static Dictionary<string, object> WoWpadXDefaults()
        {
            // Values are int, bool, string or, for gameProcessNames, string[];
            // WriteWoWpadXSettings picks its merge rule from the type of each default.
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["disableDonationButton"] = false;
            d["runInBackground"] = true;
            d["autoUpdate"] = false;
            d["settingsVersion"] = "0.0.0.0";
            d["exportBindings"] = true;
            d["modifierStyle"] = 0;
            d["customBindings"] = false;
            d["walkThreshold"] = 70;
            d["hideAtStartup"] = true;
            d["triggerThresholdLeft"] = 80;
            d["triggerThresholdRight"] = 80;
            d["cursorDeadzone"] = 20;
            d["cursorSpeed"] = 16;
            d["cursorCurve"] = 4;
            d["enableMemoryReading"] = false;
            d["swapSticks"] = false;
            d["movementThreshold"] = 40;
            d["inputDirectKeyboard"] = true;
            d["inputHardwareMouse"] = false;
            d["memoryOverrideMenu"] = true;
            d["memoryOverrideAoeCast"] = true;
            d["memoryAutoWalk"] = true;
            d["memoryAutoCenter"] = true;
            d["memoryAutoCancel"] = true;
            d["memoryVibrationDamage"] = true;
            d["memoryLightbar"] = true;
            d["buttonStyle"] = 0;
            d["enableLogging"] = true;
            d["memoryAutoCenterDelay"] = 1000;
            d["memoryVibrationHealing"] = true;
            d["bindingsModified"] = "1970-01-01T00:00:00";
            d["enableOverlay"] = false;
            d["enableOverlayCrosshair"] = true;
            d["enableOverlayConnection"] = true;
            d["enableOverlayBattery"] = true;
            d["notificationH"] = 2;
            d["notificationV"] = 2;
            d["enableTouchpad"] = true;
            d["memoryTouchpadCursorOnly"] = false;
            d["touchpadMode"] = 0;
            d["memoryAoeConfirm"] = 0;
            d["memoryAoeCancel"] = 1;
            d["memoryInvertTurn"] = false;
            d["memoryOverrideLogin"] = true;
            // Unlike every other key here this one is a list, not a single value.
            d["gameProcessNames"] = new string[]
                { "wow", "wow-64", "wowt", "wowt-64", "wowb", "wowb-64",
                  "ascension", "lanrolio" };
            d["simpleRadial"] = false;
            return d;
        }

        /// <summary>
        /// Keeps the values an existing settings.json already holds and fills
        /// missing or unreadable keys with the defaults; the file is only
        /// rewritten when something had to be repaired. Until the settings
        /// fix has been applied once, the file is written whole.
        /// </summary>
        static void WriteWoWpadXSettings(Action<string> log)
        {
            string path = Path.Combine(Path.GetDirectoryName(WoWpadXExe), "settings.json");
            Dictionary<string, object> d = WoWpadXDefaults();
            Dictionary<string, object> onDisk = null;
            // While the stored fix marker differs, the file on disk is not read, so onDisk stays
            // null and every default is written.
            bool repairPins = Settings.WoWpadXSettingsFixed != WoWpadXSettingsFix;
            if (!repairPins && File.Exists(path))
            {
                try { onDisk = Json.Obj(Json.Parse(File.ReadAllText(path))); }
                catch { onDisk = null; /* unparseable: regenerate whole */ }
            }

            List<string> repaired = new List<string>();
            if (onDisk != null)
            {
                // Loops over a copy so entries of d can be replaced inside the loop.
                foreach (KeyValuePair<string, object> kv in new List<KeyValuePair<string, object>>(d))
                {
                    object got;
                    // A missing or null key keeps its default and forces the file to be rewritten.
                    if (!onDisk.TryGetValue(kv.Key, out got) || got == null)
                    {
                        repaired.Add(kv.Key);
                    }
                    else if (kv.Key == "gameProcessNames")
                    {
                        // Keep what the file had, add "lanrolio" if it is
                        // missing, and report the key repaired in that case.
                        List<string> names = new List<string>();
                        bool hasLanroLio = false;
                        // A value that is not an array yields no names, so the list becomes just
                        // "lanrolio"; empty entries are dropped.
                        object[] arr = Json.Arr(got);
                        if (arr != null) foreach (object o in arr)
                        {
                            string s = Convert.ToString(o);
                            if (s != null && s.Length > 0)
                            {
                                names.Add(s);
                                if (s.Equals("lanrolio",
                                        StringComparison.OrdinalIgnoreCase)) hasLanroLio = true;
                            }
                        }
                        if (!hasLanroLio) { names.Add("lanrolio"); repaired.Add(kv.Key); }
                        d[kv.Key] = names.ToArray();
                    }
                    else if (kv.Value is int)
                    {
                        long lv;
                        try { lv = Convert.ToInt64(got); }
                        catch { repaired.Add(kv.Key); continue; }
                        // A stored zero counts as broken when the default is non-zero. Example:
                        // walkThreshold 0 on disk is reported and written back as 70, while 55 is
                        // kept as 55.
                        if (lv == 0 && (int)kv.Value != 0) repaired.Add(kv.Key);
                        else d[kv.Key] = (int)lv;
                    }
                    else if (kv.Value is bool)
                    {
                        // A value that cannot convert to bool is reset to its default and
                        // reported; any other default is a string, so a stored value is kept in
                        // string form.
                        try { d[kv.Key] = Convert.ToBoolean(got); }
                        catch { repaired.Add(kv.Key); continue; }
                    }
                    else d[kv.Key] = Convert.ToString(got);
                }
                // With nothing repaired the file already holds every default key in usable form
                // and is left untouched.
                if (repaired.Count == 0) return;
            }

            // Only the keys in d are written, so on a rewrite any keys on disk outside the
            // defaults are dropped.
            StringBuilder sb = new StringBuilder("{\n");
            int i = 0;
            foreach (KeyValuePair<string, object> kv in d)
            {
                // One key per line, comma-separated, with Json.Stringify rendering each value;
                // string arrays are written inline in brackets.
                sb.Append(i++ > 0 ? ",\n  \"" : "  \"").Append(kv.Key).Append("\": ");
                if (kv.Value is string[])
                {
                    sb.Append('[');
                    int n = 0;
                    foreach (string item in (string[])kv.Value)
                        sb.Append(n++ > 0 ? ", " : "").Append(Json.Stringify(item));
                    sb.Append(']');
                }
                else sb.Append(Json.Stringify(kv.Value));
            }
            sb.Append("\n}\n");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            // The fix marker is saved only after the full file was written, so a failed write
            // leaves it unset and the next call tries again.
            if (repairPins)
            {
                Settings.WoWpadXSettingsFixed = WoWpadXSettingsFix;
                Settings.Save();
            }
            // "written" covers both a new file and a forced full rewrite; otherwise the repaired
            // keys are listed.
            log("controls: WoWpadX settings.json " +
                (onDisk == null ? "written" : "repaired (" + String.Join(", ", repaired.ToArray()) + ")"));
        }

        /// <summary>
        /// Looks for the x64 Visual C++ 14.x runtime's own registry record.
        /// </summary>
        public static bool VcRuntimePresent()
        {
            try
            {
                // Opens the 64-bit registry view so a 32-bit process still reads the x64 runtime's
                // key rather than a redirected one.
                using (Microsoft.Win32.RegistryKey baseKey =
                    Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine,
                        Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey hk =
                    baseKey.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x64"))
                {
                    if (hk == null) return false;
                    object inst = hk.GetValue("Installed");
                    object major = hk.GetValue("Major");
                    // Installed must equal 1; a missing Major value is accepted, otherwise it must
                    // be at least 14. Any registry or conversion error counts as absent.
                    return inst != null && Convert.ToInt32(inst) == 1 &&
                        (major == null || Convert.ToInt32(major) >= 14);
                }
            }
            catch { return false; }
        }

        public const string VcRedistUrl =
            "https://aka.ms/vs/17/release/vc_redist.x64.exe";

        public static void InstallVcRuntime(Action<string> log)
        {
            Directory.CreateDirectory(WoWpadXDir);
            string exe = Path.Combine(WoWpadXDir, "vc_redist.x64.exe");

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(VcRedistUrl);
            req.UserAgent = Http.UserAgent;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.AllowAutoRedirect = true;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream src = resp.GetResponseStream())
            using (FileStream dst = File.Create(exe)) { src.CopyTo(dst); }

            // The signer certificate's subject must contain the expected publisher name, otherwise
            // the installer is deleted and an exception is thrown.
            X509Certificate cert = X509Certificate.CreateFromSignedFile(exe);
            if (cert == null || cert.Subject.IndexOf("Microsoft Corporation",
                    StringComparison.OrdinalIgnoreCase) < 0)
            {
                try { File.Delete(exe); } catch {}
                throw new Exception("the downloaded runtime installer is not signed by Microsoft");
            }

            // Runs the installer with progress shown but no prompts or restart, waits for it, logs
            // its exit code without acting on it, then deletes the file.
            ProcessStartInfo psi = new ProcessStartInfo(exe, "/install /passive /norestart");
            psi.UseShellExecute = true;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                log("controls: vc_redist exit " + p.ExitCode);
            }
            try { File.Delete(exe); } catch {}
        }

        public static bool WoWpadXRunning
        {
            get
            {
                // Any process named WoWpadX counts, whoever started it.
                try { return Process.GetProcessesByName("WoWpadX").Length > 0; }
                catch { return false; }
            }
        }

        public static void StartWoWpadX(Action<string> log)
        {
            if (!WoWpadXReady) throw new Exception("WoWpadX is not installed");
            // A settings failure is only logged, so the helper can still start with whatever
            // settings file it has.
            try { WriteWoWpadXSettings(log); }
            catch (Exception e) { log("controls: WoWpadX settings.json: " + e.Message); }
            if (WoWpadXRunning)
            {
                // Already up: it keeps the settings it loaded then.
                log("controls: WoWpadX already running - it keeps its old settings until restarted");
                return;
            }
            // Starts in its own folder, where settings.json sits; the flag set below is what later
            // allows StopWoWpadX to act.
            ProcessStartInfo psi = new ProcessStartInfo(WoWpadXExe, "-m -k");
            psi.WorkingDirectory = Path.GetDirectoryName(WoWpadXExe);
            psi.UseShellExecute = true;
            Process.Start(psi);
            startedByUs = true;
            log("controls: WoWpadX started");
        }

        /// <summary>
        /// Only ever stops a copy this launcher started itself.
        /// </summary>
        static bool startedByUs;
        public static void StopWoWpadX(Action<string> log)
        {
            // The flag is cleared before the attempt, so a failed stop is only logged and not
            // tried again; the stop is requested by running the helper with --stop rather than by
            // ending its process.
            if (!startedByUs || !WoWpadXReady) return;
            startedByUs = false;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(WoWpadXExe, "--stop");
                psi.WorkingDirectory = Path.GetDirectoryName(WoWpadXExe);
                psi.UseShellExecute = true;
                Process.Start(psi);
                log("controls: WoWpadX stopped");
            }
            catch (Exception e) { log("controls: stop WoWpadX: " + e.Message); }
        }
    }
}
