using Xunit;

namespace Belnonia.Agent.Tests
{
    /// <summary>
    /// Tests that change <c>AgentConfig.Settings</c>, which every test shares: they run alone, after the others.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class GlobalSettings
    {
        /// <summary>
        /// SettingsTests joins the collection by this name, so the two must match.
        /// </summary>
        public const string Name = "Global settings";
    }
}
