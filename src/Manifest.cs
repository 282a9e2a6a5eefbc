/*
 * Downloads and parses the file manifest: relative paths with sizes and SHA-256 hashes, the client
 * executable name and a total byte count. Fetch throws when the document is not an object or has
 * no files array. Malformed entries inside the array are skipped.
 */
using System;
using System.Collections.Generic;

namespace LanroLio
{
    class ManifestFile
    {
        public string Path;
        public long Size;
        public string Sha;
    }

    class Manifest
    {
        public string Generated = "";
        public string Exe = "LanroLio.exe";
        public long TotalBytes;
        public List<ManifestFile> Files = new List<ManifestFile>();

        public static Manifest Fetch(string url)
        {
            var o = Json.Obj(Json.Parse(Http.GetString(url)));
            if (o == null) throw new Exception("bad manifest");
            var m = new Manifest();
            m.Generated = Json.Str(o, "generated", "");
            var client = Json.Sub(o, "client");
            m.Exe = Json.Str(client, "exe", "LanroLio.exe");
            m.TotalBytes = Json.Num(o, "totalBytes", 0);
            object[] files = Json.Arr(o.ContainsKey("files") ? o["files"] : null);
            if (files == null) throw new Exception("manifest has no files");
            foreach (object item in files)
            {
                var f = Json.Obj(item);
                if (f == null) continue;
                var mf = new ManifestFile();
                mf.Path = Json.Str(f, "path", "");
                mf.Size = Json.Num(f, "size", 0);
                // Hashes are lower-cased, so a hash sent in upper-case hex becomes the lower-case
                // form.
                mf.Sha = Json.Str(f, "sha256", "").ToLowerInvariant();
                // Entries with an empty path, or with ".." anywhere in the path, are left out.
                // This drops "maps/../x" and also a name such as "v1..2.dat".
                if (mf.Path.Length > 0 && mf.Path.IndexOf("..") < 0) m.Files.Add(mf);
            }
            return m;
        }
    }
}
