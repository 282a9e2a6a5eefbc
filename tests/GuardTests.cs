using System;
using System.Diagnostics;
using Xunit;

namespace LanroLio.Tests
{
    public class GuardTests : Sandboxed
    {
        static GuardRules From(string json) { return GuardRules.FromServer(Json.Obj(Json.Parse(json))); }

        [Fact]
        public void ServerRulesAreMergedIntoTheDefaults()
        {
            var g = From("{\"intervalMs\":1000,\"graceMs\":3000,\"processes\":[\" SampleBlocked \",\"cheatengine\",\"\"],\"titles\":[\"Evil Window\"]}");

            Assert.True(g.Enabled);
            Assert.Equal(1000, g.IntervalMs);
            Assert.Equal(3000, g.GraceMs);
            Assert.Contains("sampleblocked", g.Processes);
            Assert.Single(g.Processes.FindAll(p => p == "cheatengine"));
            Assert.DoesNotContain("", g.Processes);
            Assert.Equal(GuardRules.Defaults().Processes.Count + 1, g.Processes.Count);
            Assert.Contains("evil window", g.Titles);
        }

        [Fact]
        public void TimesAreClampedTheAllowlistWinsAndScanningCanBeTurnedOff()
        {
            var g = From("{\"intervalMs\":100,\"graceMs\":-5,\"enabled\":false,\"allowProcesses\":[\"WireShark\"]}");

            Assert.Equal(500, g.IntervalMs);
            Assert.Equal(0, g.GraceMs);
            Assert.False(g.Enabled);
            Assert.DoesNotContain("wireshark", g.Processes);
            Assert.Contains("wireshark", GuardRules.FromServer(null).Processes);
        }

        [Fact]
        public void ABlockedModuleIsFoundOnTheFirstScanWhicheverPassItFallsOn()
        {
            // The grace period ends on the third pass, so the first scan is pass 2, and every
            // third pass after it. Mono gives every module the file name of the process's own
            // exe, so the rule names that.
            var rules = From("{\"graceMs\":500,\"intervalMs\":1200,\"modules\":[\"sleep\"]}");
            using (var game = Process.Start(new ProcessStartInfo("sleep", "8") { UseShellExecute = false }))
            {
                string found = Guard.Watch(game, Dir, rules, s => { }, null, IntPtr.Zero);

                Assert.Equal("injected module: sleep", found);
                Assert.True(game.WaitForExit(2000));
            }
        }
    }
}
