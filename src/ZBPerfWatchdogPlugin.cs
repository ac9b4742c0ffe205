/*
 * Measures where server frame time goes and logs it. Load sets baselines, hooks gun and throwable
 * spawn events and times DamageTool.explode. Once plugins are loaded, PatchEverything scans the
 * other Rocket plugins' assemblies plus selected Unturned and Rocket types, queues methods through
 * QueuePatch, and ApplyPendingPatches wraps them with Harmony timers that sum milliseconds per
 * declaring type. Update measures each frame and logs a SPIKE line when a frame reaches the
 * threshold; at each heartbeat it logs window summaries and then resets the window. Timings sit in
 * static collections behind lock objects and are read through Instance and the public static
 * accessors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using HarmonyLib;
using Rocket.API;
using Rocket.Core;
using Rocket.Core.Plugins;
using Rocket.Unturned;
using SDG.Unturned;
using Steamworks;
using UnityEngine;
using Logger = Rocket.Core.Logging.Logger;

namespace ZBPerfWatchdog
{
    public class ZBPerfWatchdogPlugin : RocketPlugin<ZBPerfWatchdogConfiguration>
    {
        /// <summary>
        /// Realtime stamp of the previous Update. Load seeds it so the first measured frame does
        /// not span the whole time since startup.
        /// </summary>
        private float lastFrameTime;
        /// <summary>
        /// GC collection counts at the last spike, or at Load. Each SPIKE line reports the
        /// collections that happened since the previous one.
        /// </summary>
        private int spikeGen0;
        private int spikeGen1;
        private int spikeGen2;
        /// <summary>
        /// Unscaled seconds accumulated since the last heartbeat. LogHeartbeat fires once this
        /// reaches HeartbeatIntervalSeconds, and ResetHeartbeatWindow zeroes it along with the
        /// other hb* fields.
        /// </summary>
        private float heartbeatTimer;
        /// <summary>
        /// Per-window frame statistics: the count, sum and worst of Update's frame deltas in ms.
        /// The window's average frame is hbSumFrameMs / hbFrameCount.
        /// </summary>
        private int hbFrameCount;
        private double hbSumFrameMs;
        private double hbMaxFrameMs;
        /// <summary>
        /// GC counts at the start of the heartbeat window. They are subtracted from the current
        /// counts to get collections per window.
        /// </summary>
        private int hbGen0;
        private int hbGen1;
        private int hbGen2;

        /// <summary>
        /// Harmony id shared by every patch this plugin applies, so UnpatchAll with it removes only
        /// these patches.
        /// </summary>
        private const string HarmonyId = "ZBPerfWatchdog.PerPluginProfiler";

        /// <summary>
        /// Created in Load; every Patch call goes through it.
        /// </summary>
        private Harmony harmony;
        /// <summary>
        /// Methods already queued or patched. QueuePatch uses Add's return value to drop
        /// duplicates, and TryPatch removes a method again when its patch fails.
        /// </summary>
        private readonly HashSet<MethodBase> patchedMethods = new();
        /// <summary>
        /// Methods queued by QueuePatch and waiting for ApplyPendingPatches, which splits them into
        /// groups and clears this list.
        /// </summary>
        private readonly List<(MethodInfo method, Type owner)> pendingPatches = new();

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. With a frequency of 10,000,000 ticks per
        /// second this is 0.0001, so 50,000 ticks are 5 ms.
        /// </summary>
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Raw Stopwatch ticks spent in patched PlayerInput methods. PlayerInputPostfix adds to it,
        /// and CollectTotals turns it into ms under the PlayerInput type.
        /// </summary>
        private static long playerInputTicks;

        /// <summary>
        /// How long an explosion stays in the recent-explosions list.
        /// </summary>
        private const double ExplosionRetentionSeconds = 60.0;

        /// <summary>
        /// Explosions seen in the current heartbeat window and the costliest of them.
        /// RecordExplosion updates these and ResetHeartbeatWindow clears them.
        /// </summary>
        private int hbExplosionCount;
        private double hbWorstExplosionMs;

        // ---- lifecycle ---------------------------------------------------------------------------

        private bool scanned;

        /// <summary>
        /// Set in Load and cleared in Unload. Static callbacks use it to reach the window counters
        /// and skip that work when it is null.
        /// </summary>
        public static ZBPerfWatchdogPlugin Instance { get; private set; }

        /// <summary>
        /// Converts the Stopwatch timestamp into seconds through MsPerTick. Only differences
        /// between two calls are meaningful, as in explosion ages and projectile flight times.
        /// </summary>
        private static double NowSeconds()
        {
            return Stopwatch.GetTimestamp() * MsPerTick / 1000.0;
        }

        /// <summary>
        /// Stores one explosion's time, place, killer, radius and cost, then drops entries older
        /// than ExplosionRetentionSeconds, so the list covers at most the last minute. Called from
        /// ExplosionPostfix after each DamageTool.explode.
        /// </summary>
        private static void RecordExplosion(
            Vector3 point, ulong killer, float radius, double ms)
        {
            double now = NowSeconds();
            lock (explosionLock)
            {
                recentExplosions.Add(new ExplosionRecord(now, point, killer, radius, ms));
                recentExplosions.RemoveAll(e => now - e.Time > ExplosionRetentionSeconds);
            }

            // The window counters live on the instance. With no loaded instance, only the
            // recent-explosions list is updated.
            if (Instance != null)
            {
                Instance.hbExplosionCount++;
                if (ms > Instance.hbWorstExplosionMs)
                {
                    Instance.hbWorstExplosionMs = ms;
                }
            }
        }

        /// <summary>
        /// Starts a new heartbeat window: it zeroes counters and maxima and snapshots the current
        /// GC counts as the new baseline. Called from Load and at the end of LogHeartbeat.
        /// </summary>
        private void ResetHeartbeatWindow()
        {
            heartbeatTimer = 0f;
            hbFrameCount = 0;
            hbSumFrameMs = 0;
            hbMaxFrameMs = 0;
            hbGen0 = GC.CollectionCount(0);
            hbGen1 = GC.CollectionCount(1);
            hbGen2 = GC.CollectionCount(2);
            hbMaxConcurrentProjectiles = 0;
            hbLongestProjectileFlightSec = 0;
            hbExplosionCount = 0;
            hbWorstExplosionMs = 0;
        }
        /// <summary>
        /// Largest live-projectile count and oldest flight time seen in this window. They are
        /// sampled only when FormatLiveProjectiles runs, that is, on spikes and heartbeats.
        /// </summary>
        private int hbMaxConcurrentProjectiles;
        private double hbLongestProjectileFlightSec;

        /// <summary>
        /// Runs the plugin scan once per Load. Both the OnPluginsLoaded event and the delayed
        /// Invoke from Load may call it, and the scanned flag makes the later call return at once.
        /// </summary>
        private void OnPluginsLoaded()
        {
            if (scanned)
            {
                return;
            }

            scanned = true;
            // The scan runs inside the scope returned by QuietAssemblyResolve.Begin, which the
            // using disposes even if ScanPlugins throws.
            using (QuietAssemblyResolve.Begin())
            {
                ScanPlugins();
            }
        }

        /// <summary>
        /// Patching comes first. The static scan is wrapped separately so its failure is logged
        /// without undoing the patches already applied.
        /// </summary>
        private void ScanPlugins()
        {
            PatchEverything();
            try
            {
                StaticRiskScanner.ScanAndReport();
            }
            catch (Exception ex)
            {
                Logger.Log(
                    $"[ZBPerfWatchdog] Static scan failed: {ex.Message}",
                    ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Records a gun projectile by its GameObject with its spawn time and IsRocket set to true.
        /// FormatLiveProjectiles later counts it and drops it once the object is destroyed.
        /// Assigning by key means a reused GameObject restarts its record instead of adding a
        /// second one.
        /// </summary>
        private static void OnProjectileSpawned(UseableGun sender, GameObject projectile)
        {
            if (projectile == null)
            {
                return;
            }

            string displayName = null;
            try
            {
                // The chain reads the equipped item's name. Any exception is swallowed, and the
                // projectile's own name is used instead.
                displayName = sender?.player?.equipment?.asset?.FriendlyName;
            }
            catch
            {
                // Engine state mid-spawn — keep whatever we already have and fall back below.
            }

            if (string.IsNullOrEmpty(displayName))
            {
                displayName = projectile.name;
            }

            lock (projectileLock)
            {
                liveProjectiles[projectile] = new ProjectileRecord(NowSeconds(), true, displayName);
            }
        }

        /// <summary>
        /// Works like OnProjectileSpawned for thrown items, but stores IsRocket as false so they
        /// are counted as grenades.
        /// </summary>
        private static void OnThrowableSpawned(UseableThrowable useable, GameObject throwable)
        {
            if (throwable == null)
            {
                return;
            }

            string displayName = null;
            try
            {
                displayName = useable?.player?.equipment?.asset?.FriendlyName;
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(displayName))
            {
                displayName = throwable.name;
            }

            lock (projectileLock)
            {
                liveProjectiles[throwable] = new ProjectileRecord(NowSeconds(), false, displayName);
            }
        }

        // ---- explosion tracking ----------------------------------------------------------------

        private void ApplyExplosionTrackingPatch()
        {
            // Wraps DamageTool.explode(ExplosionParameters, ref List<EPlayerKill>) with
            // ExplosionPrefix and ExplosionPostfix. The exact parameter list selects one overload.
            // If that overload is not found or patching throws, explosion tracking stays off and
            // only a red log line shows it.
            try
            {
                MethodInfo explodeMethod = typeof(DamageTool).GetMethod(
                    "explode",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    new[] { typeof(ExplosionParameters), typeof(List<EPlayerKill>).MakeByRefType() },
                    null);

                if (explodeMethod == null)
                {
                    Logger.Log(
                        "[ZBPerfWatchdog] [Layer 5] DamageTool.explode() not found - explosion tracking disabled.",
                        ConsoleColor.Red);
                    return;
                }

                MethodInfo prefix = typeof(ZBPerfWatchdogPlugin).GetMethod(
                    nameof(ExplosionPrefix),
                    BindingFlags.Static | BindingFlags.NonPublic);

                MethodInfo postfix = typeof(ZBPerfWatchdogPlugin).GetMethod(
                    nameof(ExplosionPostfix),
                    BindingFlags.Static | BindingFlags.NonPublic);

                harmony.Patch(explodeMethod, new HarmonyMethod(prefix), new HarmonyMethod(postfix));
            }
            catch (Exception ex)
            {
                Logger.Log(
                    $"[ZBPerfWatchdog] [Layer 5] Failed to instrument DamageTool.explode(): {ex.Message}",
                    ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Harmony passes the value assigned to __state here into the postfix's __state parameter,
        /// so each call is timed from its own start stamp.
        /// </summary>
        private static void ExplosionPrefix(out long __state)
        {
            __state = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Harmony binds the parameters argument by name to the original method's parameter, so
        /// this name must match. Elapsed ticks times MsPerTick gives the call's cost: for example,
        /// 120,000 ticks at 0.0001 is 12 ms.
        /// </summary>
        private static void ExplosionPostfix(
            ExplosionParameters parameters, long __state)
        {
            double ms = (Stopwatch.GetTimestamp() - __state) * MsPerTick;
            RecordExplosion(parameters.point, parameters.killer.m_SteamID, parameters.damageRadius, ms);
        }

        /// <summary>
        /// The costliest explosions within `windowSeconds` of now, or null when there were none.
        /// </summary>
        private static string FormatRecentExplosions(double windowSeconds, int take)
        {
            // Prunes with the same 60-second rule as RecordExplosion, then keeps only entries no
            // older than windowSeconds, sorted by cost. LogSpike asks for the top 2 of the last 3
            // seconds; LogHeartbeat asks for the top 1 of the heartbeat interval.
            double now = NowSeconds();
            lock (explosionLock)
            {
                recentExplosions.RemoveAll(e => now - e.Time > ExplosionRetentionSeconds);
                IEnumerable<ExplosionRecord> top = recentExplosions
                    .Where(e => now - e.Time <= windowSeconds)
                    .OrderByDescending(e => e.Ms)
                    .Take(take);
                StringBuilder sb = new();
                foreach (ExplosionRecord e in top)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" | ");
                    }

                    // Age is measured against the same now used for filtering, so it never exceeds
                    // windowSeconds.
                    double ageSec = now - e.Time;
                    sb.Append(
                        $"({e.Point.x:F0},{e.Point.y:F0},{e.Point.z:F0}) by {e.Killer} radius {e.Radius:F0} cost {e.Ms:F1}ms {ageSec:F1}s ago");
                }

                return sb.Length > 0 ? sb.ToString() : null;
            }
        }

        /// <summary>
        /// Counts live gun projectiles and grenades, removes destroyed ones, raises the window
        /// peaks on Instance, and returns a summary or null. liveCount is the count after removal.
        /// </summary>
        private static string FormatLiveProjectiles(out int liveCount)
        {
            double now = NowSeconds();
            int projCount = 0;
            int grenCount = 0;
            double worstSec = 0;
            StringBuilder sb = new();
            lock (projectileLock)
            {
                // An empty map returns null without touching the window peaks.
                if (liveProjectiles.Count == 0)
                {
                    liveCount = 0;
                    return null;
                }

                // Drop anything whose GameObject has already been destroyed (= impacted/landed).
                List<GameObject> dead = null;
                foreach (KeyValuePair<GameObject, ProjectileRecord> kv in liveProjectiles)
                {
                    // Unity's == reports a destroyed GameObject as null, so a destroyed projectile
                    // is caught here. Removals are collected first because the dictionary cannot
                    // change while it is being enumerated.
                    if (kv.Key == null)
                    {
                        (dead ??= new List<GameObject>()).Add(kv.Key);
                        continue;
                    }

                    double age = now - kv.Value.SpawnTime;
                    if (age > worstSec)
                    {
                        worstSec = age;
                    }

                    if (kv.Value.IsRocket)
                    {
                        projCount++;
                    }
                    else
                    {
                        grenCount++;
                    }
                }

                if (dead != null)
                {
                    foreach (GameObject toRemove in dead)
                    {
                        liveProjectiles.Remove(toRemove);
                    }
                }

                // For example, two gun projectiles and one grenade alive, the oldest spawned 4.2 s
                // ago, give "2 projectile(s) + 1 grenade(s) in flight | longest: 4.2s" and
                // liveCount 3. The window peaks are raised to at least 3 and 4.2 s.
                liveCount = liveProjectiles.Count;
                if (Instance != null)
                {
                    if (liveCount > Instance.hbMaxConcurrentProjectiles)
                    {
                        Instance.hbMaxConcurrentProjectiles = liveCount;
                    }

                    if (worstSec > Instance.hbLongestProjectileFlightSec)
                    {
                        Instance.hbLongestProjectileFlightSec = worstSec;
                    }
                }

                // Everything tracked was destroyed. The map is now empty, but the peaks above were
                // still updated.
                if (liveCount == 0)
                {
                    return null;
                }

                if (projCount > 0)
                {
                    sb.Append($"{projCount} projectile(s)");
                }

                if (grenCount > 0)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" + ");
                    }

                    sb.Append($"{grenCount} grenade(s)");
                }

                sb.Append($" in flight | longest: {worstSec:F1}s");
            }

            return sb.ToString();
        }

        // ---- patching ----------------------------------------------------------------------------

        private void PatchEverything()
        {
            // Builds the queue of methods to time from four sources, applies it with
            // ApplyPendingPatches, and logs per-group counts. Group keys are the plugin type's
            // name, "[Unturned]" or "[Rocket]". Count adds one to a group for each successful
            // queue call.
            Dictionary<string, int> perGroup = new();
            void Count(string group)
            {
                perGroup.TryGetValue(group, out int n);
                perGroup[group] = n + 1;
            }

            foreach (IRocketPlugin rocketPlugin in R.Plugins.GetPlugins())
            {
                // Each other loaded plugin is scanned through its whole assembly, not only through
                // the plugin class.
                if (rocketPlugin == null)
                {
                    continue;
                }

                Type pluginType = rocketPlugin.GetType();
                // Skipped so the watchdog does not time itself.
                if (pluginType == typeof(ZBPerfWatchdogPlugin))
                {
                    continue;
                }

                string pluginName = pluginType.Name;

                Type[] pluginTypes = SafeGetTypes(pluginType.Assembly, pluginName);

                // ---- MonoBehaviour frame methods + Invoke targets ------------------------
                foreach (Type t in pluginTypes)
                {
                    if (t == null || t.IsAbstract || t.IsGenericTypeDefinition)
                    {
                        continue;
                    }

                    if (!typeof(MonoBehaviour).IsAssignableFrom(t))
                    {
                        continue;
                    }

                    if (t == typeof(ZBPerfWatchdogPlugin))
                    {
                        continue;
                    }

                    // A type counts once when any of its frame or Invoke methods was queued,
                    // however many there were.
                    if (QueueFrameAndInvokeMethods(t, pluginName))
                    {
                        Count(pluginName);
                    }
                }

                // ---- Harmony patch methods shipped by the plugin -------------------------
                foreach (Type t in pluginTypes)
                {
                    // Abstract types are kept here, unlike in the MonoBehaviour pass, because a
                    // static class is abstract and sealed in metadata and patch classes are often
                    // static.
                    if (t == null || t.IsGenericTypeDefinition)
                    {
                        continue;
                    }

                    foreach (MethodInfo m in DeclaredMethods(t))
                    {
                        if (!IsPerCallHarmonyPatch(m))
                        {
                            continue;
                        }

                        if (!SafeHasMethodBody(m))
                        {
                            continue;
                        }

                        // The patch method itself is timed and filed under the type that declares
                        // it.
                        if (QueuePatch(m, t, pluginName))
                        {
                            Count(pluginName);
                        }
                    }
                }

                // ---- delegate targets nested in plugin methods ---------------------------
                var delegateHandlers = new HashSet<MethodInfo>();
                // Scans every method and constructor body for delegates that are made from the
                // plugin's own methods and passed to an event adder or sink. They go into one set,
                // so each handler is queued once.
                foreach (Type t in pluginTypes)
                {
                    if (t == null || t.IsGenericTypeDefinition)
                    {
                        continue;
                    }

                    foreach (MethodInfo m in DeclaredMethods(t))
                    {
                        CollectDelegateTargets(m, pluginType.Assembly, delegateHandlers);
                    }

                    foreach (ConstructorInfo c in SafeConstructors(t))
                    {
                        CollectDelegateTargets(c, pluginType.Assembly, delegateHandlers);
                    }
                }

                foreach (MethodInfo h in delegateHandlers)
                {
                    // Handlers inside compiler-generated closure types are filed under their
                    // enclosing type by ReportType.
                    if (QueuePatch(h, ReportType(h.DeclaringType), pluginName))
                    {
                        Count(pluginName);
                    }
                }
            }

            // ---- Unturned managers' per-frame methods ----------------------------
            Assembly asm = typeof(VehicleManager).Assembly;
            // Types not found in the loaded game assembly are skipped. Each type that is found has
            // its declared Update, FixedUpdate and LateUpdate queued under "[Unturned]".
            foreach (string name in UnturnedManagerTypes)
            {
                Type t = asm.GetType("SDG.Unturned." + name);
                if (t == null)
                {
                    continue;
                }

                foreach (string m in PerFrameMethods)
                {
                    MethodInfo mi = SafeGetMethod(t, m, true);
                    if (mi != null && mi.HasMethodBody() && QueuePatch(mi, t, "[Unturned]"))
                    {
                        Count("[Unturned]");
                    }
                }
            }

            // ---- Rocket core / Unturned adapter ----------------------------------
            foreach (Assembly assembly in new[] { typeof(R).Assembly, typeof(U).Assembly })
            {
                // MonoBehaviours in the Rocket core and Unturned adapter assemblies get the same
                // frame and Invoke treatment under "[Rocket]".
                foreach (Type t in SafeGetTypes(assembly, assembly.GetName().Name))
                {
                    if (t == null || t.IsAbstract || t.IsGenericTypeDefinition)
                    {
                        continue;
                    }

                    if (!typeof(MonoBehaviour).IsAssignableFrom(t))
                    {
                        continue;
                    }

                    if (QueueFrameAndInvokeMethods(t, "[Rocket]"))
                    {
                        Count("[Rocket]");
                    }
                }
            }

            // Only methods Harmony actually accepted count toward this total, while the per-group
            // numbers count queue calls.
            int patchedMethodCount = ApplyPendingPatches();

            List<string> chunks = new();
            foreach (KeyValuePair<string, int> kv in perGroup)
            {
                if (kv.Value > 0)
                {
                    chunks.Add($"{kv.Key}({kv.Value})");
                }
            }

            Logger.Log(
                $"[ZBPerfWatchdog] Instrumented {patchedMethodCount} method(s) in {chunks.Count} group(s): {string.Join(", ", chunks)}",
                ConsoleColor.Yellow);
            Logger.Log(
                "[ZBPerfWatchdog] (number in parentheses = timed methods, including per-player components and event handlers)",
                ConsoleColor.Yellow);
        }

        /// <summary>
        /// Returns all types of an assembly. When some types fail to load, it keeps the ones that
        /// loaded; on any other error it logs and returns an empty array so the scan continues.
        /// </summary>
        private static Type[] SafeGetTypes(Assembly asm, string label)
        {
            try
            {
                return asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
            catch (Exception ex)
            {
                Logger.Log(
                    $"[ZBPerfWatchdog] Could not scan the assembly of {label}: {ex.Message}",
                    ConsoleColor.Red);
                return Array.Empty<Type>();
            }
        }

        /// <summary>
        /// Returns every method declared directly on t, of any visibility, static or instance.
        /// Inherited methods are left to the base type's own pass. Any reflection error gives an
        /// empty array.
        /// </summary>
        private static MethodInfo[] DeclaredMethods(Type t)
        {
            try
            {
                return t.GetMethods(
                    BindingFlags.Instance | BindingFlags.Static |
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            }
            catch
            {
                return Array.Empty<MethodInfo>();
            }
        }

        /// <summary>
        /// Uses the same flags as DeclaredMethods, so static constructors are included; their
        /// bodies can also subscribe handlers.
        /// </summary>
        private static ConstructorInfo[] SafeConstructors(Type t)
        {
            try
            {
                return t.GetConstructors(
                    BindingFlags.Instance | BindingFlags.Static |
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            }
            catch
            {
                return Array.Empty<ConstructorInfo>();
            }
        }

        /// <summary>
        /// Queues the type's own Update/FixedUpdate/LateUpdate plus every method it schedules by
        /// name through Invoke/InvokeRepeating.
        /// </summary>
        private bool QueueFrameAndInvokeMethods(Type t, string group)
        {
            // Frame methods are looked up declared-only, so a base class's Update is queued when
            // that base type is scanned, not once for each subclass.
            bool any = false;
            foreach (string m in PerFrameMethods)
            {
                MethodInfo mi = SafeGetMethod(t, m, true);
                if (mi != null && SafeHasMethodBody(mi) && QueuePatch(mi, t, group))
                {
                    any = true;
                }
            }

            // Invoke targets are collected as strings from all declared method bodies, then
            // resolved to methods declared on this type. Names that do not resolve are ignored.
            var targets = new HashSet<string>();
            foreach (MethodInfo m in DeclaredMethods(t))
            {
                CollectInvokeTargets(m, targets);
            }

            foreach (string name in targets)
            {
                MethodInfo mi = SafeGetMethod(t, name, true);
                if (mi != null && SafeHasMethodBody(mi) && QueuePatch(mi, t, group))
                {
                    any = true;
                }
            }

            return any;
        }

        /// <summary>
        /// Rejects null input and methods already in patchedMethods. The method enters the set
        /// before the generic check, so a generic definition is rejected once and then skipped as a
        /// duplicate. Otherwise it registers the owner's group and appends to pendingPatches.
        /// </summary>
        private bool QueuePatch(MethodInfo method, Type owner, string group)
        {
            if (method == null || owner == null || !patchedMethods.Add(method))
            {
                return false;
            }

            if (method.IsGenericMethodDefinition || method.ContainsGenericParameters)
            {
                return false;
            }

            RegisterType(owner, group);
            pendingPatches.Add((method, owner));
            return true;
        }

        /// <summary>
        /// The first group registered for a type is kept. A later registration under another group
        /// does not change it.
        /// </summary>
        private void RegisterType(Type type, string pluginName)
        {
            lock (perTypeLock)
            {
                if (!typeToPlugin.ContainsKey(type))
                {
                    typeToPlugin[type] = pluginName;
                }
            }
        }

        /// <summary>
        /// Splits the queue. PlayerInput methods get PlayerInputPostfix, which also keeps
        /// per-player totals, while all other methods get per-type timers. The queue is cleared
        /// before patching starts.
        /// </summary>
        private int ApplyPendingPatches()
        {
            List<(MethodInfo m, Type owner)> perType = pendingPatches
                .Where(p => p.owner != s_playerInputType)
                .ToList();
            List<(MethodInfo m, Type owner)> playerInput = pendingPatches
                .Where(p => p.owner == s_playerInputType)
                .ToList();
            pendingPatches.Clear();

            int count = 0;
            int skipped = 0;

            (MethodInfo prefix, MethodInfo postfix)[] generated =
                SlotTimers.CreateTimers(perType.Select(p => p.owner).ToList());
            // Null means the generated per-type timers could not be created, and every method then
            // falls back to TimerPrefix and TimerPostfix.
            if (generated == null)
            {
                Logger.Log(
                    "[ZBPerfWatchdog] Reflection.Emit unavailable - using the generic timer (slower).",
                    ConsoleColor.Yellow);
            }

            var genericPrefix = new HarmonyMethod(
                typeof(ZBPerfWatchdogPlugin).GetMethod(nameof(TimerPrefix), BindingFlags.Static | BindingFlags.NonPublic));
            var genericPostfix = new HarmonyMethod(
                typeof(ZBPerfWatchdogPlugin).GetMethod(nameof(TimerPostfix), BindingFlags.Static | BindingFlags.NonPublic));

            // generated[i] belongs to perType[i], so perType must keep the order and length it was
            // passed to CreateTimers with.
            for (int i = 0; i < perType.Count; i++)
            {
                // A failed patch is counted as skipped, and TryPatch removes its method from
                // patchedMethods.
                bool ok = generated != null
                    ? TryPatch(perType[i].m, new HarmonyMethod(generated[i].prefix), new HarmonyMethod(generated[i].postfix))
                    : TryPatch(perType[i].m, genericPrefix, genericPostfix);
                if (ok)
                {
                    count++;
                }
                else
                {
                    skipped++;
                }
            }

            var playerInputPostfix = new HarmonyMethod(
                typeof(ZBPerfWatchdogPlugin).GetMethod(nameof(PlayerInputPostfix), BindingFlags.Static | BindingFlags.NonPublic));

            // PlayerInput methods share TimerPrefix for the start stamp; only the postfix differs.
            foreach ((MethodInfo m, _) in playerInput)
            {
                if (TryPatch(m, genericPrefix, playerInputPostfix))
                {
                    count++;
                }
                else
                {
                    skipped++;
                }
            }

            if (skipped > 0)
            {
                Logger.Log(
                    $"[ZBPerfWatchdog] {skipped} method(s) could not be instrumented (skipped).",
                    ConsoleColor.DarkGray);
            }

            return count;
        }

        /// <summary>
        /// Compiler-generated nested types report under their enclosing type.
        /// </summary>
        private static Type ReportType(Type t)
        {
            // Compiler-generated names start with "<", such as the closure class "<>c" or an
            // iterator "<Run>d__4". The loop climbs DeclaringType until it reaches a normal name
            // or a top-level type, so time spent in a lambda is reported under the class that
            // contains it.
            while (t != null && t.DeclaringType != null && t.Name.StartsWith("<", StringComparison.Ordinal))
            {
                t = t.DeclaringType;
            }

            return t;
        }

        /// <summary>
        /// Returns true when reading the body throws, so the method is still queued.
        /// </summary>
        private static bool SafeHasMethodBody(MethodBase m)
        {
            try
            {
                return m.HasMethodBody();
            }
            catch
            {
                // A body whose local types are in a missing assembly cannot be read. It is queued
                // anyway, so its failed patch is counted as skipped.
                return true;
            }
        }

        /// <summary>
        /// Prefers the parameterless overload. When there is none, it takes the single method of
        /// that name whatever its parameters. With several overloads and none parameterless, the
        /// second lookup throws AmbiguousMatchException, and the catch retries the parameterless
        /// lookup, which yields null.
        /// </summary>
        private static MethodInfo SafeGetMethod(Type t, string name, bool declaredOnly)
        {
            const BindingFlags FLAGS =
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            BindingFlags flags = declaredOnly ? FLAGS | BindingFlags.DeclaredOnly : FLAGS;

            try
            {
                return t.GetMethod(name, flags, null, Type.EmptyTypes, null) ?? t.GetMethod(name, flags);
            }
            catch (AmbiguousMatchException)
            {
                // Overloaded: fall back to the parameterless overload only.
                try
                {
                    return t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                }
                catch
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Harmony.Patch throws when it cannot patch. The method is then removed from
        /// patchedMethods so it is not counted as instrumented.
        /// </summary>
        private bool TryPatch(MethodInfo method, HarmonyMethod prefix, HarmonyMethod postfix)
        {
            try
            {
                harmony.Patch(method, prefix, postfix);
                return true;
            }
            catch
            {
                patchedMethods.Remove(method);
                return false;
            }
        }

        // ---- timers ------------------------------------------------------------------------------

        private static void TimerPrefix(out long __state)
        {
            // Generic start stamp, handed to TimerPostfix or PlayerInputPostfix through __state.
            __state = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Harmony supplies __originalMethod, the patched method. The cost is added to its
        /// reporting type's total under perTypeLock, so concurrent callers do not lose updates.
        /// CollectTotals reads and clears the same dictionary.
        /// </summary>
        private static void TimerPostfix(MethodBase __originalMethod, long __state)
        {
            double ms = (Stopwatch.GetTimestamp() - __state) * MsPerTick;
            Type type = ReportType(__originalMethod?.DeclaringType);
            if (type == null)
            {
                return;
            }

            lock (perTypeLock)
            {
                perTypeMs.TryGetValue(type, out double sum);
                perTypeMs[type] = sum + ms;
            }
        }

        /// <summary>
        /// Adds raw ticks to the global PlayerInput counter. When the instance is a PlayerCaller
        /// with a player, it also adds ms to that player's running total. TopPlayers ranks these
        /// totals, and LogHeartbeat clears them each window.
        /// </summary>
        private static void PlayerInputPostfix(object __instance, long __state)
        {
            long elapsed = Stopwatch.GetTimestamp() - __state;
            playerInputTicks += elapsed;
            if (__instance is PlayerCaller caller)
            {
                Player player = caller.player;
                if (player != null)
                {
                    lock (perPlayerLock)
                    {
                        perPlayerInputMs.TryGetValue(player, out double sum);
                        perPlayerInputMs[player] = sum + elapsed * MsPerTick;
                    }
                }
            }
        }

        // ---- Harmony patch detection & IL scanning -----------------------------------------------

        private static bool IsPerCallHarmonyPatch(MethodInfo m)
        {
            // Treats a method as a per-call patch when it carries a HarmonyPrefix, HarmonyPostfix
            // or HarmonyFinalizer attribute, or when it is named Prefix, Postfix or Finalizer
            // inside a class marked HarmonyPatch. Attributes are compared by simple type name, so
            // a copy of Harmony from any assembly matches.
            try
            {
                foreach (object attr in m.GetCustomAttributes(false))
                {
                    string attrName = attr.GetType().Name;
                    if (attrName is "HarmonyPrefix" or "HarmonyPostfix" or "HarmonyFinalizer")
                    {
                        return true;
                    }

                    // A transpiler runs when a patch is applied, not on each call of the target,
                    // so it is excluded. The first matching attribute decides the result.
                    if (attrName is "HarmonyTranspiler" or "HarmonyReversePatch")
                    {
                        return false;
                    }
                }

                if (m.Name is "Prefix" or "Postfix" or "Finalizer" &&
                    m.DeclaringType is { } declaring)
                {
                    foreach (object attr in declaring.GetCustomAttributes(false))
                    {
                        if (attr.GetType().Name == "HarmonyPatch")
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // No readable metadata for this member — treat as a normal method body.
            }

            return false;
        }

        /// <summary>
        /// Public access to the same cached map that OpcodeMap builds.
        /// </summary>
        public static Dictionary<short, OpCode> PublicOpcodeMap()
        {
            return OpcodeMap();
        }

        private static Dictionary<short, OpCode> s_opcodes;

        /// <summary>
        /// Maps each OpCode's Value to the OpCode by reading every public static field of OpCodes
        /// once and caching the result. Two-byte opcodes have short values that begin with 0xFE,
        /// which is how WalkIL looks them up.
        /// </summary>
        private static Dictionary<short, OpCode> OpcodeMap()
        {
            if (s_opcodes != null)
            {
                return s_opcodes;
            }

            var map = new Dictionary<short, OpCode>();
            foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                if (f.GetValue(null) is OpCode oc)
                {
                    map[oc.Value] = oc;
                }
            }

            s_opcodes = map;
            return map;
        }

        /// <summary>
        /// Walks the whole IL of one method body, invoking the callback for every instruction
        /// that carries a metadata token (inline methods, strings) with its opcode.
        /// </summary>
        private static void WalkIL(MethodBase method, Action<OpCode, int> onToken)
        {
            // Any failure to read the body or its IL, or an empty body, ends the walk without
            // calling onToken.
            MethodBody body;
            try
            {
                body = method.GetMethodBody();
            }
            catch
            {
                return;
            }

            if (body == null)
            {
                return;
            }

            byte[] il;
            try
            {
                il = body.GetILAsByteArray();
            }
            catch
            {
                return;
            }

            if (il == null || il.Length == 0)
            {
                return;
            }

            Dictionary<short, OpCode> opcodes = OpcodeMap();
            int p = 0;
            // Decodes one instruction per loop: an opcode of one or two bytes, then its operand,
            // skipped by OperandType size. An opcode missing from the map stops the walk, because
            // the operand length, and so the start of the next instruction, would be unknown.
            while (p < il.Length)
            {
                short code;
                // 0xFE introduces a two-byte opcode, and combining the bytes gives the short value
                // that OpCode.Value uses. For example, ldftn is encoded as FE 06 and becomes
                // 0xFE06.
                if (il[p] == 0xFE && p + 1 < il.Length)
                {
                    code = (short)(0xFE00 | il[p + 1]);
                    p += 2;
                }
                else
                {
                    code = il[p];
                    p++;
                }

                if (!opcodes.TryGetValue(code, out OpCode op))
                {
                    return;
                }

                switch (op.OperandType)
                {
                    // Operand sizes follow the CIL encoding: 1 byte for short forms, 2 for
                    // InlineVar, 8 for 64-bit integers and doubles, and 4 for the rest.
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        p += 1;
                        break;
                    case OperandType.InlineVar:
                        p += 2;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        p += 8;
                        break;
                    // A switch operand is a 4-byte count followed by that many 4-byte targets, so
                    // a switch with 3 targets skips 16 bytes.
                    case OperandType.InlineSwitch:
                        if (p + 4 > il.Length)
                        {
                            return;
                        }

                        int switchCount = BitConverter.ToInt32(il, p);
                        p += 4 + 4 * switchCount;
                        break;
                    // Only method and string tokens reach the callback, each read as a 4-byte
                    // token.
                    case OperandType.InlineMethod:
                    case OperandType.InlineString:
                        if (p + 4 > il.Length)
                        {
                            return;
                        }

                        onToken(op, BitConverter.ToInt32(il, p));
                        p += 4;
                        break;
                    case OperandType.InlineNone:
                        break;
                    // Covers InlineBrTarget, InlineI, InlineField, InlineType, InlineTok,
                    // InlineSig and ShortInlineR, all of which are 4 bytes.
                    default:
                        p += 4;
                        break;
                }
            }
        }

        /// <summary>
        /// Collects the method names passed as string literals to MonoBehaviour.Invoke /
        /// InvokeRepeating in one method body.
        /// </summary>
        private static void CollectInvokeTargets(MethodInfo method, HashSet<string> targets)
        {
            // The generic arguments of the type and method are passed to ResolveMethod so tokens
            // that refer to generic instantiations can be resolved.
            Module module = method.Module;
            Type[] typeArgs = SafeGenericArgs(method.DeclaringType);
            Type[] methodArgs = SafeGenericArgs(method);

            // Tracks the most recent ldstr. For "ldstr \"Tick\"; ldc.r4 1; ldc.r4 1; call
            // InvokeRepeating", the ldc instructions carry no token, so lastString is still "Tick"
            // at the call and "Tick" is added. The string stays current until another ldstr
            // replaces it or a string fails to resolve.
            string lastString = null;

            WalkIL(method, (op, token) =>
            {
                if (op.OperandType == OperandType.InlineString)
                {
                    try
                    {
                        lastString = module.ResolveString(token);
                    }
                    catch
                    {
                        lastString = null;
                    }

                    return;
                }

                if (lastString == null)
                {
                    return;
                }

                try
                {
                    MethodBase resolved = module.ResolveMethod(token, typeArgs, methodArgs);
                    // The call must be named Invoke or InvokeRepeating and be declared on
                    // MonoBehaviour or a subclass.
                    if (resolved != null &&
                        SchedulerMethodNames.Contains(resolved.Name) &&
                        typeof(MonoBehaviour).IsAssignableFrom(resolved.DeclaringType))
                    {
                        targets.Add(lastString);
                    }
                }
                catch
                {
                    // Unresolvable token — skip.
                }
            });
        }

        /// <summary>
        /// Collects methods of the owning assembly that are loaded with ldftn/ldvirtftn and then
        /// handed to an event adder or a delegate sink.
        /// </summary>
        private static void CollectDelegateTargets(MethodBase method, Assembly owner, HashSet<MethodInfo> handlers)
        {
            // Recognises the sequence "ldftn Handler; newobj Delegate::.ctor; call add_Event", or
            // the same with a sink such as Combine in place of add_Event. The ldftn sets pending,
            // the delegate constructor is passed over, and the next method call decides whether
            // pending is kept.
            Module module = method.Module;
            Type[] typeArgs = SafeGenericArgs(method.DeclaringType);
            // Constructors are scanned too, since subscriptions written in them compile into
            // constructor bodies. A constructor has no generic arguments of its own, so it gets null.
            Type[] methodArgs = SafeGenericArgs(method);

            MethodInfo pending = null;

            WalkIL(method, (op, token) =>
            {
                if (op.OperandType != OperandType.InlineMethod)
                {
                    return;
                }

                MethodBase resolved;
                try
                {
                    resolved = module.ResolveMethod(token, typeArgs, methodArgs);
                }
                catch
                {
                    return;
                }

                if (resolved == null)
                {
                    return;
                }

                // Only non-abstract methods of the owner assembly that have a body become pending.
                // Any other target clears pending, so a ldftn of an engine method is not traced.
                if (op == OpCodes.Ldftn || op == OpCodes.Ldvirtftn)
                {
                    MethodInfo target = resolved as MethodInfo;
                    pending = target != null &&
                              target.DeclaringType?.Assembly == owner &&
                              !target.IsAbstract &&
                              SafeHasMethodBody(target)
                        ? target
                        : null;
                    return;
                }

                if (pending == null)
                {
                    return;
                }

                // The delegate constructor between the ldftn and the consuming call keeps pending
                // alive.
                if (resolved.Name == ".ctor")
                {
                    return;
                }

                // add_ is the compiler's prefix for event adders; the other accepted names are in
                // DelegateSinkNames. Whether the handler is added or not, the first call after the
                // constructor ends the sequence.
                if (resolved.Name.StartsWith("add_", StringComparison.Ordinal) || DelegateSinkNames.Contains(resolved.Name))
                {
                    handlers.Add(pending);
                }

                pending = null;
            });
        }

        /// <summary>
        /// Returns the generic arguments of a generic type or method, and null otherwise, which
        /// ResolveMethod accepts as no context.
        /// </summary>
        private static Type[] SafeGenericArgs(MemberInfo member)
        {
            try
            {
                if (member is Type t && t.IsGenericType)
                {
                    return t.GetGenericArguments();
                }

                if (member is MethodInfo m && m.IsGenericMethod)
                {
                    return m.GetGenericArguments();
                }
            }
            catch
            {
                // A genuinely unbound generic parameter — fall through to null below.
            }

            return null;
        }

        // ---- reporting ---------------------------------------------------------------------------

        private static Dictionary<Type, double> CollectTotals(bool reset)
        {
            // Copies the per-type ms and, when reset is true, clears them. It then merges the
            // generated timers' totals and the PlayerInput ticks. With reset false the totals are
            // only read, as for spikes and CurrentTopTypes; LogHeartbeat and Unload pass true.
            var totals = new Dictionary<Type, double>();
            lock (perTypeLock)
            {
                foreach (KeyValuePair<Type, double> kv in perTypeMs)
                {
                    totals[kv.Key] = kv.Value;
                }

                if (reset)
                {
                    perTypeMs.Clear();
                }
            }

            if (reset)
            {
                SlotTimers.DrainInto(totals, MsPerTick);
            }
            else
            {
                SlotTimers.PeekInto(totals, MsPerTick);
            }

            // PlayerInput time is kept as ticks and converted here: at 0.0001 ms per tick, 300,000
            // ticks become 30 ms. That value is added to any PlayerInput total already present.
            double inputMs = playerInputTicks * MsPerTick;
            if (reset)
            {
                playerInputTicks = 0;
            }

            if (inputMs > 0)
            {
                totals.TryGetValue(s_playerInputType, out double existing);
                totals[s_playerInputType] = existing + inputMs;
            }

            return totals;
        }

        /// <summary>
        /// Turns the totals into the take labels with the most ms. Each type becomes "group/Type"
        /// when its group differs from the type name, or just the type name otherwise, and types
        /// sharing a label are summed. Per-frame cost divides by frames: 90 ms over 300 frames is
        /// 0.30 ms/frame.
        /// </summary>
        private static string TopTypes(int take, int frames, Dictionary<Type, double> totals)
        {
            if (totals.Count == 0)
            {
                return "(no instrumented method recorded time)";
            }

            var byLabel = new Dictionary<string, double>();
            lock (perTypeLock)
            {
                foreach (KeyValuePair<Type, double> kv in totals)
                {
                    Type reported = ReportType(kv.Key);
                    string typeName = reported.Name;
                    // The group is looked up by the raw type first and then by its reporting type,
                    // since either may be the one that was registered.
                    typeToPlugin.TryGetValue(kv.Key, out string plugin);
                    if (plugin == null)
                    {
                        typeToPlugin.TryGetValue(reported, out plugin);
                    }

                    string label = plugin != null && plugin != typeName ? plugin + "/" + typeName : typeName;
                    byLabel.TryGetValue(label, out double sum);
                    byLabel[label] = sum + kv.Value;
                }
            }

            StringBuilder sb = new();
            foreach (KeyValuePair<string, double> kv in byLabel.OrderByDescending(kv => kv.Value).Take(take))
            {
                if (sb.Length > 0)
                {
                    sb.Append(" | ");
                }

                double perFrame = frames > 0 ? kv.Value / frames : 0;
                sb.Append($"{kv.Key}: {kv.Value:F1}ms ({perFrame:F2}ms/frame)");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Clears the per-player input totals. Called at the end of each heartbeat and on Unload.
        /// </summary>
        private static void ResetPlayerBreakdown()
        {
            lock (perPlayerLock)
            {
                perPlayerInputMs.Clear();
            }
        }

        /// <summary>
        /// Ranks players by input ms in this window and formats the top take with name, id and
        /// position. A missing name shows "?" and a missing id shows 0. A player whose data throws
        /// is left out, so fewer than take may appear, and the result is null when nothing was
        /// written.
        /// </summary>
        private static string TopPlayers(int take)
        {
            lock (perPlayerLock)
            {
                if (perPlayerInputMs.Count == 0)
                {
                    return null;
                }

                StringBuilder sb = new();
                foreach (KeyValuePair<Player, double> kv in perPlayerInputMs.OrderByDescending(kv => kv.Value).Take(take))
                {
                    Player player = kv.Key;
                    if (player == null)
                    {
                        continue;
                    }

                    string name;
                    string steamId;
                    Vector3 position;
                    try
                    {
                        name = player.channel?.owner?.playerID?.characterName ?? "?";
                        ulong? id = player.channel?.owner?.playerID?.steamID.m_SteamID;
                        steamId = id.GetValueOrDefault().ToString();
                        position = player.transform != null ? player.transform.position : Vector3.zero;
                    }
                    catch
                    {
                        continue;
                    }

                    if (sb.Length > 0)
                    {
                        sb.Append(" | ");
                    }

                    sb.Append($"{name} ({steamId}) {kv.Value:F0}ms @ ({position.x:F0},{position.y:F0},{position.z:F0})");
                }

                return sb.Length > 0 ? sb.ToString() : null;
            }
        }

        /// <summary>
        /// Read-only snapshot for callers outside the heartbeat. Per-frame values use the frames
        /// counted so far in this window.
        /// </summary>
        public static string CurrentTopTypes(int take)
        {
            return TopTypes(take, Instance?.hbFrameCount ?? 0, CollectTotals(false));
        }

        /// <summary>
        /// Returns null before the first Update of a window. Otherwise it passes the frame count
        /// and average frame ms to PlayerLoopProfiler.Format.
        /// </summary>
        public static string CurrentEnginePhases()
        {
            ZBPerfWatchdogPlugin instance = Instance;
            if (instance == null || instance.hbFrameCount == 0)
            {
                return null;
            }

            return PlayerLoopProfiler.Format(instance.hbFrameCount, instance.hbSumFrameMs / instance.hbFrameCount);
        }

        public static int CurrentUpsPercent()
        {
            return UpsPercent();
        }

        /// <summary>
        /// debugUPS as a percent of 50, rounded up: a debugUPS of 45 gives 90.
        /// </summary>
        private static int UpsPercent()
        {
            return Mathf.CeilToInt(Provider.debugUPS / 50f * 100f);
        }

        /// <summary>
        /// The frame delta comes from realtimeSinceStartup, so the first frame after Load is
        /// measured from Load's stamp. A frame at or above SpikeThresholdMs is logged before the
        /// heartbeat check, and both can fire in the same Update.
        /// </summary>
        private void Update()
        {
            float now = Time.realtimeSinceStartup;
            float deltaMs = (now - lastFrameTime) * 1000f;
            lastFrameTime = now;

            hbFrameCount++;
            hbSumFrameMs += deltaMs;
            if (deltaMs > hbMaxFrameMs)
            {
                hbMaxFrameMs = deltaMs;
            }

            // The heartbeat uses unscaledDeltaTime, so it is not affected by time scale.
            heartbeatTimer += Time.unscaledDeltaTime;

            if (deltaMs >= Configuration.Instance.SpikeThresholdMs)
            {
                LogSpike(deltaMs);
            }

            if (heartbeatTimer >= Configuration.Instance.HeartbeatIntervalSeconds)
            {
                LogHeartbeat();
            }
        }

        /// <summary>
        /// GC deltas here are counted since the previous spike, not since the heartbeat, because
        /// the baseline moves forward on every spike. Totals are read with reset false so a spike
        /// does not empty the heartbeat window.
        /// </summary>
        private void LogSpike(float deltaMs)
        {
            int gen0 = GC.CollectionCount(0);
            int gen1 = GC.CollectionCount(1);
            int gen2 = GC.CollectionCount(2);
            int d0 = gen0 - spikeGen0;
            int d1 = gen1 - spikeGen1;
            int d2 = gen2 - spikeGen2;
            spikeGen0 = gen0;
            spikeGen1 = gen1;
            spikeGen2 = gen2;

            // Free and maximum counts are printed side by side as free/max for worker and IO
            // threads.
            ThreadPool.GetAvailableThreads(out int freeWorkers, out int freeIo);
            ThreadPool.GetMaxThreads(out int maxWorkers, out int maxIo);
            int online = Provider.clients?.Count ?? 0;

            // This call also updates the window's projectile peaks.
            string projectiles = FormatLiveProjectiles(out _);
            string projectilePart = projectiles != null ? " | PROJECTILES IN FLIGHT: " + projectiles : "";
            string explosions = FormatRecentExplosions(3.0, 2);
            string explosionPart = explosions != null ? " | RECENT EXPLOSION: " + explosions : "";

            Logger.Log(
                $"[ZBPerfWatchdog] SPIKE: {deltaMs:F0}ms | Online: {online} | UPS: {Provider.debugUPS} ({UpsPercent()}%) | " +
                $"GC since last spike gen0/1/2: +{d0}/+{d1}/+{d2} | " +
                $"ThreadPool free: {freeWorkers}/{maxWorkers}w {freeIo}/{maxIo}io{projectilePart}{explosionPart} | " +
                "Heaviest now: " + TopTypes(3, hbFrameCount, CollectTotals(false)),
                ConsoleColor.Red);

            string suspects = TopPlayers(3);
            if (suspects != null)
            {
                Logger.Log("[ZBPerfWatchdog]   suspects (PlayerInput): " + suspects, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Order matters. The summaries read hbFrameCount and the totals before
        /// ResetPlayerBreakdown, PlayerLoopProfiler.ResetWindow and ResetHeartbeatWindow clear them
        /// at the end.
        /// </summary>
        private void LogHeartbeat()
        {
            int online = Provider.clients?.Count ?? 0;
            double avgFrame = hbFrameCount > 0 ? hbSumFrameMs / hbFrameCount : 0;
            int d0 = GC.CollectionCount(0) - hbGen0;
            int d1 = GC.CollectionCount(1) - hbGen1;
            int d2 = GC.CollectionCount(2) - hbGen2;

            Logger.Log(
                $"[ZBPerfWatchdog] HEARTBEAT | Online: {online} | UPS: {Provider.debugUPS} ({UpsPercent()}%) | " +
                $"avg frame: {avgFrame:F1}ms | worst: {hbMaxFrameMs:F0}ms | " +
                $"GC gen0/1/2: +{d0}/+{d1}/+{d2} | frames: {hbFrameCount}",
                ConsoleColor.Cyan);

            // Passing true drains the per-type totals, so the next window starts from zero.
            Dictionary<Type, double> totals = CollectTotals(true);
            Logger.Log(
                "[ZBPerfWatchdog] HEARTBEAT cost per plugin (sorted): " + TopTypes(8, hbFrameCount, totals),
                ConsoleColor.Cyan);

            string engine = PlayerLoopProfiler.Format(hbFrameCount, avgFrame);
            if (engine != null)
            {
                Logger.Log("[ZBPerfWatchdog] HEARTBEAT engine (ms/frame): " + engine, ConsoleColor.Cyan);
            }

            // Coverage is the share of the average frame spent in timed methods. For example, 600
            // ms over 300 frames is 2 ms per frame; against a 20 ms average frame that is 10%,
            // leaving 90% unattributed. Nested timed calls can be counted twice, so values above
            // 100 are capped.
            double totalMs = totals.Values.Sum();
            double perFrame = hbFrameCount > 0 ? totalMs / hbFrameCount : 0;
            double coverage = avgFrame > 0.01 ? perFrame / avgFrame * 100.0 : 0;
            if (coverage > 100.0)
            {
                coverage = 100.0;
            }

            Logger.Log(
                $"[ZBPerfWatchdog] HEARTBEAT coverage: {coverage:F0}% of the frame attributed to plugins/managers | " +
                $"unattributed (events/coroutines/native engine): {100.0 - coverage:F0}%",
                ConsoleColor.Cyan);

            string projectiles = FormatLiveProjectiles(out _);
            // Logged when something is in flight now or when a peak was recorded earlier in the
            // window.
            if (projectiles != null || hbMaxConcurrentProjectiles > 0)
            {
                Logger.Log(
                    $"[ZBPerfWatchdog] HEARTBEAT projectiles | peak concurrent: {hbMaxConcurrentProjectiles} | longest flight: {hbLongestProjectileFlightSec:F1}s | now: {projectiles ?? "none"}",
                    ConsoleColor.Cyan);
            }

            if (hbExplosionCount > 0)
            {
                // Explosion lines appear only when at least one explosion happened in this window.
                // The worst one is searched for within the heartbeat interval of the 60-second
                // list.
                string worst = FormatRecentExplosions(Configuration.Instance.HeartbeatIntervalSeconds, 1);
                Logger.Log(
                    $"[ZBPerfWatchdog] HEARTBEAT explosions | total this window: {hbExplosionCount} | worst cost: {hbWorstExplosionMs:F1}ms | worst: {worst ?? "n/a"}",
                    ConsoleColor.Cyan);
            }

            ResetPlayerBreakdown();
            PlayerLoopProfiler.ResetWindow();
            ResetHeartbeatWindow();
        }

        /// <summary>
        /// Static state shared by the patched callbacks. perTypeMs and typeToPlugin share
        /// perTypeLock, per-player totals use perPlayerLock, and projectiles and explosions each
        /// have their own lock.
        /// </summary>
        private static readonly Dictionary<Type, double> perTypeMs = new();
        private static readonly object perTypeLock = new();
        private static readonly Dictionary<Type, string> typeToPlugin = new();
        private static readonly Dictionary<Player, double> perPlayerInputMs = new();
        private static readonly object perPlayerLock = new();
        /// <summary>
        /// PlayerInput methods are patched with PlayerInputPostfix instead of per-type timers.
        /// ApplyPendingPatches and CollectTotals both key on this type.
        /// </summary>
        private static readonly Type s_playerInputType = typeof(PlayerInput);
        private static readonly Dictionary<GameObject, ProjectileRecord> liveProjectiles = new();
        private static readonly object projectileLock = new();
        private static readonly List<ExplosionRecord> recentExplosions = new();
        private static readonly object explosionLock = new();
        /// <summary>
        /// Unity frame callbacks looked up by name on each scanned type.
        /// </summary>
        private static readonly string[] PerFrameMethods = { "Update", "FixedUpdate", "LateUpdate" };
        private static readonly HashSet<string> SchedulerMethodNames = new() { "InvokeRepeating", "Invoke" };
        /// <summary>
        /// Simple names in the SDG.Unturned namespace whose declared frame methods are timed under
        /// "[Unturned]".
        /// </summary>
        private static readonly string[] UnturnedManagerTypes =
        {
            "Provider",
            "VehicleManager",
            "PlayerManager",
            "ZombieManager",
            "AnimalManager",
            "BarricadeManager",
            "StructureManager",
            "ItemManager",
            "ResourceManager",
            "ObjectManager",
            "LevelManager",
            "LightingManager",
            "EffectManager",
            "ClaimManager",
            "SafezoneManager",
            "OxygenManager",
            "TemperatureManager",
            "Player",
            "PlayerMovement",
            "PlayerInput",
            "PlayerAnimator",
            "PlayerLook",
            "PlayerStance",
            "PlayerEquipment",
            "PlayerInteract",
            "PlayerVoice",
        };
        /// <summary>
        /// Calls that take a delegate, besides event adders, treated as consumers of a preceding
        /// ldftn.
        /// </summary>
        private static readonly HashSet<string> DelegateSinkNames = new() { "Combine", "QueueOnMainThread", "RunSynchronously" };

        /// <summary>
        /// One spawned gun projectile or thrown item: its spawn time from NowSeconds, whether it
        /// came from a gun, and a display name.
        /// </summary>
        private struct ProjectileRecord
        {
            public readonly double SpawnTime;
            public readonly bool IsRocket;
            public readonly string DisplayName;
            public ProjectileRecord(double spawnTime, bool isRocket, string displayName)
            {
                SpawnTime = spawnTime;
                IsRocket = isRocket;
                DisplayName = displayName;
            }
        }

        /// <summary>
        /// One explosion as recorded by RecordExplosion. Time is in NowSeconds seconds, and Ms is
        /// the measured cost of the explode call.
        /// </summary>
        private struct ExplosionRecord
        {
            public readonly double Time;
            public readonly Vector3 Point;
            public readonly ulong Killer;
            public readonly float Radius;
            public readonly double Ms;
            public ExplosionRecord(double time, Vector3 point, ulong killer, float radius, double ms)
            {
                Time = time;
                Point = point;
                Killer = killer;
                Radius = radius;
                Ms = ms;
            }
        }
        /// <summary>
        /// Order: baselines come first so the first spike and heartbeat lines have valid deltas.
        /// Then come Harmony and the timers, engine phases, event hooks and the explosion patch,
        /// and finally the trigger for the plugin scan.
        /// </summary>
        protected override void Load()
        {
            Instance = this;
            lastFrameTime = Time.realtimeSinceStartup;
            spikeGen0 = GC.CollectionCount(0);
            spikeGen1 = GC.CollectionCount(1);
            spikeGen2 = GC.CollectionCount(2);
            ResetHeartbeatWindow();

            harmony = new Harmony(HarmonyId);
            // Removes any patches already applied under this id in the process before new ones are
            // added.
            harmony.UnpatchAll(HarmonyId);

            SlotTimers.Reset();
            SlotTimers.Initialize();

            if (!PlayerLoopProfiler.Start(out string engineError))
            {
                Logger.Log(
                    $"[ZBPerfWatchdog] [Layer 6] Engine phases unavailable: {engineError}",
                    ConsoleColor.Red);
            }

            // Unsubscribing before subscribing keeps a single subscription if Load runs twice.
            UseableGun.onProjectileSpawned -= OnProjectileSpawned;
            UseableGun.onProjectileSpawned += OnProjectileSpawned;
            UseableThrowable.onThrowableSpawned -= OnThrowableSpawned;
            UseableThrowable.onThrowableSpawned += OnThrowableSpawned;
            ApplyExplosionTrackingPatch();

            // The scan normally starts from OnPluginsLoaded. When the level is already loaded,
            // Load also schedules it one second later, and the scanned flag lets only the first
            // trigger run.
            scanned = false;
            R.Plugins.OnPluginsLoaded += OnPluginsLoaded;
            if (Level.isLoaded)
            {
                Invoke(nameof(OnPluginsLoaded), 1f);
            }

            Logger.Log(
                $"[ZBPerfWatchdog] Spikes > {Configuration.Instance.SpikeThresholdMs:F0}ms, heartbeat every {Configuration.Instance.HeartbeatIntervalSeconds:F0}s.",
                ConsoleColor.Yellow);
        }

        /// <summary>
        /// Every instance removes its event subscription and cancels the Invoke. Only the instance
        /// that Instance points to tears down the shared static state.
        /// </summary>
        protected override void Unload()
        {
            R.Plugins.OnPluginsLoaded -= OnPluginsLoaded;
            CancelInvoke(nameof(OnPluginsLoaded));

            if (Instance != this)
            {
                return;
            }

            UseableGun.onProjectileSpawned -= OnProjectileSpawned;
            UseableThrowable.onThrowableSpawned -= OnThrowableSpawned;
            // Patches and event handlers are removed before the totals are cleared, so these hooks
            // stop adding to them first.
            harmony?.UnpatchAll(HarmonyId);
            PlayerLoopProfiler.Stop();

            SlotTimers.Reset();
            // Drops the per-type and PlayerInput totals, so a later Load starts from zero.
            CollectTotals(true);
            ResetPlayerBreakdown();
            // Clearing both collections lets a later Load queue the same methods again.
            patchedMethods.Clear();
            pendingPatches.Clear();
            lock (projectileLock)
            {
                liveProjectiles.Clear();
            }

            lock (explosionLock)
            {
                recentExplosions.Clear();
            }

            Instance = null;
        }
    }
}
