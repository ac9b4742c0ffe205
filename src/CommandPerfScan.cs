/*
 * Exposes the static risk scan as the Rocket command perfscan, callable from the console or by
 * players with the perfscan permission; any arguments are ignored, and the report goes to the
 * server log.
 */
using System.Collections.Generic;
using Rocket.API;

namespace ZBPerfWatchdog
{
    public class CommandPerfScan : IRocketCommand
    {
        public AllowedCaller AllowedCaller => AllowedCaller.Both;
        public string Name => "perfscan";
        public string Help => "Scans the code of every loaded plugin and shows which ones could get heavy.";
        public string Syntax => "";
        public List<string> Aliases => new List<string>();
        public List<string> Permissions => new List<string> { "perfscan" };

        public void Execute(IRocketPlayer caller, string[] command)
        {
            StaticRiskScanner.ScanAndReport();
        }
    }
}
