// Stand-in for the host's server program and its game adapter (Rocket.Unturned): it starts the game,
// loads the plugins, runs frames on the main thread and carries out the console lines it reads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Rocket.API;
using Rocket.Core;
using SDG.Unturned;
using UnityEngine;
using UnityEngine.LowLevel;

namespace Rocket.Unturned
{
    /// <summary>
    /// The framework's game adapter; src/ takes its assembly.
    /// </summary>
    public static class U
    {
    }

    /// <summary>
    /// A joined player as a command's caller, with the permissions it joined with.
    /// </summary>
    internal sealed class UnturnedPlayer : IRocketPlayer
    {
        public SteamPlayer SteamPlayer;
        public string[] Permissions;
    }

    /// <summary>
    /// The server program; its behaviour carries out the console lines in its Update, as the
    /// framework's main-thread work.
    /// </summary>
    internal sealed class Server : MonoBehaviour
    {
        private static readonly Dictionary<string, UnturnedPlayer> players = new();
        /// <summary>
        /// Lines read from standard input, handed to the main thread.
        /// </summary>
        private static readonly BlockingCollection<string> lines = new();
        private static bool running = true;

        private static void Main()
        {
            Level.load();
            new GameObject(nameof(Server)).AddComponent<Server>();
            R.Plugins.LoadPlugins();
            new Thread(ReadConsole) { IsBackground = true }.Start();
            while (running)
            {
                PlayerLoop.RunFrame();
            }
        }

        private void Update()
        {
            while (running && lines.TryTake(out string line))
            {
                try
                {
                    Handle(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Could not run '{line}': {ex.Message}");
                }
            }
        }

        private static void ReadConsole()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }
            lines.Add("shutdown");
        }

        private static void Handle(string[] words)
        {
            if (words.Length == 0)
            {
                return;
            }
            switch (words[0])
            {
                case "reload":
                    R.Plugins.UnloadPlugins();
                    R.Plugins.LoadPlugins();
                    return;
                case "shutdown":
                    R.Plugins.UnloadPlugins();
                    running = false;
                    return;
                case "join":
                    players[words[1]] = new UnturnedPlayer
                    {
                        SteamPlayer = Provider.connect(words[1], new Vector3(Number(words[2]), Number(words[3]), Number(words[4]))),
                        Permissions = words.Skip(5).ToArray()
                    };
                    Console.WriteLine(words[1] + " joined.");
                    return;
            }
            bool playerLine = words.Length > 1 && (words[1] == "fire" || words[1] == "throw" || words[1].StartsWith("/"));
            if (!playerLine)
            {
                Execute(new ConsolePlayer(), words);
            }
            else if (!players.TryGetValue(words[0], out UnturnedPlayer caller))
            {
                Console.WriteLine($"No player named {words[0]} has joined.");
            }
            else if (words[1].StartsWith("/"))
            {
                Execute(caller, new[] { words[1].Substring(1) }.Concat(words.Skip(2)).ToArray());
            }
            else
            {
                GameObject body = caller.SteamPlayer.player.gameObject;
                float seconds = Number(words[2]), radius = Number(words[3]);
                body.GetComponent<PlayerInput>().queue(words[1] == "fire"
                    ? () => body.GetComponent<UseableGun>().fire(seconds, radius)
                    : () => body.GetComponent<UseableThrowable>().toss(seconds, radius));
            }
        }

        private static float Number(string word)
        {
            return float.Parse(word, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs the command named by the first word with the rest as its arguments.
        /// </summary>
        private static void Execute(IRocketPlayer caller, string[] words)
        {
            IRocketCommand command = R.Plugins.Commands.FirstOrDefault(c =>
                string.Equals(c.Name, words[0], StringComparison.OrdinalIgnoreCase)
                || c.Aliases.Contains(words[0], StringComparer.OrdinalIgnoreCase));
            if (command == null)
            {
                Console.WriteLine("Unknown command: " + words[0]);
                return;
            }
            if (caller is UnturnedPlayer player && (command.AllowedCaller == AllowedCaller.Console || !command.Permissions.Intersect(player.Permissions).Any()))
            {
                Console.WriteLine($"[to {player.SteamPlayer.playerID.characterName}] You are not allowed to run /{command.Name}.");
                return;
            }
            command.Execute(caller, words.Skip(1).ToArray());
        }
    }
}
