using System;
using Xunit;

namespace LanroLio.Tests
{
    public class ConnectTests : Sandboxed
    {
        readonly WebServer web = new WebServer();

        public override void Dispose() { web.Dispose(); base.Dispose(); }

        [Fact]
        public void FetchReadsTheRealmNewsAndGuardRules()
        {
            web.Text("launcher/info.json", "{\"name\":\"Northwind\",\"realm\":{\"name\":\"Frostfall\",\"address\":\"127.0.0.2\",\"port\":8086,\"authPort\":3725}," +
                "\"maintenance\":true,\"announcement\":\"Double XP\",\"news\":[{\"title\":\"Patch\",\"date\":\"2024-03-05\",\"body\":\"New\"},7,{\"title\":\"Bare\"}]," +
                "\"guard\":{\"processes\":[\"SampleBlocked\"]},\"launcher\":{\"version\":\"1.0.40\",\"url\":\"u\",\"sha256\":\"s\"}}");

            var s = ServerInfo.Fetch(web.Url);

            Assert.Equal("Frostfall", s.RealmName);
            Assert.Equal("127.0.0.2", s.RealmAddress);
            Assert.Equal(8086, s.RealmPort);
            Assert.Equal(3725, s.AuthPort);
            Assert.True(s.Maintenance);
            Assert.Equal("Double XP", s.Announcement);
            Assert.Equal(2, s.News.Count);
            Assert.Equal(new[] { "Patch", "2024-03-05", "New" }, s.News[0]);
            Assert.Equal(new[] { "Bare", "", "" }, s.News[1]);
            Assert.Contains("sampleblocked", s.Guard.Processes);
            Assert.Equal("1.0.40", s.LauncherVersion);
        }

        [Fact]
        public void MissingFieldsTakeDefaultsAndANonObjectIsRefused()
        {
            web.Text("launcher/info.json", "{\"name\":\"Northwind\"}");

            var s = ServerInfo.Fetch(web.Url);

            Assert.Equal("Northwind", s.RealmName);
            Assert.Equal("127.0.0.1", s.RealmAddress);
            Assert.Equal(3724, s.AuthPort);
            Assert.Equal(8085, s.RealmPort);
            Assert.Equal(web.Url + "launcher/manifest.json", s.ManifestUrl);
            Assert.Equal(web.Url + "launcher/files/", s.FilesBase);
            Assert.Equal(web.Url + "register", s.Register);
            Assert.Equal(GuardRules.Defaults().Processes.Count, s.Guard.Processes.Count);

            web.Text("launcher/info.json", "[1]");
            Assert.Equal("bad info.json", Assert.Throws<Exception>(() => ServerInfo.Fetch(web.Url)).Message);
        }
    }
}
