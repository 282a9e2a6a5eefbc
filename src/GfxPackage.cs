using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

// Self-serve extras downloaded straight from the server: each is a wow.exe mod (or a bundle of
// them) packaged as a ZIP plus a LanroLio-<X>.json meta file on the download server.
// Uninstall only removes the files and directories a package owns; downloads are verified
// against the published checksum before anything is written into the game folder.
namespace LanroLio
{
    // One downloadable graphics package and the game files/directories it owns.
    class GfxPackage
    {
        public string Id, Label, JsonName, DetectFile, Dir, MarkerName, AlsoRequire;
        public string[] RootFiles = new string[0], Dirs = new string[0], Excludes = new string[0];

        IEnumerable<string> OwnedDirs()
        {
            if (Dir != null) yield return Dir;
            foreach (string d in Dirs) yield return d;
        }

        static string Work { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanroLio", "graphicsplus"); } }
        string Marker { get { return Path.Combine(Work, MarkerName); } }
        static string Base(string site) { return site.EndsWith("/") ? site : site + "/"; }

        public bool IsInstalled(string gameDir)
        {
            // An empty gameDir means no game folder is set, so nothing counts as installed.
            // AlsoRequire lets a package count as gone once its shared wrapper DLL has been
            // removed.
            return gameDir.Length > 0 && File.Exists(Path.Combine(gameDir, DetectFile))
                && (AlsoRequire == null || File.Exists(Path.Combine(gameDir, AlsoRequire)));
        }

        Dictionary<string, object> Meta(string site)
        {
            // The tick-count query string makes every request URL unique, so no cache can serve an
            // old meta file.
            string json = Http.GetString(Base(site) + "uploads/downloads/" + JsonName + "?t=" + DateTime.UtcNow.Ticks);
            return Json.Parse(json) as Dictionary<string, object>;   // {sha256,build,file}
        }

        // Resolve a ZIP entry to a path under gameDir - ONLY our own files/directories may ever be
        // written.
        string SafeTarget(string gameDir, string entryName)
        {
            string rel = entryName.Replace('/', '\\').TrimStart('\\');
            // Rejecting ".." and ":" blocks parent-directory hops and drive or stream paths before
            // any whitelist check. Trailing-backslash names are directory entries and carry no
            // file data.
            if (rel.Length == 0 || rel.EndsWith("\\") || rel.Contains("..") || rel.Contains(":")) return null;
            // Root files match exactly and case-sensitively, so "D3D9.dll" in the archive would be
            // skipped. Directory prefixes match case-insensitively.
            bool allowed = Array.IndexOf(RootFiles, rel) >= 0;
            foreach (string d in OwnedDirs()) if (rel.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase)) allowed = true;
            if (!allowed) return null;
            string full = Path.GetFullPath(Path.Combine(gameDir, rel));
            string prefix = Path.GetFullPath(gameDir).TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // This second check runs on the normalized full path, so anything Combine or
            // GetFullPath resolves outside gameDir is still refused. The trailing separator on the
            // prefix stops "Game2" from matching "Game".
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        // Fresh download + verify + install. Throws on any problem (nothing installed unless it verified).
        public string Install(string gameDir, string site, Action<string> log)
        {
            Dictionary<string, object> m = Meta(site);
            string hash = m != null ? Json.Str(m, "sha256", "").ToLowerInvariant() : "";
            string build = m != null ? Json.Str(m, "build", "?") : "?";
            string file = m != null ? Json.Str(m, "file", "") : "";
            // The 64-character test matches a hex SHA-256. A missing meta file, a missing field or
            // a short value all count as not published.
            if (hash.Length != 64 || file.Length == 0) throw new Exception("the server did not publish this package");
            // The file name must be a bare name, so the download URL stays inside
            // uploads/downloads/.
            if (file.IndexOfAny(new[] { '/', '\\' }) >= 0 || !file.EndsWith(".zip")) throw new Exception("unexpected package name from the server");

            Directory.CreateDirectory(Work);
            string zip = Path.Combine(Work, Id + ".zip");
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base(site) + "uploads/downloads/" + file);
            req.UserAgent = Http.UserAgent; req.Timeout = 30000; req.ReadWriteTimeout = 60000;
            req.Headers["Cache-Control"] = "no-cache";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream()) using (FileStream fs = File.Create(zip)) s.CopyTo(fs);

            string actual;
            using (SHA256 sha = SHA256.Create()) using (FileStream fs = File.OpenRead(zip))
                actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            // The download is deleted on mismatch, so an unverified archive is never opened.
            if (actual != hash) { try { File.Delete(zip); } catch { } throw new Exception("download checksum mismatch - nothing was installed, please try again"); }
            log("graphics+ " + Id + ": downloaded build " + build + ", checksum ok");

            using (ZipArchive za = ZipFile.OpenRead(zip))
            {
                foreach (ZipArchiveEntry e in za.Entries)
                {
                    // ZIP directory entries end in "/". Folders are instead created on demand for
                    // each file.
                    if (e.FullName.EndsWith("/")) continue;            // directories
                    string target = SafeTarget(gameDir, e.FullName);
                    if (target == null) { log("graphics+ " + Id + ": skipped unexpected entry " + e.FullName); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // The entry is extracted beside the target first, so a failed extraction
                    // leaves the old file in place rather than half-written.
                    string tmp = target + ".new";
                    e.ExtractToFile(tmp, true);                        // full replacement, never merged into an existing file
                    // The Normal attribute clears read-only first, because File.Delete refuses
                    // read-only files.
                    if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
                    File.Move(tmp, target);
                }
            }
            try { File.Delete(zip); } catch { }
            // The marker holds the published checksum, not the hash of the installed files.
            // UpdateIfStale compares only against it, and a failed write just causes a reinstall
            // on the next check.
            try { File.WriteAllText(Marker, hash); } catch { }
            log("graphics+ " + Id + ": installed into " + gameDir);
            return build;
        }

        // Exact removal: delete every file and directory this package owns - nothing else in the game
        // folder is ever touched.
        public int Uninstall(string gameDir, Action<string> log)
        {
            // Without the detect file nothing is removed, even when owned leftovers exist. This
            // keeps a player's own files with shared names, such as d3d9.dll, in place.
            int removed = 0; if (!IsInstalled(gameDir)) return 0;
            foreach (string rel in RootFiles)
            {
                string file = Path.Combine(gameDir, rel);
                if (!File.Exists(file)) continue;
                try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); removed++; }
                catch (Exception ex) { log("graphics+ " + Id + ": could not delete " + rel + ": " + ex.Message); }
            }
            foreach (string d in OwnedDirs())
            {
                string dir = Path.Combine(gameDir, d);
                if (!Directory.Exists(dir)) continue;
                // Owned directories are removed recursively, including anything the player added
                // inside them. Each one counts as a single item.
                try { Directory.Delete(dir, true); removed++; }
                catch (Exception ex) { log("graphics+ " + Id + ": could not delete " + d + ": " + ex.Message); }
            }
            try { File.Delete(Marker); } catch { }
            log("graphics+ " + Id + ": removed " + removed + " item(s)");
            return removed;
        }

        // Refresh only when installed AND the server's checksum differs from the marker written at
        // install time. Returns true when it updated, so the caller can say so in the launcher log.
        public bool UpdateIfStale(string gameDir, string site, Action<string> log)
        {
            if (!IsInstalled(gameDir)) return false;
            Dictionary<string, object> m = Meta(site);
            string hash = m != null ? Json.Str(m, "sha256", "").ToLowerInvariant() : "";
            if (hash.Length != 64) return false;
            string have = File.Exists(Marker) ? File.ReadAllText(Marker).Trim() : "";
            // A read failure throws rather than returning false. An empty or unreadable marker
            // differs from any valid hash, which triggers a reinstall.
            if (have == hash) return false;
            log("graphics+ " + Id + ": newer package on the server - updating");
            Install(gameDir, site, log);
            return true;
        }
    }

    static class GraphicsPlus
    {
        // Several d3d9 wrappers in one folder must not be combined: every installed package that
        // cannot run beside pkg is returned.
        public static List<GfxPackage> Conflict(GfxPackage pkg, string gameDir)
        {
            var found = new List<GfxPackage>();
            foreach (GfxPackage o in All)
                if (o != pkg && o.IsInstalled(gameDir) && (Array.IndexOf(pkg.Excludes, o.Id) >= 0 || Array.IndexOf(o.Excludes, pkg.Id) >= 0)) found.Add(o);
            return found;
        }

        // A d3d9 wrapper the player put in the folder themselves (not one of our packages).
        public static bool ForeignD3D9(string gameDir)
        {
            // Sharpen and Renderer both ship d3d9.dll. The file is foreign only when neither
            // package's detect files are present.
            return gameDir.Length > 0 && File.Exists(Path.Combine(gameDir, "d3d9.dll"))
                && !Sharpen.IsInstalled(gameDir) && !Renderer.IsInstalled(gameDir);
        }

        // The known packages.
        public static readonly GfxPackage Fog = new GfxPackage { Id = "fog", Label = "Graphics+ Fog  (volumetric fog)",
            JsonName = "LanroLio-VolumetricFog.json", DetectFile = "CoAVolFog.dll",
            RootFiles = new string[] { "version.dll", "CoAVolFog.dll", "CoAVolFog.ini", "fogdata.bin", "CoAVolFog.log",
                "CoAVolFog-README.txt", "README-LanroLio-VolumetricFog.txt", "Uninstall-VolumetricFog.bat" }, MarkerName = "installed.sha256" };
        public static readonly GfxPackage Sharpen = new GfxPackage { Id = "reshade", Label = "Graphics+ Sharpen  (ReShade: SMAA + CAS)",
            JsonName = "LanroLio-ReShade.json", DetectFile = "LanroLio-ReShade.txt",
            RootFiles = new string[] { "d3d9.dll", "ReShade.ini", "ReShadePreset.ini", "ReShade.log", "LanroLio-ReShade.txt" },
            Dir = "reshade-shaders", MarkerName = "reshade.sha256", AlsoRequire = "d3d9.dll", Excludes = new string[] { "renderer" } };
        public static readonly GfxPackage Renderer = new GfxPackage { Id = "renderer", Label = "Graphics+ Renderer  (atmosphere, water, weather)",
            JsonName = "LanroLio-ModernRenderer.json", DetectFile = "ModernWoWRenderer.ini",
            RootFiles = new string[] { "d3d9.dll", "ModernWoWRenderer.ini", "GraphicsEffects.ini", "EnvironmentProfiles.ini",
                "README-LanroLio-ModernRenderer.txt", "Uninstall-ModernRenderer.bat",
                "data\\areas.txt", "ModernWoWRenderer.log", "NativeShadowDiagnostics.log", "CelestialProbe.log" },
            Dirs = new string[] { "MaterialCache", "textures", "CelestialDiagnostics" },
            MarkerName = "renderer.sha256", AlsoRequire = "d3d9.dll", Excludes = new string[] { "reshade", "fog" } };
        /// <summary>
        /// Fog, Sharpen and Renderer must be initialized before this array, since static field
        /// initializers run in textual order. Moving it above them would fill All with nulls.
        /// </summary>
        public static readonly GfxPackage[] All = new GfxPackage[] { Fog, Sharpen, Renderer };
    }
}
