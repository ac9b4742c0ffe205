// Stand-in for the host's game (SDG.Unturned, Steamworks, SDG.Framework.Modules), not the game itself:
// the server's start, its frame-rate figure, players and the game events that src/ listens to.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }
    }
}

namespace SDG.Framework.Modules
{
    public static class ModuleHook
    {
        public static event ResolveEventHandler PreVanillaAssemblyResolvePostRedirects;
    }
}

namespace SDG.Unturned
{
    using Steamworks;

    public static class Level
    {
        public static bool isLoaded { get; private set; }

        /// <summary>
        /// Stand-in only: starts the game.
        /// </summary>
        public static void load()
        {
            new GameObject("Provider").AddComponent<Provider>();
            isLoaded = true;
        }
    }

    public class Provider : MonoBehaviour
    {
        private int frames;
        private float countStart;

        public static List<SteamPlayer> clients { get; } = new();

        /// <summary>
        /// Frames counted over the last second.
        /// </summary>
        public static int debugUPS { get; private set; }

        private void Update()
        {
            frames++;
            float now = Time.realtimeSinceStartup;
            if (now - countStart >= 1f)
            {
                debugUPS = frames;
                frames = 0;
                countStart = now;
            }
        }
    }

    public class VehicleManager
    {
    }

    public class SteamPlayerID
    {
        public string characterName;
        public CSteamID steamID;
    }

    public class SteamPlayer
    {
        public SteamPlayerID playerID;
        public Player player;
    }

    public class SteamChannel
    {
        public SteamPlayer owner;
    }

    public class ItemAsset
    {
        public string FriendlyName;
    }

    public class PlayerEquipment
    {
        /// <summary>
        /// The item in hand.
        /// </summary>
        public ItemAsset asset;
    }

    public class Player : MonoBehaviour
    {
        public SteamChannel channel { get; } = new();
        public PlayerEquipment equipment { get; } = new();
    }

    public class PlayerCaller : MonoBehaviour
    {
        public Player player { get; internal set; }
    }

    public class PlayerInput : PlayerCaller
    {
        private void FixedUpdate()
        {
        }
    }

    public class Useable : MonoBehaviour
    {
        public Player player { get; internal set; }
    }

    public class UseableGun : Useable
    {
        public static event Action<UseableGun, GameObject> onProjectileSpawned;
    }

    public class UseableThrowable : Useable
    {
        public static event Action<UseableThrowable, GameObject> onThrowableSpawned;
    }

    public enum EPlayerKill
    {
        NONE,
        PLAYER
    }

    public struct ExplosionParameters
    {
        public Vector3 point;
        public CSteamID killer;
        public float damageRadius;
    }

    public static class DamageTool
    {
        public static void explode(ExplosionParameters parameters, out List<EPlayerKill> kills)
        {
            kills = new List<EPlayerKill>();
        }
    }
}
