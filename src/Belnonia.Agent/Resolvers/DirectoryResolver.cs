/*
 * Derives the agent's working directory from the detected platform and builds the log and trace
 * output paths from it. On Windows a fixed sub-path is appended to either the configured override
 * or the common application data folder. On Linux the override or a fixed path is used as it
 * stands, and other platforms throw.
 */
using System;
using System.IO;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Enums;

namespace Belnonia.Agent.Resolvers
{
    public class DirectoryResolver : IDirectoryResolver
    {
        internal const string DefaultTraceOutputSubDirectory = "log";
        internal const string DefaultLinuxWorkingDirectory = "/usr/local/belnonia/belnonia-dotnet-apm/";
        internal const string DefaultWindowsWorkingSubDirectory = @"Belnonia\Agent";

        private readonly IPlatformResolver _platformResolver;
        private readonly IBelnoniaAgentSettings _settings;

        public DirectoryResolver(IBelnoniaAgentSettings settings, IPlatformResolver platformResolver)
        {
            _platformResolver = platformResolver ?? throw new ArgumentNullException(nameof(platformResolver));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Logs go straight into the working directory, while traces go one level down in its "log"
        /// folder.
        /// </summary>
        public string ResolveAgentLogOutputDirectory()
        {
            return ResolveAgentWorkingDirectory();
        }

        public string ResolveAgentTraceOutputDirectory()
        {
            return Path.Combine(ResolveAgentWorkingDirectory(), DefaultTraceOutputSubDirectory);
        }

        public string ResolveAgentWorkingDirectory()
        {
            PlatformType platformType = _platformResolver.ResolvePlatformType();
            switch (platformType)
            {
                case PlatformType.WINDOWS:
                    // The sub-path is appended even to an override, so an override of "D:\agent"
                    // gives "D:\agent\Belnonia\Agent". SpecialFolderOption.Create asks the system
                    // to create the data folder if it is missing.
                    return Path.Combine(_settings?.WorkingDirectoryOverride ?? (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create)), DefaultWindowsWorkingSubDirectory);
                case PlatformType.LINUX:
                    // Unlike Windows, a Linux override is returned unchanged with nothing
                    // appended.
                    return _settings?.WorkingDirectoryOverride ?? DefaultLinuxWorkingDirectory;
                case PlatformType.UNKNOWN:
                case PlatformType.OSX:
                default:
                    // OSX and unrecognised platforms have no default, so each of this class's path
                    // methods throws InvalidOperationException there.
                    throw new InvalidOperationException("Failed to resolve working directory for platform " + platformType);
            }
        }
    }
}
