/*
 * Retries failed loads of assemblies whose names start with "Belnonia" by looking for a matching
 * DLL in one configured directory, through the current AppDomain's AssemblyResolve event.
 * ConfigureAppDomain stores that directory in static state and creates and subscribes a single
 * resolver; later calls only swap the directory, which the handler reads each time it runs.
 * Dispose removes the handler from the event.
 */
using System;
using System.IO;

namespace Belnonia.Agent.Resolvers
{
    using System.Reflection;
    using Belnonia.Agent.Logging;

    public class AssemblyResolver : IAssemblyResolver
    {
        private static AssemblyResolver _assemblyResolver;
        private static string _searchPath;

        public static void ConfigureAppDomain(string searchPath)
        {
            // The path is replaced on every call, even after the handler is registered, so a later
            // call redirects all subsequent lookups.
            _searchPath = searchPath;
            if (_assemblyResolver == null)
            {
                _assemblyResolver = new AssemblyResolver();
                _assemblyResolver.Configure();
            }
        }

        public void Configure()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            AgentLog.Info("CurrentDomain_AssemblyResolve " + args.Name);

            try
            {
                // Returning null means this handler supplies nothing, leaving other assemblies to
                // the runtime's normal failure.
                if (args.Name.StartsWith("Belnonia") == false)
                    return null;

                if (!Directory.Exists(_searchPath))
                    return null;

                var asmNameParts = args.Name.Split(',');
                if (asmNameParts.Length < 2)
                    return null;

                var asmName = asmNameParts[0];

                var asmPath = Path.Combine(_searchPath, asmName + ".dll");

                if (File.Exists(asmPath))
                {
                    AgentLog.Debug("CurrentDomain_AssemblyResolve Found assembly at " + asmPath);

                    return Assembly.LoadFile(asmPath);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the handler then falls through to report the name as
                // unresolved.
                AgentLog.Error(ex.ToString());
            }

            AgentLog.Info("CurrentDomain_AssemblyResolve Unable to resolve assembly " + args.Name);
            return null;
        }
    }
}
