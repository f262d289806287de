namespace Belnonia.Agent.Configuration
{
    /// <summary>
    /// The agent's settings, read by every part of the agent. The host may replace them before tracing starts.
    /// </summary>
    public static class AgentConfig
    {
        public static IBelnoniaAgentSettings Settings { get; set; } = new BelnoniaAgentSettings();
    }
}
