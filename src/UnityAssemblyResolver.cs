/*
 * Resolves assemblies through a cache keyed by simple name. When IgnoreUnresolved is set, it
 * records failures instead of throwing. Each newly cached assembly, whether resolved here or
 * passed to CacheAssembly, raises AssemblyCached and is registered with the exported type resolver
 * shared with the metadata resolver from CreateMetadataResolver. Caching an assembly from outside
 * also adds its directory to the search path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NiceIO;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using Unity.MiniProfiling;

namespace AlreTro
{
	public class UnityAssemblyResolver : LocalDirectoryAssemblyResolver, Unity.IL2CPP.Common.IAssemblyResolver
	{
		/// <summary>
		/// Created on the first ignored failure; names in it get null at once, with no new search.
		/// </summary>
		HashSet<AssemblyNameReference> _unresolvedAssemblies;

		private readonly ExportedTypeResolver _exportedTypeResolver;

		public UnityAssemblyResolver()
		{
			// Removes the base resolver's current-directory and bin entries from the search path.
			this.RemoveSearchDirectory(".");
			this.RemoveSearchDirectory("bin");
			_exportedTypeResolver = new ExportedTypeResolver();
		}

		public MetadataResolver CreateMetadataResolver()
		{
			return new WindowsRuntimeAwareMetadataResolver(this, _exportedTypeResolver);
		}

		public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
		{
			using (MiniProfiler.Section("Resolving : " + name.Name))
			{
				//Assembly.Resolve is called for all unknown references even the ones that we cached because of a type resolution success.
				//To prevent other resolving of failing or potentially slow file io when resolving the cached assembly we return it directly here.
				AssemblyDefinition assembly;
				if (this.AssemblyCache.TryGetValue(name.Name, out assembly))
				{
					return assembly;
				}

				// Returns null here, since the failed cache lookup left assembly unset.
				if (_unresolvedAssemblies != null && _unresolvedAssemblies.Contains(name))
				{
					return assembly;
				}

				try
				{
					assembly = base.Resolve(name, parameters);
					AddAndCacheAssembly(name.Name, assembly);
				}
				catch (AssemblyResolutionException)
				{
					// Without IgnoreUnresolved the failure propagates; with it, the name is
					// recorded and null is returned.
					if (!this.IgnoreUnresolved)
						throw;

					if (_unresolvedAssemblies == null)
						_unresolvedAssemblies = new HashSet<AssemblyNameReference>(new AssemblyNameReferenceComparer());

					_unresolvedAssemblies.Add(name);
				}

				return assembly;
			}
		}

		public override AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
		{
			// An assembly with the same simple name already in the cache is returned instead, and
			// the argument is not cached, so the first assembly of a name wins.
			if (this.AssemblyCache.TryGetValue(assembly.Name.Name, out var result))
			{
				return result;
			}

			AddAndCacheAssembly(assembly.Name.Name, assembly);
			// Lets assemblies stored beside this one be found by later searches.
			AddSearchDirectory(Path.GetDirectoryName(assembly.MainModule.FileName));
			return assembly;
		}

		void AddAndCacheAssembly(string name, AssemblyDefinition assembly)
		{
			// Keeps the cache, AssemblyCached listeners and the exported type resolver in step for
			// each newly cached assembly.
			AssemblyCache.Add(name, assembly);
			AssemblyCached?.Invoke(this, assembly);
			_exportedTypeResolver.AddAssembly(assembly);
		}

		/// <summary>
		/// This hides the base method rather than overriding it, so SearchDirectoryAdded fires only
		/// when the call is made through this type.
		/// </summary>
		public new void AddSearchDirectory(string path)
		{
			base.AddSearchDirectory(path);
			SearchDirectoryAdded?.Invoke(this, (NPath)path);
		}

		public bool IsAssemblyCached(AssemblyNameReference assemblyName)
		{
			// Compares simple names only, so a reference with a different version still counts as
			// cached.
			return this.AssemblyCache.ContainsKey(assemblyName.Name);
		}

		public event EventHandler<NPath> SearchDirectoryAdded;
		public event EventHandler<AssemblyDefinition> AssemblyCached;

		IEnumerable<NPath> Unity.IL2CPP.Common.IAssemblyResolver.GetSearchDirectories()
		{
			return GetSearchDirectories().Select(d => new NPath(d));
		}
	}
}
