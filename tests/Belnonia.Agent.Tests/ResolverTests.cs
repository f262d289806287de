/*
 * Tests the agent's resolvers. The first test builds two temporary search folders with small
 * emitted assemblies and configures two distinct AssemblyResolver classes, one per folder. It then
 * checks which names Assembly.Load can find. The second test checks the directories that
 * DirectoryResolver returns for each platform, with and without a working-directory override.
 * FixedPlatform pins the platform type, so that type is the only input that varies.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Enums;
using Belnonia.Agent.Resolvers;
using Xunit;

namespace Belnonia.Agent.Tests
{
    public class ResolverTests
    {
        [Fact]
        public void BothAssemblyResolversLoadBelnoniaAssembliesFromTheirSearchFolderOnly()
        {
            // Each folder holds a probe named after it plus ShopProbe.dll, so ShopProbe exists in
            // both folders.
            string current = SearchFolder("BelnoniaProbeCurrent", "ShopProbe");
            string other = SearchFolder("BelnoniaProbeOther", "ShopProbe");
            // The two resolvers are different classes in different namespaces, each configured
            // with its own folder.
            Resolvers.AssemblyResolver.ConfigureAppDomain(current);
            Belnonia.Agent.AssemblyResolver.ConfigureAppDomain(other);

            Assert.Equal("BelnoniaProbeCurrent", Assembly.Load("BelnoniaProbeCurrent, Version=1.0.0.0").GetName().Name);
            Assert.Equal("BelnoniaProbeOther", Assembly.Load("BelnoniaProbeOther, Version=1.0.0.0").GetName().Name);
            // ShopProbe.dll sits in both search folders, yet loading it is expected to throw, as
            // loading a name that has no file does.
            Assert.Throws<FileNotFoundException>(() => Assembly.Load("ShopProbe, Version=1.0.0.0"));
            Assert.Throws<FileNotFoundException>(() => Assembly.Load("BelnoniaProbeMissing, Version=1.0.0.0"));
        }

        [Fact]
        public void DirectoryResolverGivesEachPlatformsFoldersAndRefusesTheOthers()
        {
            var linuxDefault = new DirectoryResolver(new BelnoniaAgentSettings(), new FixedPlatform(PlatformType.LINUX));
            // With default settings on Linux, the working directory keeps its trailing slash and
            // the trace directory appends "log" directly:
            // "/usr/local/belnonia/belnonia-dotnet-apm/log".
            Assert.Equal("/usr/local/belnonia/belnonia-dotnet-apm/", linuxDefault.ResolveAgentWorkingDirectory());
            Assert.Equal("/usr/local/belnonia/belnonia-dotnet-apm/log", linuxDefault.ResolveAgentTraceOutputDirectory());

            var overridden = new BelnoniaAgentSettings { WorkingDirectoryOverride = "/srv/belnonia" };
            var linux = new DirectoryResolver(overridden, new FixedPlatform(PlatformType.LINUX));
            // With an override, the log output directory is the override itself.
            Assert.Equal("/srv/belnonia", linux.ResolveAgentLogOutputDirectory());
            // The expectation uses Path.Combine, so the separator matches whatever OS runs the
            // test.
            Assert.Equal(Path.Combine("/srv/belnonia", "log"), linux.ResolveAgentTraceOutputDirectory());

            var windows = new DirectoryResolver(overridden, new FixedPlatform(PlatformType.WINDOWS));
            // On Windows the override gains "Belnonia\Agent"; on a Linux host Path.Combine gives
            // "/srv/belnonia/Belnonia\Agent".
            Assert.Equal(Path.Combine("/srv/belnonia", @"Belnonia\Agent"), windows.ResolveAgentWorkingDirectory());

            // OSX and UNKNOWN both throw InvalidOperationException, from the working-directory
            // call and the trace-directory call respectively.
            Assert.Throws<InvalidOperationException>(() => new DirectoryResolver(overridden, new FixedPlatform(PlatformType.OSX)).ResolveAgentWorkingDirectory());
            Assert.Throws<InvalidOperationException>(() => new DirectoryResolver(overridden, new FixedPlatform(PlatformType.UNKNOWN)).ResolveAgentTraceOutputDirectory());
        }

        /// <summary>
        /// A new search folder holding the named assemblies, each as <c>name.dll</c>.
        /// </summary>
        private static string SearchFolder(params string[] assemblyNames)
        {
            // A random folder name under the test run's folder gives each call a fresh, empty
            // folder.
            string folder = Path.Combine(TraceFolder.Path, "resolve-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string name in assemblyNames)
            {
                var builder = new PersistedAssemblyBuilder(new AssemblyName(name) { Version = new Version(1, 0, 0, 0) }, typeof(object).Assembly);
                // A public type named "<name>.Probe" is created before Save writes the module to
                // "<name>.dll".
                builder.DefineDynamicModule(name).DefineType(name + ".Probe", TypeAttributes.Public).CreateType();
                builder.Save(Path.Combine(folder, name + ".dll"));
            }

            return folder;
        }

        /// <summary>
        /// A platform stub whose host name and process id are constant; only the platform type
        /// passed in changes.
        /// </summary>
        private class FixedPlatform : IPlatformResolver
        {
            private readonly PlatformType _platform;

            public FixedPlatform(PlatformType platform)
            {
                _platform = platform;
            }

            public string ResolveHostName() => "shop-host";

            public int ResolveProcessId() => 1;

            public PlatformType ResolvePlatformType() => _platform;
        }
    }
}
