using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Enterprise.Common.Logging;

namespace Enterprise.Common
{
	/// <summary>
	/// While alive, loads a requested assembly from the folder: the file is the map's value for
	/// the requested full name, else the simple name.
	/// </summary>
	public sealed class AppDomainCodeBaseAssemblyResolver : IDisposable
	{
		private readonly string _folder;
		private readonly IComponentLogger _logger;
		private readonly Dictionary<string, string> _namesMap;

		public AppDomainCodeBaseAssemblyResolver(string folder, IComponentLogger logger, Dictionary<string, string> namesMap)
		{
			_folder = folder;
			_logger = logger;
			_namesMap = namesMap;
			AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
		}

		public void Dispose()
		{
			AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
		}

		private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
		{
			if (!_namesMap.TryGetValue(args.Name, out var fileName))
			{
				fileName = new AssemblyName(args.Name).Name;
			}
			var path = Path.Combine(_folder, fileName + ".dll");
			if (!File.Exists(path))
			{
				return null;
			}
			_logger.Write(EventSeverity.Comment, "Loading " + args.Name + " from " + path);
			return Assembly.LoadFrom(path);
		}
	}
}
