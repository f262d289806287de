/*
 * Resolves the working, log output and trace output directories of the agent as string paths.
 */
namespace Belnonia.Agent.Resolvers
{
    public interface IDirectoryResolver
    {
        string ResolveAgentLogOutputDirectory();

        string ResolveAgentTraceOutputDirectory();

        string ResolveAgentWorkingDirectory();
    }
}
