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

        // Connect, fetch the manifest, scan, download what is missing, scan again: as MainForm joins them.
        Sync Install(IDictionary<string, byte[]> game)
        {
            web.Publish(game, "");
            var info = ServerInfo.Fetch(web.Url);
            var sync = new Sync(Dir, Manifest.Fetch(info.ManifestUrl), info);
            sync.Scan(CancellationToken.None, false);
            sync.Download(CancellationToken.None);
            sync.Scan(CancellationToken.None, false);
            return sync;
        }

        [Fact]
        public void DownloadsAMissingFileIntoAFreshFolder()
        {
            var sync = Install(new Dictionary<string, byte[]> { { "Data/enUS/patch.txt", Encoding.ASCII.GetBytes("patch data") } });

            Assert.Empty(sync.Missing);
            Assert.Equal("patch data", File.ReadAllText(Path.Combine(Dir, "Data", "enUS", "patch.txt")));
        }
    }
}
