/*
 * Exercises Sync's realm handling against a sandboxed game folder: rewriting realm files, removing
 * unlisted files, toggling add-ons, and relaying and then undoing the realm connection. Each test
 * seeds files with Put, builds a Sync through Game, calls ConfigureRealm and checks the files on
 * disk afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace LanroLio.Tests
{
    public class RealmTests : Sandboxed
    {
        /// <summary>
        /// The manifest holds the listed Data MPQ entries plus two add-on tocs, so it always has
        /// listed + 2 entries. A null info falls back to the realm name Frostfall.
        /// </summary>
        Sync Game(int listed, ServerInfo info)
        {
            var m = new Manifest();
            for (int i = 0; i < listed; i++) m.Files.Add(new ManifestFile { Path = "Data/f" + i + ".MPQ" });
            m.Files.Add(new ManifestFile { Path = "Interface/AddOns/Shipped/Shipped.toc" });
            m.Files.Add(new ManifestFile { Path = "Interface/AddOns/DragonUI_Core/DragonUI_Core.toc" });   // shipped, but the player's choice
            return new Sync(Dir, m, info ?? new ServerInfo { RealmName = "Frostfall" });
        }

        /// <summary>
        /// Returns the raw text, so the assertions that use it also check line endings.
        /// </summary>
        string Read(string rel) { return File.ReadAllText(Path.Combine(Dir, rel)); }

        // A file's lines joined with '|', whichever line ends the platform wrote.
        static string Lines(string file) { return string.Join("|", File.ReadAllLines(file)); }

        [Fact]
        public void ConfigureRealmPointsEveryLocaleAndConfigWtfAtTheRelay()
        {
            Put("Data/enUS/realmlist.wtf", "set realmlist 10.0.0.1\r\n");
            Put("Data/deDE/realmlist.wtf", "set realmlist 10.0.0.1\r\n");
            Put("WTF/Config.wtf", "SET gxWindow \"1\"\r\nSET realmList \"10.0.0.1\"\r\n");

            // The realmlist files keep their CRLF endings, and Config.wtf keeps its existing lines
            // with new ones appended, which is why that file is compared through Lines.
            Game(1, null).ConfigureRealm();

            Assert.Equal("set realmlist 127.0.0.1\r\n", Read("Data/enUS/realmlist.wtf"));
            Assert.Equal("set realmlist 127.0.0.1\r\n", Read("Data/deDE/realmlist.wtf"));
            Assert.Equal("SET gxWindow \"1\"|SET realmList \"127.0.0.1\"|SET realmName \"Frostfall\"|" +
                "SET accounttype \"LK\"|SET readTerminationWithoutNotice \"1\"", Lines(Path.Combine(Dir, "WTF", "Config.wtf")));
        }

        /// <summary>
        /// These two cases put the cutoff between 199 manifest entries, where nothing is removed,
        /// and 200, where unlisted files go.
        /// </summary>
        [Theory]
        [InlineData(198, true)]    // 200 files with the two add-ons
        [InlineData(197, false)]   // a short manifest must not wipe the install
        public void IntegrityLockRemovesUnlistedFilesFromDataAndInterface(int listed, bool removes)
        {
            Put("Data/f0.MPQ", "listed");
            Put("Data/patch-Z.MPQ", "unlisted");
            Put("Interface/AddOns/Bot/Bot.lua", "unlisted");
            // The realmlist file, the dot-prefixed note and the screenshot are absent from the
            // manifest, yet must survive even when removal happens.
            Put("Data/enUS/realmlist.wtf", "set realmlist 0.0.0.0");
            Put("Data/.lanrolio-note", "ours");
            Put("Screenshots/a.jpg", "elsewhere");

            Game(listed, null).ConfigureRealm();

            Assert.Equal(!removes, File.Exists(Path.Combine(Dir, "Data", "patch-Z.MPQ")));
            Assert.Equal(!removes, File.Exists(Path.Combine(Dir, "Interface", "AddOns", "Bot", "Bot.lua")));
            foreach (string kept in new[] { "Data/f0.MPQ", "Data/enUS/realmlist.wtf", "Data/.lanrolio-note", "Screenshots/a.jpg" })
                Assert.True(File.Exists(Path.Combine(Dir, kept)), kept);
        }

        [Theory]
        [InlineData("Hero")]
        [InlineData("Héro")]   // read back from .lanrolio-addon-init as the same path
        public void RequiredAddonsComeBackOnAndDefaultOffOnesGoOffOnce(string character)
        {
            // With keyboard controls and a ConsolePort folder present, the first run is expected
            // to append ConsolePort as disabled; Other and DragonUI_Core keep the player's
            // setting.
            Settings.InputMode = PlayControls.Keyboard;
            Directory.CreateDirectory(Path.Combine(Dir, "Interface", "AddOns", "ConsolePort"));
            string addons = Put("WTF/Account/ACC/Frostfall/" + character + "/AddOns.txt",
                "LanroLio: disabled\r\nMapster: disabled\r\nShipped: disabled\r\nOther: disabled\r\n" +
                "UnBot: enabled\r\nDragonUI_Core: disabled\r\n");
            var sync = Game(1, null);

            sync.ConfigureRealm();
            Assert.Equal("LanroLio: enabled|Mapster: enabled|Shipped: enabled|Other: disabled|" +
                "UnBot: disabled|DragonUI_Core: disabled|ConsolePort: disabled", Lines(addons));

            // the player turns the default-off add-ons back on: that choice is kept
            File.WriteAllText(addons, "UnBot: enabled\r\nConsolePort: enabled\r\n");
            // The second run leaves the file exactly as the player wrote it, so default-off
            // add-ons are switched off only once per character, and the missing required add-ons
            // are not added back.
            sync.ConfigureRealm();
            Assert.Equal("UnBot: enabled|ConsolePort: enabled", Lines(addons));
        }

        /// <summary>
        /// Port 0 makes the OS pick an unused port, which is released before returning, so another
        /// process could take it in between.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // The realm server: echoes one connection's bytes back.
        static TcpListener Echo(int port)
        {
            var l = new TcpListener(IPAddress.Parse("127.0.0.2"), port);
            l.Start();
            Task.Run(async () =>
            {
                // Only one connection is accepted; bytes are echoed until the client closes and
                // ReadAsync returns 0.
                using (var c = await l.AcceptTcpClientAsync())
                {
                    var s = c.GetStream();
                    var buf = new byte[256];
                    int n;
                    while ((n = await s.ReadAsync(buf, 0, buf.Length)) > 0) await s.WriteAsync(buf, 0, n);
                }
            });
            return l;
        }

        [Fact]
        public void PlayRelaysTheRealmThenScrubsIt()
        {
            Put("Data/enUS/realmlist.wtf", "set realmlist 0.0.0.0\r\n");
            // The world port is never listened on; only the auth path is exercised.
            int auth = FreePort(), world = FreePort();
            var realm = Echo(auth);
            var sync = Game(1, new ServerInfo { RealmName = "Frostfall", RealmAddress = "127.0.0.2", AuthPort = auth, RealmPort = world });
            try
            {
                sync.ConfigureRealm();
                sync.StartRealmProxy();
                using (var c = new TcpClient("127.0.0.1", auth))
                {
                    var s = c.GetStream();
                    s.Write(Encoding.ASCII.GetBytes("LOGON\n"), 0, 6);
                    var buf = new byte[6];
                    int got = 0;
                    // Read can return fewer bytes than requested, hence the loop; the five-second
                    // timeout makes a dead relay fail instead of hang.
                    s.ReadTimeout = 5000;
                    while (got < 6) got += s.Read(buf, got, 6 - got);
                    Assert.Equal("LOGON\n", Encoding.ASCII.GetString(buf));
                }
                sync.StopRealmProxy();
                sync.ScrubRealm();

                // Once stopped, the relay's port must refuse connections.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", auth));
                // Scrubbing restores the seeded realmlist and removes realmList from Config.wtf,
                // which ConfigureRealm created.
                Assert.Equal("set realmlist 0.0.0.0\r\n", Read("Data/enUS/realmlist.wtf"));
                Assert.DoesNotContain("realmList", Read("WTF/Config.wtf"));
            }
            finally { realm.Stop(); sync.StopRealmProxy(); }
        }
    }
}
