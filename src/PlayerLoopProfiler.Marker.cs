namespace ZBPerfWatchdog
{
    internal static partial class PlayerLoopProfiler
    {
        /// <summary>
        /// The type of every marker system that Insert adds, so Remove can tell them from the engine's own.
        /// </summary>
        private sealed class Marker
        {
        }
    }
}
