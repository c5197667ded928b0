// Stands in for Mono.Linker's AssemblyResolver: finds assemblies by name in search directories and caches them.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace Mono.Linker
{
    public class AssemblyResolver : IAssemblyResolver
    {
        readonly List<string> _directories = new List<string> { ".", "bin" };

        protected IDictionary<string, AssemblyDefinition> AssemblyCache { get; } = new Dictionary<string, AssemblyDefinition>(StringComparer.OrdinalIgnoreCase);

        public bool IgnoreUnresolved { get; set; }

        public void AddSearchDirectory(string directory)
        {
            if (!_directories.Contains(directory))
                _directories.Add(directory);
        }

        public void RemoveSearchDirectory(string directory)
        {
            _directories.Remove(directory);
        }

        public string[] GetSearchDirectories()
        {
            return _directories.ToArray();
        }

        public virtual AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            return Resolve(name, new ReaderParameters { AssemblyResolver = this });
        }

        public virtual AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            if (AssemblyCache.TryGetValue(name.Name, out var cached))
                return cached;
            foreach (var directory in _directories)
            {
                foreach (var extension in new[] { ".dll", ".exe", ".winmd" })
                {
                    var file = Path.Combine(directory, name.Name + extension);
                    if (File.Exists(file))
                        return CacheAssembly(AssemblyDefinition.ReadAssembly(file, parameters));
                }
            }
            throw new AssemblyResolutionException(name);
        }

        public virtual AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
        {
            if (AssemblyCache.TryGetValue(assembly.Name.Name, out var cached))
                return cached;
            AssemblyCache[assembly.Name.Name] = assembly;
            return assembly;
        }

        public void Dispose()
        {
            foreach (var assembly in AssemblyCache.Values)
                assembly.Dispose();
            AssemblyCache.Clear();
        }
    }
}
