/*
 * These tests start a TestServer, join alice and bob, and send console lines that make them fire
 * or throw. They then set `busytest sleep`, which makes BusyPlugin's Update sleep that long each
 * frame. Each test waits for the watchdog's spike or heartbeat lines and matches the text.
 * StartWithPlayers waits for a heartbeat before returning, so each test's actions fall into a
 * fresh window.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ZBPerfWatchdog.Tests
{
    /// <summary>
    /// The jobs that need players: projectiles, explosions, per-player input and commands by players.
    /// </summary>
    [Collection("server")]
    public class PlayerJobTests
    {
        private static TestServer StartWithPlayers()
        {
            var server = new TestServer();
            // Alice joins first, so the stub gives her id 76561198000000001 and bob gets ...0002.
            // Only alice joins with the perfscan permission.
            server.Send("join alice 10 0 5 perfscan");
            server.Send("join bob 12 0 5");
            server.WaitFor("bob joined.");
            // A heartbeat has just reset the window when the test's actions start.
            server.WaitFor("HEARTBEAT |");
            return server;
        }

        [Fact]
        public void ProjectilesInFlightShowInSpikesAndLandedOnesInTheHeartbeat()
        {
            using TestServer server = StartWithPlayers();
            server.Send("alice fire 0.5 1");
            server.Send("bob throw 0.5 1");
            // Sleeping 150 ms in Update makes every frame longer than the default 100 ms spike
            // threshold while both throws are still in flight.
            server.Send("busytest sleep 150");
            server.WaitFor("PROJECTILES IN FLIGHT: 1 projectile(s) + 1 grenade(s) in flight | longest: ");
            server.Send("busytest sleep 0");
            string heartbeat = server.WaitFor("HEARTBEAT projectiles");
            // Both flew at once, so the peak is 2. By the heartbeat both have landed, so "now" is
            // none.
            Assert.Matches(@"peak concurrent: 2 \| longest flight: \d+\.\ds \| now: none$", heartbeat);
        }

        [Fact]
        public void ExplosionsShowInSpikesAndInTheHeartbeat()
        {
            using TestServer server = StartWithPlayers();
            server.Send("alice throw 0.1 4");
            server.Send("busytest sleep 150");
            // The explosion is placed at the thrower's position, alice's (10,0,5). The radius of 4
            // also reaches bob, who is 2 units away.
            server.WaitFor("RECENT EXPLOSION: (10,0,5) by 76561198000000001 radius 4 cost ");
            server.Send("busytest sleep 0");
            server.WaitFor("HEARTBEAT explosions | total this window: 1 | worst cost: ");
        }

        [Fact]
        public void SpikeSuspectsArePlayersByTheirInputTimeBusiestFirst()
        {
            using TestServer server = StartWithPlayers();
            // BusyPlugin's handler of a shot takes 5 ms of alice's input each time; bob's throw rounds to 0 or 1 ms.
            server.Send("alice fire 5 1");
            server.Send("alice fire 5 1");
            server.Send("bob throw 5 1");
            // Console lines run in the frame's Update, the queued input in a later frame's FixedUpdate.
            Thread.Sleep(200);
            server.Send("busytest sleep 150");
            // Alice's two shots cost about 2 × 5 ms, which matches [1-9]\d*. Bob's throw has no
            // handler, so it shows 0 or 1 ms.
            Assert.Matches(
                new Regex(@"suspects \(PlayerInput\): alice \(76561198000000001\) [1-9]\d*ms @ \(10,0,5\) \| bob \(76561198000000002\) [01]ms @ \(12,0,5\)$"),
                server.WaitFor("suspects (PlayerInput): "));
        }

        [Fact]
        public void ReloadStartsThePlayersInputTimeFromZero()
        {
            using TestServer server = StartWithPlayers();
            server.Send("alice fire 5 1");
            Thread.Sleep(200);
            server.Send("reload");
            server.WaitFor("Instrumented");
            server.Send("busytest sleep 150");
            // The reload drops alice's earlier 5 ms, so she is back at 0 or 1 ms.
            Assert.Matches(@"alice \(76561198000000001\) [01]ms @", server.WaitFor("suspects (PlayerInput): "));
        }

        [Fact]
        public void PerfscanRunsForPlayersWithThePermissionOnly()
        {
            using TestServer server = StartWithPlayers();
            // Bob joined with no permissions, so Server.Execute refuses him. Alice's perfscan
            // permission lets her through.
            server.Send("bob /perfscan");
            server.WaitFor("[to bob] You are not allowed to run /perfscan.");
            server.Send("alice /perfscan");
            server.WaitFor("STATIC RISK SCAN");
            server.WaitFor(">> BusyPlugin  (risk 5)");
            // The one at load and alice's.
            Assert.Equal(2, server.Shutdown().Count(l => l.Contains("STATIC RISK SCAN")));
        }
    }
}
