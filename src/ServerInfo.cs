/*
 * Fetches launcher/info.json from the server base URL and maps it into one object: realm, launcher
 * update, manifest, links, maintenance flag, announcement, news and guard settings. Every field
 * has a default, and missing sections fall back through Json's null-tolerant readers. Parsing
 * itself throws only when the document is not a JSON object. The link defaults are built by plain
 * concatenation onto serverUrl, so serverUrl must end in a slash.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LanroLio
{
    /// <summary>Everything the launcher needs from the website, in one call.</summary>
    class ServerInfo
    {
        public string Name = "LanroLio", RealmName = "LanroLio", RealmAddress = "127.0.0.1";
        public int RealmPort = 8085, AuthPort = 3724;
        public string LauncherVersion = "", LauncherUrl = "", LauncherSha = "";
        public string ManifestUrl = "";
        public long ManifestBytes, ManifestFiles;
        public string FilesBase = "", Site = "", Register = "", Announcement = "";
        public bool Maintenance;
        public List<string[]> News = new List<string[]>();   // title, date, body
        public GuardRules Guard = GuardRules.Defaults();

        /// <summary>
        /// Any decode failure, such as odd hex characters, yields the loopback address instead of
        /// failing the whole fetch.
        /// </summary>
        static string Unscramble(string hex, string realmName)
        {
            try { return Scramble.Decode(hex, realmName); } catch { return "127.0.0.1"; }
        }

        public static ServerInfo Fetch(string serverUrl)
        {
            string raw = Http.GetString(serverUrl + "launcher/info.json");
            var o = Json.Obj(Json.Parse(raw));
            if (o == null) throw new Exception("bad info.json");

            var s = new ServerInfo();
            s.Name = Json.Str(o, "name", "LanroLio");
            var realm = Json.Sub(o, "realm");
            // The realm name defaults to the display name. It is read before the address because
            // it keys the decoding.
            s.RealmName = Json.Str(realm, "name", s.Name);
            string enc = Json.Str(realm, "addressEnc", "");
            // An encoded address takes precedence. The plain "address" field is used only when
            // addressEnc is missing or empty.
            s.RealmAddress = enc.Length > 0 ? Unscramble(enc, s.RealmName) : Json.Str(realm, "address", "127.0.0.1");
            // With no realm section, the ports fall back to 8085 and 3724.
            s.RealmPort = (int)Json.Num(realm, "port", 8085);
            s.AuthPort = (int)Json.Num(realm, "authPort", 3724);

            var launcher = Json.Sub(o, "launcher");
            s.LauncherVersion = Json.Str(launcher, "version", "");
            s.LauncherUrl = Json.Str(launcher, "url", "");
            s.LauncherSha = Json.Str(launcher, "sha256", "");

            var man = Json.Sub(o, "manifest");
            s.ManifestUrl = Json.Str(man, "url", serverUrl + "launcher/manifest.json");
            s.ManifestBytes = Json.Num(man, "totalBytes", 0);
            s.ManifestFiles = Json.Num(man, "fileCount", 0);

            s.FilesBase = Json.Str(o, "filesBase", serverUrl + "launcher/files/");
            s.Site = Json.Str(o, "site", serverUrl);
            s.Register = Json.Str(o, "register", serverUrl + "register");
            s.Maintenance = Json.Bool(o, "maintenance", false);
            s.Announcement = Json.Str(o, "announcement", "");
            s.Guard = GuardRules.FromServer(Json.Sub(o, "guard"));

            var news = Json.Arr(o.ContainsKey("news") ? o["news"] : null);
            if (news != null)
                foreach (object item in news)
                {
                    // News entries that are not objects are skipped. Missing title, date or body
                    // values become empty strings.
                    var it = Json.Obj(item);
                    if (it != null)
                        s.News.Add(new string[] { Json.Str(it, "title", ""), Json.Str(it, "date", ""), Json.Str(it, "body", "") });
                }
            return s;
        }
    }
}
