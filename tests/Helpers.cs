using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// The launcher keeps its settings in static fields, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LanroLio.Tests
{
    /// <summary>
    /// Every test class derives from this, so local app data (the launcher's log, launcher.json and
    /// graphics folder) points at a temporary folder before any launcher class is first used.
    /// </summary>
    public abstract class Sandboxed : IDisposable
    {
        static Sandboxed()
        {
            string data = Path.Combine(Path.GetTempPath(), "lanrolio-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }

        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "lanrolio-" + Guid.NewGuid().ToString("N"));

        protected Sandboxed() { Directory.CreateDirectory(Dir); }

        protected string Put(string rel, string text)
        {
            string full = Path.Combine(Dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        public virtual void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
    }

    /// <summary>A small web server on 127.0.0.1 that serves Files and answers Range requests.</summary>
    public sealed class WebServer : IDisposable
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>Each request's path, and its Range header after a space when it had one.</summary>
        public readonly List<string> Requests = new List<string>();
        public bool IgnoreRanges;
        public readonly string Url;
        readonly HttpListener listener = new HttpListener();

        public WebServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Text(string path, string text) { Files[path] = System.Text.Encoding.UTF8.GetBytes(text); }

        public static string Sha(byte[] data)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Publishes a game as the website does: launcher/info.json (with the given extra fields),
        /// launcher/files/ and launcher/manifest.json listing them.
        /// </summary>
        public void Publish(IDictionary<string, byte[]> game, string infoFields)
        {
            var entries = new List<string>();
            long total = 0;
            foreach (var f in game)
            {
                Files["launcher/files/" + f.Key] = f.Value;
                entries.Add("{\"path\":\"" + f.Key + "\",\"size\":" + f.Value.Length + ",\"sha256\":\"" + Sha(f.Value) + "\"}");
                total += f.Value.Length;
            }
            Text("launcher/manifest.json", "{\"generated\":\"test\",\"client\":{\"exe\":\"LanroLio.exe\"},\"totalBytes\":" + total
                + ",\"files\":[" + string.Join(",", entries) + "]}");
            Text("launcher/info.json", "{\"name\":\"Test\"" + infoFields + "}");
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(c));
            }
        }

        void Answer(HttpListenerContext c)
        {
            try
            {
                byte[] body;
                if (!Files.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out body))
                {
                    c.Response.StatusCode = 404;
                    c.Response.Close();
                    return;
                }
                long start = 0, end = body.Length - 1;
                string range = c.Request.Headers["Range"];
                lock (Requests) Requests.Add(c.Request.Url.AbsolutePath.TrimStart('/') + (range == null ? "" : " " + range));
                if (range != null && !IgnoreRanges)
                {
                    string[] r = range.Substring("bytes=".Length).Split('-');
                    start = long.Parse(r[0]);
                    if (r[1].Length > 0) end = Math.Min(end, long.Parse(r[1]));
                    if (start > end)
                    {
                        c.Response.StatusCode = 416;
                        c.Response.Close();
                        return;
                    }
                    c.Response.StatusCode = 206;
                    c.Response.Headers["Content-Range"] = "bytes " + start + "-" + end + "/" + body.Length;
                }
                c.Response.ContentLength64 = end - start + 1;
                c.Response.OutputStream.Write(body, (int)start, (int)(end - start + 1));
                c.Response.Close();
            }
            catch { try { c.Response.Abort(); } catch { } }
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }
    }
}
