/*
 * Fetches text over HTTP and builds URL-safe relative paths. GetString is the one download routine
 * for JSON text: it sends a fixed user agent and a no-cache header, follows redirects, and decodes
 * the body as UTF-8.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LanroLio
{
    static class Http
    {
        public static string UserAgent = "LanroLio-Launcher/1.0.39";

        public static string GetString(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UserAgent;
            // Timeout limits the wait for the response to 20 s. ReadWriteTimeout limits each read
            // of the body to 60 s.
            req.Timeout = 20000;
            req.ReadWriteTimeout = 60000;
            req.AllowAutoRedirect = true;
            req.Headers["Cache-Control"] = "no-cache";
            // GetResponse throws a WebException on a non-success status, so callers see HTTP
            // errors as exceptions.
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>URL-escape each path segment but keep the slashes.</summary>
        public static string UrlPath(string rel)
        {
            var sb = new StringBuilder();
            // Backslashes become slashes first, so "data\a b.mpq" yields "data/a%20b.mpq". Empty
            // segments stay empty, which keeps doubled slashes.
            foreach (string part in rel.Replace('\\', '/').Split('/'))
            {
                if (sb.Length > 0) sb.Append('/');
                sb.Append(Uri.EscapeDataString(part));
            }
            return sb.ToString();
        }
    }
}
