/*
 * Runs Sync and Manifest against a local WebServer that publishes a game, writing into the sandbox
 * folder Dir. Connect publishes the files, fetches ServerInfo and the manifest it points to, and
 * builds a Sync. Install then scans, downloads what is missing and scans again, so Missing
 * afterwards reflects what is on disk. web.Requests records each file request with its range, and
 * the tests match those entries as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace LanroLio.Tests
{
    public class SyncTests : Sandboxed
    {
        readonly WebServer web = new WebServer();

        public override void Dispose() { web.Dispose(); base.Dispose(); }

        // Connect and fetch the manifest as MainForm does.
        Sync Connect(IDictionary<string, byte[]> game)
        {
            web.Publish(game, "");
            var info = ServerInfo.Fetch(web.Url);
            return new Sync(Dir, Manifest.Fetch(info.ManifestUrl), info);
        }

        // Scan, download what is missing, scan again: as MainForm joins them.
        Sync Install(IDictionary<string, byte[]> game)
        {
            var sync = Connect(game);
            sync.Scan(CancellationToken.None, false);
            sync.Download(CancellationToken.None);
            sync.Scan(CancellationToken.None, false);
            return sync;
        }

        /// <summary>
        /// Builds a one-file game whose content is the ASCII bytes of text.
        /// </summary>
        static Dictionary<string, byte[]> One(string path, string text)
        {
            return new Dictionary<string, byte[]> { { path, Encoding.ASCII.GetBytes(text) } };
        }

        [Fact]
        public void DownloadsAMissingFileIntoAFreshFolder()
        {
            var sync = Install(One("Data/enUS/patch.txt", "patch data"));

            Assert.Empty(sync.Missing);
            Assert.Equal("patch data", File.ReadAllText(Path.Combine(Dir, "Data", "enUS", "patch.txt")));
        }

        [Fact]
        public void ManifestDropsEmptyAndClimbingPathsAndRefusesOneWithoutFiles()
        {
            // The empty path, the path climbing out with .., and the bare 7 are all dropped, so
            // only Data/a.MPQ survives, with its hash lowercased.
            web.Text("m.json", "{\"files\":[{\"path\":\"\"},{\"path\":\"../evil.dll\"},{\"path\":\"Data/a.MPQ\",\"size\":3,\"sha256\":\"ABC\"},7]}");
            web.Text("empty.json", "{\"generated\":\"x\"}");

            var m = Manifest.Fetch(web.Url + "m.json");

            var only = Assert.Single(m.Files);
            Assert.Equal("Data/a.MPQ", only.Path);
            Assert.Equal("abc", only.Sha);
            Assert.Equal("manifest has no files", Assert.Throws<Exception>(() => Manifest.Fetch(web.Url + "empty.json")).Message);
        }

        [Fact]
        public void QuickScanTrustsTheStateRecordAndFullVerifyHashesAgain()
        {
            var sync = Install(One("Data/a.txt", "original"));
            string file = Path.Combine(Dir, "Data", "a.txt");
            var stamp = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(file, stamp);
            sync.Scan(CancellationToken.None, false);   // hashed again, and the new time recorded
            // Both texts are 8 bytes and the old time is put back, so nothing a quick scan
            // compares has changed.
            File.WriteAllText(file, "tampered");
            File.SetLastWriteTimeUtc(file, stamp);

            // A fresh Sync over the same Dir trusts the record the first one left there, so the
            // tampering goes unseen until ClearState forces the full verify to hash the file.
            var again = new Sync(Dir, sync.Manifest, sync.Info);
            again.Scan(CancellationToken.None, false);
            Assert.Empty(again.Missing);
            again.ClearState();
            again.Scan(CancellationToken.None, true);
            Assert.Single(again.Missing);
        }

        [Theory]
        [InlineData(false, "01234")]
        [InlineData(true, "xxxxx")]   // a 200 answer to the range request starts the part over
        public void ResumesAPartFileWithARangeRequest(bool serverIgnoresRanges, string partText)
        {
            web.IgnoreRanges = serverIgnoresRanges;
            // A 5-byte part makes the resume ask for bytes=5-. When the server ignores that and
            // answers 200, the xxxxx part must be discarded for the final text to match.
            Put("Data/a.txt.part", partText);

            Install(One("Data/a.txt", "0123456789"));

            Assert.Contains("launcher/files/Data/a.txt bytes=5-", web.Requests);
            Assert.Equal("0123456789", File.ReadAllText(Path.Combine(Dir, "Data", "a.txt")));
            Assert.False(File.Exists(Path.Combine(Dir, "Data", "a.txt.part")));
        }

        [Fact]
        public void AChecksumMismatchFailsAfterItsTriesNamingTheFile()
        {
            var sync = Connect(One("Data/a.txt", "good"));
            // The served bytes are replaced after publishing, so they never match the manifest
            // hash taken from good.
            web.Text("launcher/files/Data/a.txt", "evil");
            sync.Scan(CancellationToken.None, false);

            var e = Assert.Throws<Exception>(() => sync.Download(CancellationToken.None));

            Assert.Contains("Data/a.txt: checksum mismatch", e.Message);
            // Four requests show how many tries a mismatch gets before Download gives up.
            Assert.Equal(4, web.Requests.FindAll(r => r == "launcher/files/Data/a.txt").Count);
            Assert.False(File.Exists(Path.Combine(Dir, "Data", "a.txt")));
        }

        [Fact]
        public void FetchesAFileOf48MiBInParallelRanges()
        {
            // ChunkThreshold is 48 MiB, or 50331648 bytes. The expected ranges split it into a 32
            // MiB chunk, 0-33554431, and the 16 MiB rest.
            var big = new byte[Sync.ChunkThreshold];
            new Random(1).NextBytes(big);

            Install(new Dictionary<string, byte[]> { { "Data/common.MPQ", big } });

            Assert.Contains("launcher/files/Data/common.MPQ bytes=0-33554431", web.Requests);
            Assert.Contains("launcher/files/Data/common.MPQ bytes=33554432-50331647", web.Requests);
            Assert.Equal(WebServer.Sha(big), WebServer.Sha(File.ReadAllBytes(Path.Combine(Dir, "Data", "common.MPQ"))));
        }
    }
}
