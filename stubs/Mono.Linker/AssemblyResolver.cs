// Stands in for Mono.Linker's AssemblyResolver: the search directories and the assembly cache that a resolver finds assemblies with.
using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker
{
    public abstract class AssemblyResolver : IAssemblyResolver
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

        public abstract AssemblyDefinition Resolve(AssemblyNameReference name);

        public abstract AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters);

        public abstract AssemblyDefinition CacheAssembly(AssemblyDefinition assembly);

        public void Dispose()
        {
            foreach (var assembly in AssemblyCache.Values)
                assembly.Dispose();
            AssemblyCache.Clear();
        }
    }
}
