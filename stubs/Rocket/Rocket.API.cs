// Stand-in for the host's plugin framework API (Rocket.API): the interfaces plugins implement.
using System.Collections.Generic;

namespace Rocket.API
{
    public interface IRocketPlugin
    {
    }

    public interface IRocketPluginConfiguration
    {
        void LoadDefaults();
    }

    public interface IRocketPlayer
    {
    }

    /// <summary>
    /// The server console as a command's caller.
    /// </summary>
    public sealed class ConsolePlayer : IRocketPlayer
    {
    }

    public enum AllowedCaller
    {
        Both,
        Player,
        Console
    }

    public interface IRocketCommand
    {
        AllowedCaller AllowedCaller { get; }
        string Name { get; }
        string Help { get; }
        string Syntax { get; }
        List<string> Aliases { get; }
        List<string> Permissions { get; }
        void Execute(IRocketPlayer caller, string[] command);
    }
}
