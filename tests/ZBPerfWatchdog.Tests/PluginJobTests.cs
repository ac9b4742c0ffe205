/*
 * These tests start the real plugin inside a TestServer process beside BusyPlugin, send console
 * commands and wait for log lines in order. The server collection keeps them from running in
 * parallel with each other. Unless a test says otherwise, the configuration gives a one-second
 * heartbeat, so a few heartbeats arrive within the wait limits. StartBusy makes BusyPlugin's
 * Update sleep 30 ms a frame and lets whole heartbeat windows pass before the test reads the
 * reports.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ZBPerfWatchdog.Tests
{
    /// <summary>
    /// The plugin's jobs, each through a server stand-in that loads it beside BusyPlugin.
    /// </summary>
    [Collection("server")]
    public class PluginJobTests
    {
        /// <summary>
        /// BusyPlugin's Update takes 30 ms a frame; returns once `heartbeats` heartbeats have passed since.
        /// </summary>
        private static TestServer StartBusy(int heartbeats)
        {
            var server = new TestServer();
            server.WaitFor("Instrumented");
            server.Send("busytest sleep 30");
            // The first heartbeat after the command may still cover idle frames, so the caller
            // picks how many windows to let pass.
            for (int i = 0; i < heartbeats; i++)
            {
                server.WaitFor("HEARTBEAT |");
            }
            return server;
        }

        [Fact]
        public void LoadWritesTheMissingConfigurationWithDefaults()
        {
            // With no configuration written, loading must go through the default path, which
            // writes the file and logs the default figures 100 and 60.
            using var server = new TestServer(configuration: null);
            server.WaitFor("[ZBPerfWatchdog] Spikes > 100ms, heartbeat every 60s.");
            string written = File.ReadAllText(server.ConfigurationFile);
            Assert.Contains("<SpikeThresholdMs>100</SpikeThresholdMs>", written);
            Assert.Contains("<HeartbeatIntervalSeconds>60</HeartbeatIntervalSeconds>", written);
        }

        [Fact]
        public void OtherPluginAndGameFrameMethodsAreTimedDespiteAMissingOptionalReference()
        {
            using var server = new TestServer();
            // OptionalUser's Update is queued but cannot be patched.
            server.WaitFor("[ZBPerfWatchdog] 1 method(s) could not be instrumented (skipped).");
            // BusyPlugin: its three behaviours, the Harmony prefix and three delegate targets; the framework's console behaviour.
            Assert.EndsWith("Instrumented 9 method(s) in 3 group(s): BusyPlugin(7), [Unturned](2), [Rocket](1)", server.WaitFor("Instrumented"));
            string cost = server.WaitFor("HEARTBEAT cost per plugin");
            // Each entry is a group name, alone or with "/type", and all of them must show up in
            // one cost line.
            foreach (string timed in new[] { "BusyPlugin: ", "BusyPlugin/Ticker: ", "BusyPlugin/DamagePatch: ", "BusyPlugin/Handlers: ", "[Unturned]/Provider: ", "[Rocket]/Server: " })
            {
                Assert.Contains(timed, cost);
            }
        }

        [Fact]
        public void RiskScanReportsTheOtherPluginAtLoadAndOnPerfscan()
        {
            using var server = new TestServer();
            // Risk 5 matches the sum of the two findings below, since RiskScanTests scores a
            // Thread.Sleep in Update at 3 and a patch of PlayerLife.doDamage at 2.
            server.WaitFor("[ZBPerfWatchdog] >> BusyPlugin  (risk 5)");
            server.WaitFor("[HIGH  ] BusyPlugin.Update() (runs every frame) calls Thread.Sleep");
            server.WaitFor("[MEDIUM] Harmony-patches PlayerLife.doDamage");
            server.Send("perfscan");
            server.WaitFor("STATIC RISK SCAN");
            server.WaitFor("[ZBPerfWatchdog] >> BusyPlugin  (risk 5)");
        }

        [Fact]
        public void HeartbeatRanksTheBusyPluginFirstAndGivesCoverage()
        {
            using TestServer server = StartBusy(heartbeats: 2);
            Assert.StartsWith("[ZBPerfWatchdog] HEARTBEAT cost per plugin (sorted): BusyPlugin: ", server.WaitFor("HEARTBEAT cost per plugin"));
            string coverage = server.WaitFor("HEARTBEAT coverage: ");
            // The text after the first colon is taken up to the '%', e.g. "HEARTBEAT coverage: 87%
            // ..." gives 87; the line itself is the failure message.
            Assert.True(int.Parse(coverage.Split(':')[1].Trim().Split('%')[0]) >= 50, coverage);
        }

        [Fact]
        public void HeartbeatEngineLineNamesThePhaseTheWorkRanIn()
        {
            using TestServer server = StartBusy(heartbeats: 2);
            Assert.StartsWith("[ZBPerfWatchdog] HEARTBEAT engine (ms/frame): Update (scripts): ", server.WaitFor("HEARTBEAT engine"));
        }

        [Fact]
        public void SpikeNamesTheTypeThatTookTheTime()
        {
            using var server = new TestServer();
            server.WaitFor("HEARTBEAT |");
            // 150 ms is above the 100 ms threshold, so one frame should be reported as a spike.
            server.Send("busytest sleep 150");
            Assert.Contains("[ZBPerfWatchdog] SPIKE: ", server.WaitFor("Heaviest now: BusyPlugin: "));
        }

        [Fact]
        public void ReloadInstrumentsOnceAndShutdownLeavesNoPatchOrMarker()
        {
            using var server = new TestServer();
            string instrumented = server.WaitFor("Instrumented");
            server.Send("busytest probe");
            // The same counts after reload show it did not stack a second set of patches, and the
            // last PROBE line, written during shutdown, must show none left.
            Assert.Equal("PROBE markers: 10 patches: 10", server.WaitFor("PROBE"));
            server.Send("reload");
            Assert.Equal(instrumented, server.WaitFor("Instrumented"));
            server.Send("busytest probe");
            Assert.Equal("PROBE markers: 10 patches: 10", server.WaitFor("PROBE"));
            Assert.Equal("PROBE markers: 0 patches: 0", server.Shutdown().Last(l => l.StartsWith("PROBE")));
        }

        [Fact]
        public void LiveFiguresGiveTheCurrentWindowToAnotherPlugin()
        {
            using TestServer server = StartBusy(heartbeats: 1);
            // Some frames into the next window.
            Thread.Sleep(500);
            // The live query runs mid-window, so it must report the current window and not wait
            // for the next heartbeat.
            server.Send("busytest live");
            string live = server.WaitFor("LIVE top: ");
            Assert.StartsWith("LIVE top: BusyPlugin: ", live);
            Assert.Contains("| engine: Update (scripts): ", live);
            // The last space-separated word of the line is read as an integer and only needs to
            // fall between 1 and 200.
            int ups = int.Parse(live.Substring(live.LastIndexOf(' ') + 1));
            Assert.InRange(ups, 1, 200);
        }
    }
}
