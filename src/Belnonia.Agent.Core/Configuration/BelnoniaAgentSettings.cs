/*
 * Holds the agent's settings with defaults of 5000 frames, 100000 SQL characters and trace version
 * "2.0". Those last two are get-only, and the rest can be set.
 */
namespace Belnonia.Agent.Configuration
{
    public class BelnoniaAgentSettings : IBelnoniaAgentSettings
    {
        public string WorkingDirectoryOverride { get; set; }
        public int MaximumFrameCount { get; set; } = 5000;
        public int MaximumSqlCharLength { get; } = 100000;
        public string TraceVersion { get; } = "2.0";
        public bool EnableDebugging { get; set; }
        public bool KeepIgnoredFrames { get; set; }
        public bool DisableTracing { get; set; }
        public bool DisableTraceOutput { get; set; }
    }
}
