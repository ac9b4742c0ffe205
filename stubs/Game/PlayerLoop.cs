// Stand-in for the host's engine loop (UnityEngine.LowLevel, UnityEngine.PlayerLoop), not the engine
// itself: a tree of phase systems, each doing its engine work in its own updateDelegate, and the frame.
using System;
using System.Threading;
using Phases = UnityEngine.PlayerLoop;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        /// <summary>
        /// The 50-per-second frame rate the server aims for.
        /// </summary>
        private const double FrameSeconds = 0.02;
        private static PlayerLoopSystem current = DefaultLoop();
        private static double lastFrameStart = Time.Now;

        public static PlayerLoopSystem GetCurrentPlayerLoop()
        {
            return current;
        }

        public static void SetPlayerLoop(PlayerLoopSystem loop)
        {
            current = loop;
        }

        /// <summary>
        /// Stand-in only: one frame, a pass over the current loop, then a sleep to the end of the
        /// frame's 20 ms. A frame whose work overruns just runs long.
        /// </summary>
        public static void RunFrame()
        {
            double start = Time.Now;
            Time.unscaledDeltaTime = (float)(start - lastFrameStart);
            lastFrameStart = start;
            Run(current);
            int restMs = (int)Math.Ceiling((start + FrameSeconds - Time.Now) * 1000.0);
            if (restMs > 0)
            {
                Thread.Sleep(restMs);
            }
        }

        private static void Run(PlayerLoopSystem system)
        {
            system.updateDelegate?.Invoke();
            foreach (PlayerLoopSystem sub in system.subSystemList ?? Array.Empty<PlayerLoopSystem>())
            {
                Run(sub);
            }
        }

        private static PlayerLoopSystem DefaultLoop()
        {
            return Phase(null, null,
                Phase(typeof(Phases.FixedUpdate), null,
                    Phase(typeof(Phases.FixedUpdate.PhysicsFixedUpdate), Object.DestroyDue),
                    Phase(typeof(Phases.FixedUpdate.ScriptRunBehaviourFixedUpdate), () => MonoBehaviour.CallAll("FixedUpdate"))),
                Phase(typeof(Phases.Update), null,
                    Phase(typeof(Phases.Update.ScriptRunBehaviourUpdate), () => MonoBehaviour.CallAll("Update")),
                    Phase(typeof(Phases.Update.ScriptRunDelayedTasks), MonoBehaviour.RunDueInvokes)),
                Phase(typeof(Phases.PreLateUpdate), null,
                    Phase(typeof(Phases.PreLateUpdate.ScriptRunBehaviourLateUpdate), () => MonoBehaviour.CallAll("LateUpdate"))));
        }

        private static PlayerLoopSystem Phase(Type type, PlayerLoopSystem.UpdateFunction work, params PlayerLoopSystem[] subSystems)
        {
            return new PlayerLoopSystem { type = type, updateDelegate = work, subSystemList = subSystems.Length > 0 ? subSystems : null };
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct FixedUpdate
    {
        public struct PhysicsFixedUpdate
        {
        }

        public struct ScriptRunBehaviourFixedUpdate
        {
        }
    }

    public struct Update
    {
        public struct ScriptRunBehaviourUpdate
        {
        }

        public struct ScriptRunDelayedTasks
        {
        }
    }

    public struct PreLateUpdate
    {
        public struct ScriptRunBehaviourLateUpdate
        {
        }
    }
}
