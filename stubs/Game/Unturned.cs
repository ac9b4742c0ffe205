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
        /// Stand-in only: a player connects at that position, with its input and its gun and throwable.
        /// </summary>
        public static SteamPlayer connect(string characterName, Vector3 position)
        {
            var body = new GameObject(characterName);
            body.transform.position = position;
            Player player = body.AddComponent<Player>();
            var client = new SteamPlayer
            {
                playerID = new SteamPlayerID { characterName = characterName, steamID = new CSteamID(76561198000000001UL + (ulong)clients.Count) },
                player = player
            };
            player.channel.owner = client;
            body.AddComponent<PlayerInput>().player = player;
            body.AddComponent<UseableGun>().player = player;
            body.AddComponent<UseableThrowable>().player = player;
            clients.Add(client);
            return client;
        }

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
        private readonly Queue<Action> queued = new();

        /// <summary>
        /// Stand-in only: an action of this player, carried out in its next FixedUpdate.
        /// </summary>
        public void queue(Action action)
        {
            queued.Enqueue(action);
        }

        private void FixedUpdate()
        {
            while (queued.Count > 0)
            {
                queued.Dequeue()();
            }
        }
    }

    public class Useable : MonoBehaviour
    {
        public Player player { get; internal set; }
    }

    public class UseableGun : Useable
    {
        public static event Action<UseableGun, GameObject> onProjectileSpawned;

        /// <summary>
        /// Stand-in only: fires a projectile that flies `seconds`, then explodes with `radius`.
        /// </summary>
        public void fire(float seconds, float radius)
        {
            onProjectileSpawned?.Invoke(this, Explosive.Launch(player, "Gun", seconds, radius));
        }
    }

    public class UseableThrowable : Useable
    {
        public static event Action<UseableThrowable, GameObject> onThrowableSpawned;

        /// <summary>
        /// Stand-in only: throws a grenade that flies `seconds`, then explodes with `radius`.
        /// </summary>
        public void toss(float seconds, float radius)
        {
            onThrowableSpawned?.Invoke(this, Explosive.Launch(player, "Grenade", seconds, radius));
        }
    }

    /// <summary>
    /// What flies: it lands when its delayed destroy is due and explodes at the thrower's position.
    /// </summary>
    internal class Explosive : MonoBehaviour
    {
        private Player thrower;
        private float radius;

        internal static GameObject Launch(Player thrower, string item, float seconds, float radius)
        {
            thrower.equipment.asset = new ItemAsset { FriendlyName = item };
            var flying = new GameObject(item);
            Explosive explosive = flying.AddComponent<Explosive>();
            explosive.thrower = thrower;
            explosive.radius = radius;
            Destroy(flying, seconds);
            return flying;
        }

        private void OnDestroy()
        {
            var parameters = new ExplosionParameters
            {
                point = thrower.transform.position,
                killer = thrower.channel.owner.playerID.steamID,
                damageRadius = radius
            };
            DamageTool.explode(parameters, out _);
        }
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
        /// <summary>
        /// A kill for each player within the radius of the point.
        /// </summary>
        public static void explode(ExplosionParameters parameters, out List<EPlayerKill> kills)
        {
            kills = new List<EPlayerKill>();
            foreach (SteamPlayer client in Provider.clients)
            {
                if (Vector3.Distance(client.player.transform.position, parameters.point) <= parameters.damageRadius)
                {
                    kills.Add(EPlayerKill.PLAYER);
                }
            }
        }
    }
}
