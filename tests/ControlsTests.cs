using System.Collections.Generic;
using System.IO;
using Xunit;

namespace LanroLio.Tests
{
    public class ControlsTests : Sandboxed
    {
        static string Lines(string file) { return string.Join("|", File.ReadAllLines(file)); }

        [Fact]
        public void ApplySwitchesConsolePortAndTellsEveryAccount()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "Interface", "AddOns", "ConsolePortBar"));
            string addons = Put("WTF/Account/ACC/Frostfall/Hero/AddOns.txt", "ConsolePort: disabled\r\nMapster: enabled\r\n\r\n");
            string lua = Path.Combine(Dir, "WTF", "Account", "ACC", "SavedVariables", "LanroLio_Controls.lua");

            PlayControls.Apply(Dir, true, true, s => { });
            Assert.Equal("ConsolePort: enabled|Mapster: enabled|ConsolePortBar: enabled", Lines(addons));
            Assert.Contains("[\"mode\"] = \"controller\"", File.ReadAllText(lua));

            PlayControls.Apply(Dir, false, true, s => { });
            Assert.Equal("ConsolePort: disabled|Mapster: enabled|ConsolePortBar: disabled", Lines(addons));
            Assert.Contains("[\"mode\"] = \"keyboard\"", File.ReadAllText(lua));
        }

        [Theory]
        [InlineData("Hero")]
        [InlineData("Héro")]   // read back from .lanrolio-addon-init as the same path
        public void AnUnforcedApplyKeepsWhatThePlayerChoseInGame(string character)
        {
            string addons = Put("WTF/Account/ACC/Frostfall/" + character + "/AddOns.txt", "ConsolePort: disabled\r\n");
            PlayControls.Apply(Dir, true, true, s => { });
            File.WriteAllText(addons, "ConsolePort: disabled\r\n");

            PlayControls.Apply(Dir, true, false, s => { });

            Assert.Equal("ConsolePort: disabled", Lines(addons));
        }

        [Fact]
        public void WoWpadXSettingsAreWrittenWholeOnceThenRepairedKeepingThePlayersValues()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PlayControls.WoWpadXExe));
            File.WriteAllText(PlayControls.WoWpadXExe, "");
            string path = Path.Combine(Path.GetDirectoryName(PlayControls.WoWpadXExe), "settings.json");
            File.WriteAllText(path, "{\"walkThreshold\":55}");
            Settings.WoWpadXSettingsFixed = "";

            PlayControls.EnsureWoWpadX(s => { });
            var d = Json.Obj(Json.Parse(File.ReadAllText(path)));
            Assert.Equal(70, d["walkThreshold"]);   // written whole from the defaults the first time
            Assert.Equal("2", Settings.WoWpadXSettingsFixed);

            d.Remove("cursorSpeed");
            d["walkThreshold"] = 55;
            d["cursorDeadzone"] = 0;
            d["gameProcessNames"] = new[] { "wow" };
            File.WriteAllText(path, Json.Stringify(d));
            PlayControls.EnsureWoWpadX(s => { });

            d = Json.Obj(Json.Parse(File.ReadAllText(path)));
            Assert.Equal(16, d["cursorSpeed"]);
            Assert.Equal(55, d["walkThreshold"]);
            Assert.Equal(20, d["cursorDeadzone"]);
            Assert.Equal(new object[] { "wow", "lanrolio" }, (object[])d["gameProcessNames"]);
        }
    }
}
