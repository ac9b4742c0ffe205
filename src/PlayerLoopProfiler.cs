using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using SDG.Unturned;
using UnityEngine.LowLevel;

namespace ZBPerfWatchdog
{
    /// <summary>
    /// The "global" breakdown the plugin otherwise can't see: per-slot timers only cover what someone
    /// patched with a [HarmonyPatch], and the main thread's CPU time is mostly *native* — PhysX ticks,
    /// script-event bridges, render submission — none of which is a managed method you can patch.
    ///
    /// This profiler injects marker systems into the engine's own PlayerLoop, one right before and one
    /// right after each known phase, and sums the main-thread ticks spent between them per phase.
    ///
    /// Per-tick cost is two clock reads per phase; when never started nothing is touched at all.
    /// </summary>
    internal static partial class PlayerLoopProfiler
    {
        /// <summary>
        /// Set only after the new loop is installed, so a failed Start leaves it false and Stop
        /// does nothing.
        /// </summary>
        private static bool active;

        public static bool Active => active;

        /// <summary>
        /// Phase system (by type name) -> label shown in the breakdown.
        /// </summary>
        private static readonly (string Type, string Label)[] Phases =
        {
            ("PhysicsFixedUpdate",                  "PhysX physics (native)"),
            ("ScriptRunBehaviourFixedUpdate",       "FixedUpdate (scripts)"),
            ("ScriptRunDelayedFixedFrameRate",      "Fixed coroutines"),
            ("ScriptRunBehaviourUpdate",            "Update (scripts)"),
            ("ScriptRunDelayedDynamicFrameRate",    "Coroutines"),
            ("ScriptRunDelayedTasks",               "Invoke/InvokeRepeating"),
            ("ScriptRunBehaviourLateUpdate",        "LateUpdate (scripts)"),
        };

        /// <summary>
        /// Stopwatch.Frequency is ticks per second. At 10,000,000 Hz one tick is 0.0001 ms.
        /// </summary>
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;
        /// <summary>
        /// Indexed like Phases. Start markers write phaseStart and end markers read it in the same
        /// pass, so phaseStart never needs clearing.
        /// </summary>
        private static readonly long[] phaseTicks = new long[Phases.Length];
        private static readonly long[] phaseStart = new long[Phases.Length];

        public static bool Start(out string error)
        {
            error = null;
            // A second Start would insert a second set of markers around each phase, so it returns
            // early.
            if (active)
            {
                return true;
            }
            try
            {
                PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
                int inserted = 0;
                root = Insert(root, ref inserted);
                // Zero means no subsystem type name matched Phases; the loop is then left
                // unchanged.
                if (inserted == 0)
                {
                    error = "no known phase found in the PlayerLoop";
                    return false;
                }
                PlayerLoop.SetPlayerLoop(root);
                active = true;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public static void Stop()
        {
            if (!active)
            {
                return;
            }
            try
            {
                // Removes every Marker system at any depth, whichever Start put it there.
                PlayerLoop.SetPlayerLoop(Remove(PlayerLoop.GetCurrentPlayerLoop()));
            }
            catch
            {
                // Best effort: if removal fails the leftover markers just keep timing into the zeroed arrays.
            }
            active = false;
            // Stop clears the totals so a later Start begins from zero.
            Array.Clear(phaseTicks, 0, phaseTicks.Length);
        }

        /// <summary>
        /// The PlayerLoop is a tree; each known phase system gets a start marker right before it and an
        /// end marker right after it, and everything not covered folds into "the rest of the frame" when reading.
        /// </summary>
        private static PlayerLoopSystem Insert(PlayerLoopSystem system, ref int inserted)
        {
            if (system.subSystemList == null)
            {
                return system;
            }
            var list = new List<PlayerLoopSystem>(system.subSystemList.Length + 4);
            foreach (PlayerLoopSystem sub in system.subSystemList)
            {
                int phase = PhaseIndex(sub.type);
                if (phase >= 0)
                {
                    // Each closure captures its own phase index; the start and end markers of one
                    // phase share it.
                    list.Add(new PlayerLoopSystem
                    {
                        type = typeof(Marker),
                        updateDelegate = () => phaseStart[phase] = Stopwatch.GetTimestamp()
                    });
                    // The matched phase is also recursed into. If a listed phase sat inside
                    // another, its time would count under both labels.
                    list.Add(Insert(sub, ref inserted));
                    // Adds the time since this phase's start marker, which ran just before the
                    // phase in the same pass.
                    list.Add(new PlayerLoopSystem
                    {
                        type = typeof(Marker),
                        updateDelegate = () => phaseTicks[phase] += Stopwatch.GetTimestamp() - phaseStart[phase]
                    });
                    inserted++;
                }
                else
                {
                    list.Add(Insert(sub, ref inserted));
                }
            }
            system.subSystemList = list.ToArray();
            return system;
        }

        private static PlayerLoopSystem Remove(PlayerLoopSystem system)
        {
            if (system.subSystemList == null)
            {
                return system;
            }
            var list = new List<PlayerLoopSystem>(system.subSystemList.Length);
            foreach (PlayerLoopSystem sub in system.subSystemList)
            {
                if (sub.type == typeof(Marker))
                {
                    continue; // drop our markers
                }
                list.Add(Remove(sub));
            }
            system.subSystemList = list.ToArray();
            return system;
        }

        /// <summary>
        /// Matches on the simple type name only. The first matching entry in Phases wins.
        /// </summary>
        private static int PhaseIndex(Type type)
        {
            if (type == null)
            {
                return -1;
            }
            string name = type.Name;
            for (int i = 0; i < Phases.Length; i++)
            {
                if (name == Phases[i].Type)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Main-thread milliseconds per frame per phase for a finished window (null if not active or no
        /// frames); `frames` is how many main-thread frames the accumulators cover.
        /// </summary>
        public static string Format(int frames, double avgFrameMs)
        {
            if (!active || frames <= 0)
            {
                return null;
            }
            var sb = new StringBuilder();
            double claimed = 0.0;
            // Sorted big-to-small so the line reads as a ranking.
            var rows = new List<(string Label, double Ms)>();
            for (int i = 0; i < Phases.Length; i++)
            {
                // Average per frame. For example, 500,000 ticks at 10 MHz is 50 ms; over 100
                // frames that is 0.5 ms.
                double ms = phaseTicks[i] * MsPerTick / frames;
                claimed += ms;
                rows.Add((Phases[i].Label, ms));
            }
            rows.Sort((a, b) => b.Ms.CompareTo(a.Ms));
            foreach ((string label, double ms) in rows)
            {
                // Below 0.005 the value would print as 0.00 with F2. It is hidden here but still
                // counted in claimed.
                if (ms < 0.005)
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append(" | ");
                }
                sb.AppendFormat("{0}: {1:F2}ms", label, ms);
            }
            // Clamped at zero because the phase sums can exceed the average frame. For example, 20
            // ms frame minus 14.5 ms claimed gives 5.5 ms rest.
            double rest = Math.Max(0.0, avgFrameMs - claimed);
            if (sb.Length > 0)
            {
                sb.Append(" | ");
            }
            sb.AppendFormat("rest (network, render/sleep for the 50 UPS target, engine): {0:F2}ms", rest);
            return sb.ToString();
        }

        public static void ResetWindow()
        {
            Array.Clear(phaseTicks, 0, phaseTicks.Length);
        }
    }
}
