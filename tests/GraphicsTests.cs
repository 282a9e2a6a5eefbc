using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace LanroLio.Tests
{
    public class GraphicsTests : Sandboxed
    {
        readonly WebServer web = new WebServer();

        public override void Dispose() { web.Dispose(); base.Dispose(); }

        // Publishes a package as the website does: its zip and the meta json naming it.
        void Publish(GfxPackage pkg, string build, params string[] entries)
        {
            var ms = new MemoryStream();
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (string e in entries)
                    using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write(build + " " + e);
            string file = pkg.Id + "-" + build + ".zip";
            web.Files["uploads/downloads/" + file] = ms.ToArray();
            web.Text("uploads/downloads/" + pkg.JsonName, "{\"sha256\":\"" + WebServer.Sha(ms.ToArray()) + "\",\"build\":\"" + build + "\",\"file\":\"" + file + "\"}");
        }

        string Read(string rel) { return File.ReadAllText(Path.Combine(Dir, rel)); }

        [Fact]
        public void InstallsUpdatesWhenTheChecksumChangesAndRemovesItsOwnFiles()
        {
            var fog = GraphicsPlus.Fog;
            Put("LanroLio.exe", "game");
            Publish(fog, "1", "CoAVolFog.dll", "version.dll");

            Assert.Equal("1", fog.Install(Dir, web.Url, s => { }));
            Assert.True(fog.IsInstalled(Dir));
            Assert.False(fog.UpdateIfStale(Dir, web.Url, s => { }));
            Publish(fog, "2", "CoAVolFog.dll", "version.dll");
            Assert.True(fog.UpdateIfStale(Dir, web.Url, s => { }));
            Assert.Equal("2 CoAVolFog.dll", Read("CoAVolFog.dll"));

            Assert.Equal(2, fog.Uninstall(Dir, s => { }));
            Assert.Equal(new[] { Path.Combine(Dir, "LanroLio.exe") }, Directory.GetFiles(Dir));
        }

        [Fact]
        public void WritesOnlyThePackagesOwnFilesAndNothingOnAWrongChecksum()
        {
            var sharpen = GraphicsPlus.Sharpen;
            Publish(sharpen, "1", "d3d9.dll", "LanroLio-ReShade.txt", "reshade-shaders/Shaders/CAS.fx", "D3D9.DLL",
                "notes.txt", "Data/patch.MPQ", "reshade-shaders/../../evil.dll");

            sharpen.Install(Dir, web.Url, s => { });
            var written = new List<string>(Directory.GetFiles(Dir, "*", SearchOption.AllDirectories));
            written.Sort(StringComparer.Ordinal);
            Assert.Equal(new[] { "LanroLio-ReShade.txt", "d3d9.dll", "reshade-shaders/Shaders/CAS.fx" },
                written.ConvertAll(f => f.Substring(Dir.Length + 1)));

            web.Text("uploads/downloads/" + GraphicsPlus.Renderer.JsonName, "{\"sha256\":\"" + new string('0', 64) + "\",\"file\":\"r.zip\"}");
            web.Files["uploads/downloads/r.zip"] = Encoding.ASCII.GetBytes("not the published zip");
            Assert.Throws<Exception>(() => GraphicsPlus.Renderer.Install(Dir, web.Url, s => { }));
            Assert.False(File.Exists(Path.Combine(Dir, "ModernWoWRenderer.ini")));
        }

        [Fact]
        public void AForeignD3d9BlocksAndOurPackagesConflict()
        {
            Put("d3d9.dll", "someone else's wrapper");
            Assert.True(GraphicsPlus.ForeignD3D9(Dir));

            Put("LanroLio-ReShade.txt", "ours");
            Assert.False(GraphicsPlus.ForeignD3D9(Dir));
            Put("CoAVolFog.dll", "ours");
            // Renderer has to replace both, or Sharpen stays beside it.
            Assert.Equal(new[] { GraphicsPlus.Fog, GraphicsPlus.Sharpen }, GraphicsPlus.Conflict(GraphicsPlus.Renderer, Dir));
            Assert.Empty(GraphicsPlus.Conflict(GraphicsPlus.Fog, Dir));
        }
    }
}
