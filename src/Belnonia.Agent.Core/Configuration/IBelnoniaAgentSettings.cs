/*
 * Contract for agent settings. MaximumFrameCount and DisableTracing are read-only through this
 * interface, even though BelnoniaAgentSettings gives them setters.
 */
namespace Belnonia.Agent.Configuration
{
    public interface IBelnoniaAgentSettings
    {
        string WorkingDirectoryOverride { get; set; }
        int MaximumFrameCount { get; }
        int MaximumSqlCharLength { get; }
        bool EnableDebugging { get; set; }
        bool DisableTracing { get; }
        string TraceVersion { get; }
        bool DisableTraceOutput { get; set; }
        bool KeepIgnoredFrames { get; set; }
    }
}
