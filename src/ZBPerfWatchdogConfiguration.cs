using Rocket.API;

namespace ZBPerfWatchdog
{
    public class ZBPerfWatchdogConfiguration : IRocketPluginConfiguration
    {
        /// <summary>
        /// A frame at least this long is logged as a SPIKE.
        /// </summary>
        public float SpikeThresholdMs;
        public float HeartbeatIntervalSeconds;

        public void LoadDefaults()
        {
            SpikeThresholdMs = 100f;
            HeartbeatIntervalSeconds = 60f;
        }
    }
}
