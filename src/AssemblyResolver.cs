/*
 * Lets the current AppDomain load assemblies whose requested name starts with "Belnonia" from a
 * configured directory. ConfigureAppDomain stores that directory in a static field and, on its
 * first call only, creates the shared resolver and subscribes its handler; later calls only change
 * the directory the handler reads. The handler returns null, leaving resolution to others,
 * whenever the name, directory or file does not match, and it logs rather than rethrows any
 * exception.
 */
using Belnonia.Agent.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Belnonia.Agent
{
	[Guid("90A461BB-2843-4A35-A7E3-EB6747EBF06E"),
	ComVisible(true),
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IAssemblyResolver
	{
		[ComVisible(true)]
		void Configure();
	}


	public class AssemblyResolver : IAssemblyResolver, IDisposable
	{
		private static AssemblyResolver _assemblyResolver;
		private static String _searchPath;

		public static void ConfigureAppDomain(String searchPath)
		{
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

		private static Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
		{
			AgentLog.Info("CurrentDomain_AssemblyResolve " + args.Name);

			try
			{
				// Only Belnonia assemblies
				if (!args.Name.StartsWith("Belnonia"))
					return null;

				// Check for search directory
				if (!Directory.Exists(_searchPath))
					return null;

				String[] parts = args.Name.Split(new Char[] { ',' });

				// Just in case
				if (parts.Length < 2)
					return null;

				String source = parts[0];

				//test the first directory
				String assemblyPath = Path.Combine(_searchPath, source + ".dll");
				if (File.Exists(assemblyPath))
				{
					AgentLog.Debug("CurrentDomain_AssemblyResolve Found assembly at " + assemblyPath);

					return Assembly.LoadFile(assemblyPath);
				}
			}
			catch (Exception e)
			{
				AgentLog.Error(e.ToString());
			}

			AgentLog.Info("CurrentDomain_AssemblyResolve Unable to resolve assembly " + args.Name);
			return null;
		}
	}
}
