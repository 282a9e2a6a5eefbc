/*
 * Checks that Settings.Load takes the server, install folder and connection count from
 * launcher.ini beside the test binaries ahead of the saved JSON, while CloseOnPlay, which only the
 * JSON holds, still comes back.
 */
using System;
using System.IO;
using Xunit;

namespace LanroLio.Tests
{
    public class SettingsTests : Sandboxed
    {
        readonly string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.ini");

        /// <summary>
        /// Settings is static, so the ini is deleted and its fields reset here to keep later tests
        /// from seeing these values.
        /// </summary>
        public override void Dispose()
        {
            File.Delete(ini);
            Settings.ServerUrl = BuildInfo.ServerUrl;
            Settings.InstallDir = "";
            Settings.Connections = 4;
            base.Dispose();
        }

        [Fact]
        public void LauncherIniIsReadBeforeLauncherJson()
        {
            // Lines starting with # or ; are skipped, and the key's case and the spaces around =
            // do not matter.
            File.WriteAllText(ini, "# server=http://commented.out/\r\n; installdir=/nowhere\r\nSERVER = http://127.0.0.1:8088\r\n" +
                "installdir=/games/lanrolio\r\nconnections=20\r\n");
            Settings.InstallDir = "/from/json";
            Settings.CloseOnPlay = false;
            Settings.Save();
            Settings.InstallDir = "";
            Settings.CloseOnPlay = true;

            Settings.Load();

            Assert.Equal("http://127.0.0.1:8088/", Settings.ServerUrl);
            Assert.Equal("/games/lanrolio", Settings.InstallDir);
            Assert.Equal(8, Settings.Connections);
            Assert.False(Settings.CloseOnPlay);
        }
    }
}
