/*
 * Runs two helpers beside a launched game: a loopback TCP relay that copies each listed port's
 * traffic to the same port on a remote host, and a guard that watches the game process. GuardRules
 * holds the blocklists and timings, built from built-in defaults and optionally extended from a
 * server-sent JSON dictionary read through the Json helpers. Guard.Watch blocks its calling thread
 * and polls every 400 ms. On each pass it re-titles the game's windows, waits out a grace period,
 * then at each interval checks for a debugger, blocked processes or window titles, and on some
 * scans the game's loaded modules. It returns the first detection, after optionally killing the
 * game, or null once the game exits.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LanroLio
{
    // Local TCP relay for the realm list.
    // Each port is opened on localhost and the traffic is copied to the
    // same port on the real server.
    // On the server box the ports are already taken, so binding fails harmlessly.
    internal class RealmProxy
    {
        /// <summary>
        /// Remote host for every accepted connection; ports map one to one, so local port N is
        /// forwarded to _host:N.
        /// </summary>
        private readonly string _host;
        private readonly int[] _ports;
        private readonly Action<string> _log;
        /// <summary>
        /// Read by the accept loops and cleared by Stop; a loop that is waiting in an accept only
        /// ends when Stop closes its listener and the accept throws.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Holds only listeners that bound successfully, so Stop closes just those.
        /// </summary>
        private readonly List<System.Net.Sockets.TcpListener> _listeners = new List<System.Net.Sockets.TcpListener>();
        public RealmProxy(string host, int[] ports, Action<string> log)
        {
            _host = host; _ports = ports; _log = log;
        }
        public void Start()
        {
            _running = true;
            foreach (var p in _ports)
            {
                var port = p;
                try
                {
                    var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, port);
                    // Throws if the port is already in use; the catch below logs it and moves on,
                    // so one taken port does not stop the remaining ports from binding.
                    listener.Start();
                    _listeners.Add(listener);
                    // Accept is async void and returns at its first await, so Start does not block
                    // and goes on to the next port.
                    Accept(listener, port);
                    if (_log != null) _log("realm proxy: 127.0.0.1:" + port + " -> " + _host + ":" + port);
                }
                catch (Exception e)
                {
                    if (_log != null) _log("realm proxy port " + port + " not bound (" + e.Message + ") - fine if this is the server box");
                }
            }
        }
        /// <summary>
        /// Hands each accepted client to Forward without awaiting it, so connections are served at
        /// the same time. Any accept failure, including the one raised after Stop closes the
        /// listener, ends the loop silently.
        /// </summary>
        private async void Accept(System.Net.Sockets.TcpListener l, int port)
        {
            while (_running)
            {
                System.Net.Sockets.TcpClient client;
                try { client = await l.AcceptTcpClientAsync(); }
                catch { break; }
                Forward(client, port);
            }
        }
        /// <summary>
        /// Opens a new outbound connection for each client and copies bytes both ways. WhenAny
        /// completes as soon as one direction ends, and the finally block then closes both sockets,
        /// which also ends the other pump. If the remote connect fails, the error is logged and the
        /// client is dropped.
        /// </summary>
        private async void Forward(System.Net.Sockets.TcpClient client, int port)
        {
            System.Net.Sockets.TcpClient remote = null;
            try
            {
                // Disables Nagle batching on both sides so small packets are relayed at once.
                client.NoDelay = true;
                remote = new System.Net.Sockets.TcpClient();
                remote.NoDelay = true;
                await remote.ConnectAsync(_host, port);
                var a = client.GetStream();
                var b = remote.GetStream();
                await Task.WhenAny(Pump(a, b), Pump(b, a));
            }
            catch (Exception e)
            {
                if (_log != null) _log("realm proxy " + port + ": " + e.Message);
            }
            finally
            {
                try { client.Close(); } catch { }
                try { if (remote != null) remote.Close(); } catch { }
            }
        }
        /// <summary>
        /// Copies in 16 KB chunks until a read returns 0, meaning the peer closed, or an error
        /// occurs. Errors are swallowed, so the task always completes normally and Forward treats
        /// it as a finished direction.
        /// </summary>
        private static async Task Pump(NetworkStream from, NetworkStream to)
        {
            var buf = new byte[16384];
            try
            {
                int n;
                while ((n = await from.ReadAsync(buf, 0, buf.Length)) > 0)
                    await to.WriteAsync(buf, 0, n);
            }
            catch { }
        }
        /// <summary>
        /// Connections already being forwarded are left open; only new accepts stop.
        /// </summary>
        public void Stop()
        {
            _running = false;
            foreach (var l in _listeners) { try { l.Stop(); } catch { } }
            _listeners.Clear();
        }
    }
    // Client-side anti-cheat guard.
    // Whenever a debugger or a blocked tool is found next to the game process,
    // the game is closed again.
    internal class GuardRules
    {
        /// <summary>
        /// When false, Watch skips all scanning but still brands windows and returns when the game
        /// exits.
        /// </summary>
        public bool Enabled = true;
        /// <summary>
        /// Minimum gap between scans. Watch sleeps 400 ms per pass, so scans happen on 400 ms
        /// steps; FromServer raises any value below 500 to 500.
        /// </summary>
        public int IntervalMs = 2000;
        public bool KillGame = true;
        /// <summary>
        /// Delay after Watch starts before the first scan.
        /// </summary>
        public int GraceMs = 8000;
        /// <summary>
        /// Watch compares these against lowercased names, so entries must be lowercase; Merge
        /// lowercases server entries.
        /// </summary>
        public List<string> Processes = new List<string>();   // substring of the process name
        public List<string> Titles = new List<string>();      // substring of a visible window title
        public List<string> Modules = new List<string>();     // substring of a module name
        /// <summary>
        /// Checked only for modules loaded from outside the game folder and the Windows folder.
        /// </summary>
        public List<string> ModulePathBlock = new List<string>(); // module path must not contain this
        /// <summary>
        /// Returns a new instance each call, so callers can change its lists freely.
        /// </summary>
        public static GuardRules Defaults()
        {
            var r = new GuardRules();
            // Watch matches a process on an exact name, the entry followed by "-" or "_", or a
            // plain substring only when the entry has 6 or more characters. So short entries such
            // as "r2" or "ida" match "r2" or "ida-x" but not "ida64" by themselves, which is why
            // that name is listed separately.
            r.Processes.AddRange(new[] {
                // memory editing / speed hacks
                "cheatengine", "cheat engine", "cheat-engine", "ceserver", "artmoney", "gameguardian", "speedhack", "wowemuhacker", "wpepro", "wpe pro",
                // debugging / disassembling
                "x64dbg", "x32dbg", "x96dbg", "ollydbg", "ollyice", "windbg", "windbgx", "ida", "ida64", "idaq", "idaq64", "idag", "idaw",
                "ghidra", "binaryninja", "cutter", "radare2", "r2", "immunitydebugger", "immunity debugger", "dnspy", "de4dot", "ilspy", "reflexil",
                "megadumper", "scylla", "scyllahide", "titanhide", "hyperhide", "sharpod", "processhacker", "process hacker", "systeminformer",
                // injection / trainers
                "extremeinjector", "extreme injector", "xenos", "xenos64", "winject", "injector", "dllinjector", "dll injector", "remoteinjector",
                // traffic intercept
                "fiddler", "charles", "httpdebugger", "burpsuite", "mitmproxy", "wireshark", "tcpview", "packetsender",
                // dumpers / hex editors / instrumentation
                "reclass", "reclass.net", "hxd", "010editor", "frida", "frida-server", "pymem", "kdstinker", "wowmimic",
                // bots / scripters
                "honorbuddy", "pqr", "glider", "wrobot", "elbot", "hb64", "botting",
                // loaders / inspection tools
                "loadlibrary", "manualmap", "kernelmoduleunloader", "dbgview", "apimonitor", "api monitor", "rohitab", "spyxx", "spy++", "winspy",
                "resourcehacker", "pe-bear", "peid", "protection_id"
            });
            // Matched as substrings of the lowercased main window title; the trailing space in
            // "ida " limits it to titles where those letters are followed by a space.
            r.Titles.AddRange(new[] {
                "cheat engine", "x64dbg", "x32dbg", "ollydbg", "ida ", "ida pro", "ghidra", "immunity debugger", "windbg", "process hacker",
                "system informer", "extreme injector", "xenos injector", "wowemuhacker", "artmoney", "reclass", "frida", "api monitor", "speedhack"
            });
            // Matched as substrings of the module file name, so broad entries like "hack" flag any
            // DLL whose name contains those letters.
            r.Modules.AddRange(new[] {
                "speedhack", "cheatengine", "vehdebug", "luaclient", "wowemuhacker", "artmoney", "xinput1_3_hook", "d3d9hook",
                "frida", "pymem", "injected", "hack", "cheat", "trainer", "unlocker", "scyllahide", "hookdll", "easyhook", "detours32", "detours64", "minhook"
            });
            // Each entry is wrapped in backslashes, so it matches only a whole folder name within
            // the lowercased path.
            r.ModulePathBlock.AddRange(new[] { "\\temp\\", "\\tmp\\", "\\downloads\\", "\\desktop\\", "\\appdata\\local\\temp\\" });
            return r;
        }
        /// <summary>
        /// Starts from Defaults, so a null dictionary or missing keys keep the built-in values, and
        /// the server can only add list entries, with allowProcesses as the one way to remove them.
        /// </summary>
        public static GuardRules FromServer(Dictionary<string, object> g)
        {
            var r = Defaults();
            if (g == null) return r;
            r.Enabled = Json.Bool(g, "enabled", true);
            // For example, intervalMs 100 becomes 500 and graceMs -1 becomes 0.
            r.IntervalMs = (int)Math.Max(500, Json.Num(g, "intervalMs", 2000));
            r.GraceMs = (int)Math.Max(0, Json.Num(g, "graceMs", 8000));
            r.KillGame = Json.Bool(g, "killGame", true);
            Merge(r.Processes, g, "processes");
            Merge(r.Titles, g, "titles");
            Merge(r.Modules, g, "modules");
            Merge(r.ModulePathBlock, g, "modulePathBlock");
            // allowlist always wins over the process list
            object[] allow = Json.Arr(g.ContainsKey("allowProcesses") ? g["allowProcesses"] : null);
            if (allow != null)
                foreach (var o in allow) { var s = Convert.ToString(o).ToLowerInvariant().Trim(); r.Processes.RemoveAll(x => x == s); }
            return r;
        }
        /// <summary>
        /// Lowercases and trims each element and skips empty strings and entries already present.
        /// If Json.Arr yields null for the key, the list is left as it is.
        /// </summary>
        private static void Merge(List<string> into, Dictionary<string, object> g, string key)
        {
            object[] arr = Json.Arr(g.ContainsKey(key) ? g[key] : null);
            if (arr == null) return;
            foreach (var o in arr) { var s = Convert.ToString(o).ToLowerInvariant().Trim(); if (s.Length > 0 && !into.Contains(s)) into.Add(s); }
        }
    }

    internal static class Guard
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, ref bool isDebuggerPresent);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder text, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowText(IntPtr hWnd, string text);
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        private const uint WM_SETICON = 0x0080;
        // Every visible window the game process owns gets the launcher title and icon.
        public static void Brand(Process game, string title, IntPtr icon, Action<string> log)
        {
            // A null or empty title turns branding off for every pass of Watch.
            if (string.IsNullOrEmpty(title)) return;
            var wins = new List<IntPtr>();
            uint gamePid = (uint)game.Id;
            // The callback only collects handles and returns true to continue enumeration; windows
            // are changed after enumeration ends.
            EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                uint wp; GetWindowThreadProcessId(h, out wp);
                if (wp == gamePid && IsWindowVisible(h)) wins.Add(h);
                return true;
            }, IntPtr.Zero);
            foreach (var w in wins)
            {
                var sb = new System.Text.StringBuilder(256);
                GetWindowText(w, sb, sb.Capacity);
                string cur = sb.ToString();
                // Skipping untitled windows and windows already carrying the title makes the call
                // from every Watch pass cheap and keeps it from logging each time; if the game
                // resets a title, it is renamed and logged again.
                if (cur.Length == 0 || cur == title) continue;
                SetWindowText(w, title);
                // wParam 1 sets the big icon and 0 the small one.
                if (icon != IntPtr.Zero) { SendMessage(w, WM_SETICON, (IntPtr)1, icon); SendMessage(w, WM_SETICON, IntPtr.Zero, icon); }
                log("window \"" + cur + "\" renamed to " + title);
            }
        }
        /// <summary>
        /// gameDir must not be null. The result is null when the game has exited or its state
        /// cannot be read.
        /// </summary>
        public static string Watch(Process game, string gameDir, GuardRules rules, Action<string> log, string windowTitle, IntPtr icon)
        {
            if (rules == null) rules = GuardRules.Defaults();
            // The trailing backslash stops a sibling folder such as "c:\games\wow2" from passing
            // as inside "c:\games\wow".
            string gameFull = gameDir.TrimEnd('\\').ToLowerInvariant() + "\\";
            string winDir = (Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? @"C:\Windows").ToLowerInvariant();
            // Excluded from the process scan together with the game itself.
            int self = Process.GetCurrentProcess().Id;
            // The pass counter rises on every pass, including waiting passes; when it is 0, only
            // the first pass logs its one-off errors. Scans have their own counter, so the module
            // scan below runs on every third scan, whatever the interval.
            int passes = 0;            // loop counter: first-pass messages
            int scans = 0;             // scan counter: every third scan also checks the modules
            // Each module path is checked only the first time it is seen. Later scans skip it and
            // examine only newly loaded modules.
            var okModules = new HashSet<string>();
            var graceStart = DateTime.UtcNow;
            DateTime lastScan = DateTime.MinValue;
            bool graceNoted = false;
            while (true)
            {
                // If the game's state cannot be read, it is treated as exited.
                try { if (game.HasExited) return null; }
                catch { return null; }
                try { Brand(game, windowTitle, icon, log); }
                catch (Exception e) { if (passes == 0) log("brand: " + e.Message); }
                if (!rules.Enabled) { passes++; Thread.Sleep(400); continue; }
                // warm-up period before scanning starts
                if ((DateTime.UtcNow - graceStart).TotalMilliseconds < rules.GraceMs)
                {
                    if (!graceNoted) { log("guard: watching starts in " + (rules.GraceMs / 1000) + "s"); graceNoted = true; }
                    passes++; Thread.Sleep(400); continue;
                }
                // With IntervalMs 2000, a scan runs about every fifth 400 ms pass.
                if ((DateTime.UtcNow - lastScan).TotalMilliseconds < rules.IntervalMs) { passes++; Thread.Sleep(400); continue; }
                lastScan = DateTime.UtcNow;
                string found = null;
                try
                {
                    // 1. a debugger attached to the game (runs every scan)
                    bool dbg = false;
                    // A failure to get game.Handle is caught by the outer catch and logged, and
                    // the loop continues.
                    if (CheckRemoteDebuggerPresent(game.Handle, ref dbg) && dbg) found = "a debugger is attached to the game";
                    // 2. blocked program or window running anywhere on the machine
                    if (found == null)
                    {
                        foreach (var p in Process.GetProcesses())
                        {
                            try
                            {
                                // A process that exits mid-scan throws here or below; the inner
                                // catch skips it.
                                if (p.Id == self || p.Id == game.Id) continue;
                                string n = p.ProcessName.ToLowerInvariant();
                                foreach (var bad in rules.Processes)
                                    if (n == bad || n.StartsWith(bad + "-") || n.StartsWith(bad + "_") || (bad.Length >= 6 && n.Contains(bad)))
                                    { found = "blocked program running: " + p.ProcessName; break; }
                                if (found == null)
                                {
                                    // Reading the title can fail for protected or exited
                                    // processes; those are treated as untitled.
                                    string t = ""; try { t = (p.MainWindowTitle ?? "").ToLowerInvariant(); } catch { }
                                    if (t.Length > 0)
                                        foreach (var bad in rules.Titles)
                                            if (t.Contains(bad)) { found = "blocked window open: " + p.MainWindowTitle; break; }
                                }
                            }
                            catch { }
                            finally { try { p.Dispose(); } catch { } }
                            if (found != null) break;
                        }
                    }
                    // 3. modules loaded into the game
                    if (found == null && scans++ % 3 == 0)
                    {
                        try
                        {
                            foreach (ProcessModule m in game.Modules)
                            {
                                string path = (m.FileName ?? "").ToLowerInvariant();
                                string file = Path.GetFileName(path);
                                // The path is recorded before it is checked; a flagged path ends
                                // the watch anyway.
                                if (!okModules.Add(path)) continue;
                                foreach (var bad in rules.Modules)
                                    if (file.Contains(bad)) { found = "injected module: " + file; break; }
                                if (found != null) break;
                                // Modules in the game or Windows folders are exempt from the
                                // location check but still pass through the name check above.
                                if (path.StartsWith(gameFull) || path.StartsWith(winDir)) continue;
                                foreach (var bad in rules.ModulePathBlock)
                                    if (path.Contains(bad)) { found = "module loaded from a blocked location: " + path; break; }
                                if (found != null) break;
                            }
                        }
                        catch (Exception e) { if (passes == 0) log("guard: module scan unavailable (" + e.Message + ")"); }
                    }
                }
                catch (Exception e) { log("guard: " + e.Message); }
                if (found != null)
                {
                    log("GUARD DETECTION: " + found);
                    // With KillGame false, the reason is still returned and watching ends, but the
                    // game keeps running.
                    if (rules.KillGame)
                        try { game.Kill(); } catch (Exception e) { log("guard kill: " + e.Message); }
                    return found;
                }
                passes++;
                Thread.Sleep(400);
            }
        }
    }
}
