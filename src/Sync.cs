/*
 * Brings a local game install into line with a server manifest, then points the client at a local
 * realm proxy. Scan runs first: it checks each manifest file against the disk and a JSON state
 * file, and fills Missing and MissingBytes. Download then reads those to fetch the listed files
 * over parallel workers, and very large files are split into ranged chunks. The state dictionary
 * is shared by all workers under the gate lock and is saved now and then, so an interrupted run
 * can resume. ConfigureRealm, ScrubRealm and the proxy methods rewrite realm settings and addon
 * lists once the files are in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanroLio {
    internal class Sync {
        /// <summary>
        /// 48L &lt;&lt; 20 is 48 MiB (50,331,648 bytes), and files of this size or larger take the
        /// chunked path when more than one chunk connection is allowed.
        /// </summary>
        public const long ChunkThreshold = 48L << 20;
        /// <summary>
        /// 32L &lt;&lt; 20 is 32 MiB, so a 100 MiB file splits into (100 + 32 - 1) / 32 = 4 chunks,
        /// the last one 4 MiB long.
        /// </summary>
        public const long ChunkSize = 32L << 20;

        public readonly string Dir;
        public readonly Manifest Manifest;
        public readonly ServerInfo Info;
        /// <summary>
        /// Progress counters are written by several worker threads at once during Download, through
        /// Interlocked where counts are summed.
        /// </summary>
        public readonly Progress P = new Progress();
        /// <summary>
        /// Scan fills this list and Download consumes it, so Scan must run first or Download has
        /// nothing to fetch.
        /// </summary>
        public List<ManifestFile> Missing = new List<ManifestFile>();
        public long MissingBytes;

        private readonly string StateFile;
        private RealmProxy _proxy;
        /// <summary>
        /// Maps each manifest path to a record of size, last-write ticks and SHA-256 hex, and every
        /// read or write of it goes through gate.
        /// </summary>
        private Dictionary<string, object> state = new Dictionary<string, object>();
        private readonly object gate = new object();

        public int Concurrency = 4;
        public int ChunkConnections = 4;

        public Sync(string dir, Manifest m, ServerInfo info) {
            Dir = dir; Manifest = m; Info = info;
            StateFile = Path.Combine(dir, ".lanrolio-state.json");
            LoadState();
            // Settings.Connections is clamped into 1..8, so a setting of 0 gives 1 and a setting
            // of 20 gives 8.
            Concurrency = Math.Max(1, Math.Min(8, Settings.Connections));
            ChunkConnections = Math.Max(1, Math.Min(8, Settings.Connections));
        }

        private void LoadState() {
            try {
                // A missing or unreadable state file leaves the map empty, and the next Scan then
                // hashes every file whose size matches.
                if (File.Exists(StateFile)) {
                    var d = Json.Obj(Json.Parse(File.ReadAllText(StateFile)));
                    // When the parsed JSON gives no object, the fresh empty map is kept.
                    if (d != null) state = d;
                }
            } catch (Exception e) { Log.Write("state load: " + e.Message); state = new Dictionary<string, object>(); }
        }
        private void SaveState() {
            // The lock keeps Remember calls on worker threads from changing the map while
            // Stringify walks it.
            lock (gate) {
                try {
                    // Writing to a .tmp file first means a crash during the write leaves the
                    // previous state file intact, not a half-written one.
                    File.WriteAllText(StateFile + ".tmp", Json.Stringify(state));
                    if (File.Exists(StateFile)) File.Delete(StateFile);
                    File.Move(StateFile + ".tmp", StateFile);
                } catch (Exception e) { Log.Write("state save: " + e.Message); }
            }
        }
        public void ClearState() {
            // Only the map is swapped under the lock, and a failed delete is ignored because the
            // file will be rewritten on the next save.
            lock (gate) state = new Dictionary<string, object>();
            try { File.Delete(StateFile); } catch { }
        }

        /// <summary>
        /// Streams the file through a 1 MiB buffer so large files are never held in memory, and
        /// checks for cancellation after each block.
        /// </summary>
        private static string Sha256(string file, Action<long> onBytes, CancellationToken ct) {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20)) {
                var buf = new byte[1 << 20];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
                    ct.ThrowIfCancellationRequested();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    if (onBytes != null) onBytes(n);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                // Gives lowercase hex with no dashes (64 characters), which is the form compared
                // against the manifest's Sha and kept in the state file.
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        //
        // Compare size and state file first; hash only what changed and mark
        // it valid afterwards, so launches after the first are near instant.
        //
        public void Scan(CancellationToken ct, bool fullVerify) {
            P.Phase = "scanning";
            P.FilesTotal = Manifest.Files.Count; P.FilesDone = 0;
            P.BytesTotal = Manifest.TotalBytes; P.BytesDone = 0;
            // Missing and MissingBytes are rebuilt from scratch each time, so a second Scan does
            // not add duplicates.
            Missing = new List<ManifestFile>(); MissingBytes = 0;
            int done = 0;
            foreach (var f in Manifest.Files) {
                ct.ThrowIfCancellationRequested();
                P.Current = f.Path;
                P.FilesDone = ++done;
                string full = LocalPath(f.Path);
                bool ok = false;
                // A path that LocalPath rejects (null) counts as missing, and DownloadOne will
                // then refuse it.
                if (full != null && File.Exists(full)) {
                    var fi = new FileInfo(full);
                    // A size mismatch marks the file missing without hashing it at all.
                    if (fi.Length == f.Size) {
                        object rec; Dictionary<string, object> h = null;
                        lock (gate) { if (state.TryGetValue(f.Path, out rec)) h = Json.Obj(rec); }
                        long mtime = fi.LastWriteTimeUtc.Ticks;
                        // The fast path needs all three recorded values to match, so touching a
                        // file changes its last-write ticks and forces one rehash even if the
                        // content is the same.
                        if (!fullVerify && h != null
                            && Json.Num(h, "size", -1) == f.Size
                            && Json.Num(h, "mtime", -1) == mtime
                            && Json.Str(h, "sha", "") == f.Sha) ok = true;
                        else {
                            // Only a hash that matches is remembered; a mismatch leaves any old
                            // record in place, but that record no longer matches the mtime or the
                            // file is replaced after download.
                            string got = Sha256(full, null, ct);
                            ok = got == f.Sha;
                            if (ok) Remember(f.Path, f.Size, mtime, got);
                        }
                    }
                }
                // Kept files count toward BytesDone, so progress starts at the share of the
                // install already present.
                if (ok) P.BytesDone += f.Size;
                else { Missing.Add(f); MissingBytes += f.Size; }
                // Saves every 256 files (when the low eight bits of done are zero), so an
                // interrupted scan keeps most of the hashing it did.
                if ((done & 0xFF) == 0) SaveState();
            }
            SaveState();
            P.Phase = "scanned";
        }
        /// <summary>
        /// Turns a manifest path that uses '/' into a local path under Dir, and returns null for
        /// anything that would resolve outside it.
        /// </summary>
        private string LocalPath(string rel) {
            string full = Path.Combine(Dir, rel.Replace('/', '\\'));
            // The trailing separator stops a sibling folder that shares the prefix, such as Game2
            // next to Game, from passing the containment check. It is the platform's own, which
            // full paths use.
            string root = Path.GetFullPath(string.IsNullOrEmpty(Dir) ? "." : Dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // For example, with Dir C:\Game a path of "../x" resolves to C:\x, fails the prefix
            // test, and gives null.
            if (!Path.GetFullPath(full).StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
            return full;
        }

        /// <summary>
        /// Records a verified file so the next Scan can skip hashing it while size and last-write
        /// time stay the same.
        /// </summary>
        private void Remember(string path, long size, long mtime, string sha) {
            var rec = new Dictionary<string, object>();
            rec["size"] = size; rec["mtime"] = mtime; rec["sha"] = sha;
            lock (gate) state[path] = rec;
        }

        public void Download(CancellationToken ct) {
            P.Phase = "downloading";
            // Progress is reset to the missing set only, so the bar covers what this run fetches
            // and not the whole install.
            P.BytesTotal = MissingBytes; P.BytesDone = 0;
            P.FilesTotal = Missing.Count; P.FilesDone = 0;
            P.DownloadedNow = 0;
            var queue = new Queue<ManifestFile>(Missing);
            var errors = new List<string>();
            var speedGate = new object();
            long window = 0; var windowStart = DateTime.UtcNow;
            // Every byte counter goes through this callback; negative n undoes bytes that a failed
            // attempt counted, so totals stay right across retries.
            Action<int> tick = (n) => {
                Interlocked.Add(ref P.BytesDone, n);
                Interlocked.Add(ref P.DownloadedNow, n);
                lock (speedGate) {
                    window += n;
                    double span = (DateTime.UtcNow - windowStart).TotalSeconds;
                    // Speed is worked out over windows of at least one second; for example 12 MiB
                    // counted over 1.2 s gives 10 MiB/s, and then the window resets.
                    if (span >= 1.0) { P.Speed = window / span; window = 0; windowStart = DateTime.UtcNow; }
                }
            };
            var workers = new List<Task>();
            // Each worker pulls files from the shared queue under its lock until the queue is
            // empty, so no file is taken twice.
            for (int w = 0; w < Math.Max(1, Concurrency); w++) {
                workers.Add(Task.Run(() => {
                    while (true) {
                        ManifestFile f;
                        lock (queue) { if (queue.Count == 0) return; f = queue.Dequeue(); }
                        ct.ThrowIfCancellationRequested();
                        string err = null;
                        // Up to four attempts, with waits of 1.5 s, 3 s and 4.5 s between them; a
                        // cancellation is rethrown at once and not retried.
                        for (int attempt = 1; attempt <= 4; attempt++) {
                            try { DownloadOne(f, tick, ct); err = null; break; }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception e) {
                                err = e.Message;
                                Log.Write(string.Format("download {0} attempt {1}: {2}", f.Path, attempt, e.Message));
                                if (attempt < 4) Thread.Sleep(1500 * attempt);
                            }
                        }
                        // A file that fails all attempts is recorded, and the worker goes on with
                        // the next file, so one bad file does not stop the run.
                        if (err != null) lock (errors) errors.Add(f.Path + ": " + err);
                        Interlocked.Increment(ref P.FilesDone);
                        // Saves state about every 32 finished files, which keeps the Remember
                        // records of completed downloads.
                        if ((P.FilesDone & 31) == 0) SaveState();
                    }
                }, ct));
            }
            var sw = Stopwatch.StartNew();
            try { Task.WaitAll(workers.ToArray()); }
            catch (AggregateException ex) {
                // Task.WaitAll wraps failures, so a cancellation is surfaced first, ahead of any
                // other error, so that callers can tell it apart.
                foreach (var inner in ex.InnerExceptions) if (inner is OperationCanceledException) throw inner;
                throw ex.InnerExceptions[0];
            }
            SaveState();
            double seconds = Math.Max(0.001, sw.Elapsed.TotalSeconds);
            Log.Write("download run: " + (P.DownloadedNow / 1048576.0).ToString("0.0") + " MB in " + seconds.ToString("0") + " s (" + (P.DownloadedNow / 1048576.0 / seconds).ToString("0.0") + " MB/s, " + Concurrency + " files x " + ChunkConnections + " connections)");
            // Only the first eight failures are listed in the message, and Phase stays
            // "downloading" when this throws.
            if (errors.Count > 0) throw new Exception(errors.Count + " file(s) could not be downloaded:\r\n" + string.Join("\r\n", errors.GetRange(0, Math.Min(8, errors.Count)).ToArray()));
            P.Phase = "done";
        }

        /// <summary>
        /// Downloads into full + ".part" and moves the file into place only after its size and hash
        /// match the manifest, so a file at the final path is never partial.
        /// </summary>
        private void DownloadOne(ManifestFile f, Action<int> tick, CancellationToken ct) {
            string full = LocalPath(f.Path);
            if (full == null) throw new IOException("path outside install folder: " + f.Path);
            string part = full + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            P.Current = f.Path;

            // A zero-byte file gets an empty part file, and the size check, hash and move below
            // still run on it.
            if (f.Size == 0) { File.WriteAllBytes(part, new byte[0]); }
            if (f.Size >= ChunkThreshold && ChunkConnections > 1) {
                DownloadChunked(f, full, part, tick, ct);
                return;
            }
            // A .chunks marker means this file was being fetched in chunks;
            // resuming it as a single stream would leave holes, since a
            // chunk completed in the past would be inside the part file
            // without having been written by the current run.
            if (File.Exists(part + ".chunks")) { try { File.Delete(part + ".chunks"); File.Delete(part); } catch { } }
            long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A part file longer than the target cannot be a prefix of it, so it is dropped and
            // the download starts from zero.
            if (existing > f.Size) { File.Delete(part); existing = 0; }

            if (existing < f.Size) {
                var req = (HttpWebRequest)WebRequest.Create(Info.FilesBase + Http.UrlPath(f.Path));
                req.UserAgent = Http.UserAgent;
                req.Timeout = 30000; req.ReadWriteTimeout = 60000;
                req.AllowAutoRedirect = true;
                // Asks only for the bytes after those already in the part file; for example 10 MiB
                // kept of 30 requests from offset 10,485,760.
                if (existing > 0) req.AddRange(existing);
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) {
                    var errorReply = we.Response as HttpWebResponse;
                    // A 416 reply means the server refused that range, so the part file is dropped
                    // and the whole file is requested again without a range.
                    if (errorReply != null && errorReply.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) {
                        errorReply.Close(); File.Delete(part); existing = 0;
                        req = (HttpWebRequest)WebRequest.Create(Info.FilesBase + Http.UrlPath(f.Path));
                        req.UserAgent = Http.UserAgent; req.Timeout = 30000; req.ReadWriteTimeout = 60000;
                        resp = (HttpWebResponse)req.GetResponse();
                    } else {
                        // Any other error reply is closed before the retry, so it does not hold
                        // on to its connection.
                        if (errorReply != null) errorReply.Close();
                        throw;
                    }
                }
                using (resp) {
                    // A 200 reply to a range request sends the whole file, so existing is cleared
                    // and the part file is truncated by FileMode.Create below.
                    if (resp.StatusCode == HttpStatusCode.OK && existing > 0) existing = 0;
                    else if (resp.StatusCode != HttpStatusCode.OK && resp.StatusCode != HttpStatusCode.PartialContent)
                        throw new Exception("HTTP " + (int)resp.StatusCode);
                    // Append continues a resumed part file; Create starts it over.
                    using (var outFs = new FileStream(part, existing > 0 ? FileMode.Append : FileMode.Create,
                                                      FileAccess.Write, FileShare.None, 1 << 20))
                    using (var stream = resp.GetResponseStream()) {
                        if (existing > 0) tick(0);
                        var buf = new byte[1 << 20];
                        int n;
                        long ticked = 0;
                        try {
                            while ((n = stream.Read(buf, 0, buf.Length)) > 0) {
                                ct.ThrowIfCancellationRequested();
                                outFs.Write(buf, 0, n);
                                tick(n);
                                ticked += n;
                            }
                        } catch {
                            // The bytes stay in the part file, and the retry adds them back as
                            // kept bytes, so those counted during this attempt are subtracted.
                            if (ticked > 0) tick(-(int)Math.Min(int.MaxValue, ticked));
                            throw;
                        }
                    }
                }
                // Kept bytes are counted only after the stream ends without error; in the 10 of 30
                // MiB example the loop ticks 20 MiB and this adds the other 10.
                if (existing > 0) Interlocked.Add(ref P.BytesDone, existing);
            } else {
                // The part file is already full length, so no request is made and its bytes are
                // only counted before it is verified.
                Interlocked.Add(ref P.BytesDone, existing);
            }

            long got = new FileInfo(part).Length;
            // A wrong size or hash deletes the part file, so the retry in Download starts from
            // zero and does not resume bad bytes.
            if (got != f.Size) { File.Delete(part); throw new Exception("size mismatch (" + got + " of " + f.Size + ")"); }
            string sha = Sha256(part, null, ct);
            if (sha != f.Sha) { File.Delete(part); throw new Exception("checksum mismatch - retrying"); }
            // The existing file is removed first because File.Move fails when the destination
            // exists.
            if (File.Exists(full)) File.Delete(full);
            File.Move(part, full);
            // The recorded mtime is read after the move so it matches what Scan will see next
            // time.
            Remember(f.Path, f.Size, new FileInfo(full).LastWriteTimeUtc.Ticks, sha);
        }

        /// <summary>
        /// A large file is fetched as disjoint ranges over parallel
        /// connections and written into their offsets.
        /// </summary>
        private void DownloadChunked(ManifestFile f, string full, string part, Action<int> tick, CancellationToken ct) {
            // The .chunks file lists one finished chunk index per line and is the only record of
            // which ranges in the preallocated part file hold real data.
            string chunksFile = part + ".chunks";
            int nChunks = (int)((f.Size + ChunkSize - 1) / ChunkSize);
            var have = new HashSet<int>();
            // Resuming needs a part file of exactly the final length plus the chunk list; without
            // either, the download starts over.
            bool fresh = !File.Exists(part) || new FileInfo(part).Length != f.Size || !File.Exists(chunksFile);
            if (!fresh) {
                foreach (var line in File.ReadAllLines(chunksFile)) {
                    // Lines that do not parse or lie outside 0..nChunks-1 are skipped, so a
                    // damaged list only makes chunks download again.
                    int c; if (int.TryParse(line.Trim(), out c) && c >= 0 && c < nChunks) have.Add(c);
                }
            } else {
                // The part file is set to full length up front so each worker can seek to its own
                // offset and write there.
                using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None)) fs.SetLength(f.Size);
                File.WriteAllText(chunksFile, "");
            }
            // Chunks already on disk from an interrupted run count once.
            long kept = 0;
            // The last chunk may be short; with a 100 MiB file and chunks 0 and 3 kept, this adds
            // 32 + min(32, 100 - 96) = 36 MiB.
            foreach (int c in have) kept += Math.Min(ChunkSize, f.Size - (long)c * ChunkSize);
            if (kept > 0) Interlocked.Add(ref P.BytesDone, kept);

            var queue = new Queue<int>();
            for (int c = 0; c < nChunks; c++) if (!have.Contains(c)) queue.Enqueue(c);
            object chunkGate = new object();
            Exception failure = null;
            string url = Info.FilesBase + Http.UrlPath(f.Path);
            // Never more workers than chunks left, yet at least one; if every chunk is already
            // kept, that worker returns at once and only the hash check runs.
            int workers = Math.Max(1, Math.Min(ChunkConnections, queue.Count));
            var tasks = new List<Task>();
            for (int w = 0; w < workers; w++) tasks.Add(Task.Run(() => {
                var buf = new byte[1 << 20];
                while (true) {
                    int c;
                    lock (queue) { if (queue.Count == 0) return; c = queue.Dequeue(); }
                    // Once a chunk has failed for good, the other workers stop taking new chunks,
                    // though the one just dequeued is dropped unfetched.
                    lock (chunkGate) { if (failure != null) return; }
                    ct.ThrowIfCancellationRequested();
                    long start = (long)c * ChunkSize;
                    // end is inclusive as a Range header needs; for chunk 3 of a 100 MiB file this
                    // gives bytes 100,663,296 to 104,857,599.
                    long end = Math.Min(f.Size, start + ChunkSize) - 1;
                    Exception last = null;
                    for (int attempt = 1; attempt <= 4; attempt++) {
                        long got = 0;
                        try {
                            var req = (HttpWebRequest)WebRequest.Create(url);
                            req.UserAgent = Http.UserAgent;
                            req.Timeout = 30000; req.ReadWriteTimeout = 60000;
                            req.AllowAutoRedirect = true;
                            req.AddRange(start, end);
                            using (var resp = (HttpWebResponse)req.GetResponse()) {
                                // Anything but 206 would mean the body is not the asked-for range,
                                // so writing it at this offset would corrupt the file.
                                if (resp.StatusCode != HttpStatusCode.PartialContent)
                                    throw new Exception("server did not honour the range request (HTTP " + (int)resp.StatusCode + ")");
                                // Each attempt opens its own stream with FileShare.ReadWrite so
                                // parallel workers can write their separate regions of the same
                                // part file.
                                using (var outFs = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1 << 20))
                                using (var stream = resp.GetResponseStream()) {
                                    outFs.Seek(start, SeekOrigin.Begin);
                                    long expected = end - start + 1;
                                    while (got < expected) {
                                        // Reads are capped at the bytes still expected, so an
                                        // over-long body never spills into the next chunk.
                                        int n = stream.Read(buf, 0, (int)Math.Min(buf.Length, expected - got));
                                        if (n <= 0) break;
                                        ct.ThrowIfCancellationRequested();
                                        outFs.Write(buf, 0, n);
                                        got += n;
                                        tick(n);
                                    }
                                    if (got != expected) throw new Exception("chunk " + c + " short (" + got + " of " + expected + ")");
                                }
                            }
                            // A chunk is listed only after all its bytes are written, and the lock
                            // keeps appends from two workers from interleaving.
                            lock (chunkGate) File.AppendAllText(chunksFile, c + "\r\n");
                            last = null; break;
                        } catch (OperationCanceledException) { throw; }
                        catch (Exception e) {
                            last = e;
                            // An error reply is closed, so it does not hold on to its connection.
                            var we = e as WebException;
                            if (we != null && we.Response != null) we.Response.Close();
                            // Bytes from a failed attempt are taken back out of progress because
                            // the chunk will be fetched again from its start.
                            if (got > 0) tick(-(int)Math.Min(int.MaxValue, got));
                            Log.Write("download " + f.Path + " chunk " + c + " attempt " + attempt + ": " + e.Message);
                            if (attempt < 4) Thread.Sleep(1500 * attempt);
                        }
                    }
                    // Only the first failure is kept; the part and .chunks files stay, so
                    // Download's own retry resumes from the chunks that finished.
                    if (last != null) { lock (chunkGate) { if (failure == null) failure = last; } return; }
                }
            }, ct));
            try { Task.WaitAll(tasks.ToArray()); }
            catch (AggregateException ex) {
                foreach (var inner in ex.InnerExceptions) if (inner is OperationCanceledException) throw inner;
                throw ex.InnerExceptions[0];
            }
            // Failed chunks are raised only after all workers stop, so no worker is still writing
            // into the part file.
            if (failure != null) throw failure;
            string sha = Sha256(part, null, ct);
            // A hash mismatch drops both files, since the chunk list cannot show which range was
            // bad.
            if (sha != f.Sha) {
                File.Delete(part); File.Delete(chunksFile);
                throw new Exception("checksum mismatch - retrying");
            }
            File.Delete(chunksFile);
            if (File.Exists(full)) File.Delete(full);
            File.Move(part, full);
            Remember(f.Path, f.Size, new FileInfo(full).LastWriteTimeUtc.Ticks, sha);
        }

        //
        // The client resolves its realm list from Data\<locale>\realmlist.wtf.
        // Point every locale folder present in the build at the local proxy.
        //
        public void ConfigureRealm() {
            // A failure here is only logged, so the realm settings below are still written.
            try { IntegrityLock(); }
            catch (Exception e) { Log.Write("integrity lock: " + e.Message); }
            var dataDir = Path.Combine(Dir, "Data");
            var locales = new List<string>();
            if (Directory.Exists(dataDir))
                foreach (var d in Directory.GetDirectories(dataDir)) {
                    string name = Path.GetFileName(d);
                    // Only four-character folder names that already hold a realmlist.wtf count as
                    // locales.
                    if (name.Length == 4 && File.Exists(Path.Combine(d, "realmlist.wtf"))) locales.Add(d);
                }
            // With no locale found, a Data\enUS folder is created so there is at least one
            // realmlist.wtf.
            if (locales.Count == 0) locales.Add(Path.Combine(dataDir, "enUS"));
            foreach (var loc in locales) {
                Directory.CreateDirectory(loc);
                File.WriteAllText(Path.Combine(loc, "realmlist.wtf"),
                    "set realmlist 127.0.0.1\r\n", Encoding.ASCII);
            }

            string wtfDir = Path.Combine(Dir, "WTF");
            Directory.CreateDirectory(wtfDir);
            string cfg = Path.Combine(wtfDir, "Config.wtf");
            var lines = new List<string>();
            // Existing Config.wtf lines are kept, and SetCVar replaces or adds only these four
            // keys.
            if (File.Exists(cfg)) lines.AddRange(File.ReadAllLines(cfg));
            SetCVar(lines, "realmName", Info.RealmName);
            SetCVar(lines, "realmList", "127.0.0.1");
            SetCVar(lines, "accounttype", "LK");
            SetCVar(lines, "readTerminationWithoutNotice", "1");
            File.WriteAllLines(cfg, lines.ToArray(), Encoding.ASCII);
            // Addon names taken from the manifest count as required addons, on top of the fixed
            // rules.
            try { EnsureRequiredAddons(Dir, ShippedAddons()); } catch (Exception e) { Log.Write("addon lock: " + e.Message); }
        }

        /// <summary>
        /// Deletes files under Data and Interface that the manifest does not list, and returns how
        /// many were deleted.
        /// </summary>
        public int IntegrityLock() {
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Paths are put into '/' form and compared case-insensitively, the same form rel takes
            // below.
            foreach (var f in Manifest.Files) allowed.Add(f.Path.Replace('\\', '/'));
            // A manifest under 200 distinct paths skips the pass entirely, so a short or partial
            // manifest cannot wipe the install.
            if (allowed.Count < 200) { Log.Write("integrity lock skipped: manifest only " + allowed.Count + " files"); return 0; }
            int removed = 0;
            foreach (var top in new[] { "Data", "Interface" }) {
                string root = Path.Combine(Dir, top);
                if (!Directory.Exists(root)) continue;
                string[] files;
                try { files = Directory.GetFiles(root, "*", SearchOption.AllDirectories); }
                catch (Exception e) { Log.Write("integrity scan " + top + ": " + e.Message); continue; }
                foreach (var full in files) {
                    // Turns the full path into a manifest-style relative path, for example
                    // Dir\Interface\AddOns\X\a.lua becomes Interface/AddOns/X/a.lua.
                    var rel = full.Substring(Dir.Length).TrimStart('\\', '/').Replace('\\', '/');
                    if (allowed.Contains(rel)) continue;
                    string leaf = Path.GetFileName(full);
                    // Per-realm data the game rewrites at login; leave it alone.
                    if (leaf.Equals("realmlist.wtf", StringComparison.OrdinalIgnoreCase)) continue;
                    // Files whose names start with .lanrolio are kept.
                    if (leaf.StartsWith(".lanrolio", StringComparison.OrdinalIgnoreCase)) continue;
                    // The attributes are reset first because File.Delete fails on read-only files,
                    // and a file that still cannot be deleted is logged and skipped.
                    try { File.SetAttributes(full, FileAttributes.Normal); File.Delete(full); removed++; Log.Write("integrity: removed " + rel); }
                    catch (Exception e) { Log.Write("integrity delete " + rel + ": " + e.Message); }
                }
            }
            if (removed > 0) Log.Write("integrity lock: removed " + removed + " unauthorised file(s) from Data/Interface");
            return removed;
        }

        private static bool IsPlayerChoice(string name) {
            foreach (string prefix in PlayerChoicePrefixes)
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Gathers the first folder name under Interface/AddOns/ from each manifest path, for
        /// example Interface/AddOns/Foo/Foo.toc gives Foo.
        /// </summary>
        private HashSet<string> ShippedAddons() {
            var shipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Manifest == null || Manifest.Files == null) return shipped;
            foreach (var f in Manifest.Files) {
                string path = f.Path.Replace('\\', '/');
                if (!path.StartsWith("Interface/AddOns/", StringComparison.OrdinalIgnoreCase)) continue;
                string rest = path.Substring("Interface/AddOns/".Length);
                int slash = rest.IndexOf('/');
                // Files lying directly in AddOns (no further slash) and empty names (slash at 0)
                // add nothing.
                if (slash > 0) shipped.Add(rest.Substring(0, slash));
            }
            return shipped;
        }

        /// <summary>
        /// Runs without the shipped set, so only the prefix rules and the fixed lists decide what
        /// is required.
        /// </summary>
        internal static void EnsureRequiredAddons(string dir) {
            EnsureRequiredAddons(dir, null);
        }

        //
        // Required addons are switched back on wherever a saved AddOns.txt
        // has them disabled. Default-off addons are switched off once per
        // file; after that the player's own choice is kept.
        //
        internal static void EnsureRequiredAddons(string dir, HashSet<string> shipped) {
            string accountDir = Path.Combine(Path.Combine(dir, "WTF"), "Account");
            // With no WTF\Account folder there are no saved addon lists, so nothing is changed and
            // the init file is not touched.
            if (!Directory.Exists(accountDir)) return;
            string[] files;
            try { files = Directory.GetFiles(accountDir, "AddOns.txt", SearchOption.AllDirectories); }
            catch { return; }
            // The init file holds two kinds of entry: an AddOns.txt path already handled once, and
            // a "path|addon" pair whose default-off setting has already been applied.
            string initFile = Path.Combine(dir, ".lanrolio-addon-init");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {
                if (File.Exists(initFile))
                    foreach (var line in File.ReadAllLines(initFile)) {
                        string t = line.Trim();
                        if (t.Length > 0) seen.Add(t);
                    }
            } catch { }
            int enabledCount = 0;
            int disabledCount = 0;
            bool seenChanged = false;
            foreach (var file in files) {
                try {
                    // Keys use the full file path, so each account or character AddOns.txt is
                    // tracked separately.
                    bool firstSight = !seen.Contains(file);
                    var lines = new List<string>(File.ReadAllLines(file));
                    var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    bool changed = false;
                    for (int i = 0; i < lines.Count; i++) {
                        // Entries look like "Name: enabled"; the last colon splits them, and lines
                        // with no colon or one at the start are left untouched.
                        int colon = lines[i].LastIndexOf(':');
                        if (colon <= 0) continue;
                        string name = lines[i].Substring(0, colon).Trim();
                        string value = lines[i].Substring(colon + 1).Trim();
                        listed.Add(name);
                        // On a controller, names that PlayControls.IsConsolePort accepts are not
                        // treated as default-off.
                        bool defaultOff = Array.Exists(DefaultOffAddons, a => a.Equals(name, StringComparison.OrdinalIgnoreCase))
                            && (!PlayControls.IsController || !PlayControls.IsConsolePort(name));
                        bool required;
                        // Order of precedence: default-off or player-choice names are never
                        // required, then the fixed prefixes and shipped addons, then the force-on
                        // list.
                        if (defaultOff || IsPlayerChoice(name)) required = false;
                        else if (name.StartsWith("Ascension", StringComparison.OrdinalIgnoreCase)
                                 || name.StartsWith("LanroLio", StringComparison.OrdinalIgnoreCase)
                                 || (shipped != null && shipped.Contains(name))) required = true;
                        else required = Array.Exists(ForceOnAddons, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
                        // Only an explicit "disabled" is flipped; other values are left alone.
                        if (required && value.Equals("disabled", StringComparison.OrdinalIgnoreCase)) {
                            lines[i] = name + ": enabled";
                            changed = true;
                            enabledCount++;
                        } else if (defaultOff && (firstSight || !seen.Contains(file + "|" + name))) {
                            if (value.Equals("enabled", StringComparison.OrdinalIgnoreCase)) {
                                lines[i] = name + ": disabled";
                                changed = true;
                                disabledCount++;
                            }
                        }
                    }
                    foreach (string addon in DefaultOffAddons) {
                        if (seen.Contains(file + "|" + addon)) continue;
                        if (PlayControls.IsController && PlayControls.IsConsolePort(addon)) continue;
                        // A default-off addon that is neither listed nor installed is skipped
                        // without being recorded, so it is handled once it appears.
                        if (!listed.Contains(addon) && !Directory.Exists(Path.Combine(Path.Combine(Path.Combine(dir, "Interface"), "AddOns"), addon))) continue;
                        if (!listed.Contains(addon)) {
                            // An installed but unlisted default-off addon gets an explicit
                            // disabled line.
                            lines.Add(addon + ": disabled");
                            changed = true;
                            disabledCount++;
                        }
                        // Recording the pair here, after this run's change, is what makes the
                        // default apply once per file.
                        seen.Add(file + "|" + addon);
                        seenChanged = true;
                    }
                    if (firstSight) { seen.Add(file); seenChanged = true; }
                    // Files are written only when a line changed, and one unreadable file is
                    // skipped without stopping the others.
                    if (changed) File.WriteAllLines(file, lines.ToArray(), Encoding.ASCII);
                } catch { }
            }
            try {
                // The init file is rewritten only when something new was recorded, in UTF-8 as
                // PlayControls writes it.
                if (seenChanged) File.WriteAllLines(initFile, new List<string>(seen).ToArray(), new UTF8Encoding(false));
            } catch { }
            if (enabledCount > 0) Log.Write("addon lock: re-enabled " + enabledCount + " required addon(s)");
            if (disabledCount > 0) Log.Write("addon default: set " + disabledCount + " optional addon(s) off by default (players can re-enable them)");
        }

        /// <summary>
        /// Undoes the realm settings from ConfigureRealm: each existing realmlist.wtf gets a fixed
        /// address in place of the loopback one, and the realmList cvar line is removed.
        /// </summary>
        public void ScrubRealm() {
            string dataDir = Path.Combine(Dir, "Data");
            if (Directory.Exists(dataDir))
                foreach (var d in Directory.GetDirectories(dataDir)) {
                    string realmlist = Path.Combine(d, "realmlist.wtf");
                    if (File.Exists(realmlist)) File.WriteAllText(realmlist, "set realmlist 0.0.0.0\r\n", Encoding.ASCII);
                }
            string cfg = Path.Combine(Path.Combine(Dir, "WTF"), "Config.wtf");
            if (File.Exists(cfg)) {
                var lines = new List<string>();
                foreach (var line in File.ReadAllLines(cfg))
                    if (!line.StartsWith("SET realmList ", StringComparison.OrdinalIgnoreCase)) lines.Add(line);
                File.WriteAllLines(cfg, lines.ToArray(), Encoding.ASCII);
            }
        }

        public void StartRealmProxy() {
            try {
                // Only one proxy is started; repeat calls do nothing while one is set, and errors
                // are logged, not thrown.
                if (_proxy == null) {
                    // The proxy gets the server's realm address and both the auth and realm ports.
                    _proxy = new RealmProxy(Info.RealmAddress, new[] { Info.AuthPort, Info.RealmPort }, Log.Write);
                    _proxy.Start();
                }
            } catch (Exception e) { Log.Write("realm proxy: " + e.Message); }
        }

        public void StopRealmProxy() {
            try {
                if (_proxy != null) {
                    _proxy.Stop();
                    // Clearing the field lets a later StartRealmProxy create a fresh proxy.
                    _proxy = null;
                }
            } catch { }
        }

        private static void SetCVar(List<string> lines, string key, string value) {
            string prefix = "SET " + key + " ";
            for (int i = 0; i < lines.Count; i++) {
                if (lines[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                    lines[i] = prefix + "\"" + value + "\"";
                    return;
                }
            }
            lines.Add(prefix + "\"" + value + "\"");
        }

        /// <summary>
        /// Finds the drive whose root matches the folder's root, for example C:\, and returns its
        /// free space.
        /// </summary>
        public static long FreeBytes(string dir) {
            try {
                string root = Path.GetPathRoot(Path.GetFullPath(dir));
                foreach (var drive in DriveInfo.GetDrives())
                    if (string.Equals(drive.Name, root, StringComparison.OrdinalIgnoreCase)) return drive.AvailableFreeSpace;
            } catch { }
            // -1 means the drive could not be found or queried, so callers can tell an unknown
            // figure from a full disk.
            return -1;
        }

        //
        // Optional addons that start switched off; a player who turns one on
        // keeps it. Console port addons stay as they are on a controller.
        //
        private static readonly string[] DefaultOffAddons = new[] {
            "UnBot",
            "ConsolePort", "ConsolePortAdvanced", "ConsolePortBar", "ConsolePortHelp",
            "ConsolePortKeyboard", "ConsolePortLoader",
            "ConsolePortUI_Loot", "ConsolePortUI_Menu"
        };

        // Addons left entirely to the player.
        private static readonly string[] PlayerChoicePrefixes = new[] { "DragonUI", "ZygorGuides" };

        /// <summary>
        /// Names here are switched back on when disabled unless an earlier rule in
        /// EnsureRequiredAddons has already decided them.
        /// </summary>
        private static readonly string[] ForceOnAddons = new[] { "Mapster" };
    }
}
