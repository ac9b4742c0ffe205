// Stand-in for the host's server program and its game adapter (Rocket.Unturned): it starts the game,
// loads the plugins, runs frames on the main thread and carries out the console lines it reads.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Rocket.API;
using Rocket.Core;
using SDG.Unturned;
using UnityEngine.LowLevel;

namespace Rocket.Unturned
{
    /// <summary>
    /// The framework's game adapter; src/ takes its assembly.
    /// </summary>
    public static class U
    {
    }

    internal static class Server
    {
        /// <summary>
        /// Lines read from standard input, handed to the main thread.
        /// </summary>
        private static readonly BlockingCollection<string> lines = new();
        private static bool running = true;

        private static void Main()
        {
            Level.load();
            R.Plugins.LoadPlugins();
            new Thread(ReadConsole) { IsBackground = true }.Start();
            while (running)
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
                if (running)
                {
                    PlayerLoop.RunFrame();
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
            }
            Execute(new ConsolePlayer(), words);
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
            command.Execute(caller, words.Skip(1).ToArray());
        }
    }
}
