using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using Rocket.API;
using Rocket.Core.Plugins;
using SDG.Unturned;
using UnityEngine;
using UnityEngine.LowLevel;
using ZBPerfWatchdog;
using Logger = Rocket.Core.Logging.Logger;

namespace BusyPlugin
{
    /// <summary>
    /// A plugin with an Update, an InvokeRepeating target, a Harmony prefix and event handlers, whose
    /// frame work the tests make heavy with `busytest sleep MS`.
    /// </summary>
    public class BusyPlugin : RocketPlugin
    {
        public static int SleepMs;

        public static event Action Ticked;

        public static void RaiseTicked()
        {
            Ticked?.Invoke();
        }

        protected override void Load()
        {
            new Harmony("BusyPlugin").PatchAll(typeof(BusyPlugin).Assembly);
            Ticked += Handlers.OnTicked;
            UseableGun.onProjectileSpawned += Handlers.OnShot;
            gameObject.AddComponent<Ticker>().Begin();
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Logger.Log(Probe.State());
        }

        private void Update()
        {
            if (SleepMs > 0)
            {
                Thread.Sleep(SleepMs);
            }
        }
    }

    public class Ticker : MonoBehaviour
    {
        public void Begin()
        {
            InvokeRepeating(nameof(Tick), 0.05f, 0.05f);
        }

        private void Tick()
        {
            PlayerLife.doDamage();
            BusyPlugin.RaiseTicked();

        }
    }

    public static class Handlers
    {
        public static void OnTicked()
        {
            Thread.SpinWait(1000);
        }

        public static void OnShot(UseableGun gun, GameObject projectile)
        {
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Named like the game's damage entry point, so a patch of it reads as one to the risk scan.
    /// </summary>
    public static class PlayerLife
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void doDamage()
        {
        }
    }

    [HarmonyPatch(typeof(PlayerLife), nameof(PlayerLife.doDamage))]
    internal static class DamagePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix()
        {
            Thread.SpinWait(1000);
        }
    }

    /// <summary>
    /// Needs the optional library, which the test server does not have.
    /// </summary>
    public class OptionalFeature : OptionalLib.Feature
    {
    }

    /// <summary>
    /// Its Update has a local of the optional library's type, so that body cannot be read.
    /// </summary>
    public class OptionalUser : MonoBehaviour
    {
        private void Update()
        {
            OptionalLib.Feature feature = null;
            if (BusyPlugin.SleepMs < 0)
            {
                feature = new OptionalLib.Feature();
            }
            GC.KeepAlive(feature);
        }
    }

    internal static class Probe
    {
        /// <summary>
        /// Marker systems in the engine loop and methods patched under the watchdog's Harmony id.
        /// </summary>
        public static string State()
        {
            int patches = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("ZBPerfWatchdog.PerPluginProfiler"));
            return $"PROBE markers: {Markers(PlayerLoop.GetCurrentPlayerLoop())} patches: {patches}";
        }

        private static int Markers(PlayerLoopSystem system)
        {
            return (system.type?.Name == "Marker" ? 1 : 0) + (system.subSystemList ?? new PlayerLoopSystem[0]).Sum(Markers);
        }
    }

    public class CommandBusyTest : IRocketCommand
    {
        public AllowedCaller AllowedCaller => AllowedCaller.Console;
        public string Name => "busytest";
        public string Help => "sleep MS | live | probe";
        public string Syntax => "";
        public List<string> Aliases => new List<string>();
        public List<string> Permissions => new List<string>();

        public void Execute(IRocketPlayer caller, string[] command)
        {
            switch (command[0])
            {
                case "sleep":
                    BusyPlugin.SleepMs = int.Parse(command[1]);
                    break;
                case "live":
                    Logger.Log($"LIVE top: {ZBPerfWatchdogPlugin.CurrentTopTypes(3)} | engine: {ZBPerfWatchdogPlugin.CurrentEnginePhases()} | ups: {ZBPerfWatchdogPlugin.CurrentUpsPercent()}");
                    break;
                case "probe":
                    Logger.Log(Probe.State());
                    break;
            }
        }
    }
}
