/*
 * Holds one engine module: its loaded assembly, the assembly references it depends on, whether it
 * may be stripped, and its native name. References are copied into a read-only list when the
 * object is built. ResolvedReferences turns them into other EngineModule objects through the
 * context's stripping resolver, one per enumeration step.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.EngineStripping
{
    public class EngineModule
    {
        private readonly AssemblyDefinition _assembly;
        private readonly ReadOnlyCollection<AssemblyNameReference> _references;
        private readonly bool _strippable;
        private readonly string _nativeName;

        public EngineModule(AssemblyDefinition assembly, IEnumerable<AssemblyNameReference> references, bool strippable, string nativeName)
        {
            _assembly = assembly;
            // A null reference list becomes an empty collection, so ResolvedReferences yields
            // nothing instead of throwing.
            _references = references == null
                ? new ReadOnlyCollection<AssemblyNameReference>(new AssemblyNameReference[0])
                : references.ToList().AsReadOnly();
            _strippable = strippable;
            _nativeName = nativeName;
        }

        public string NativeName
        {
            get { return _nativeName; }
        }

        public AssemblyDefinition Assembly
        {
            get { return _assembly; }
        }

        public ReadOnlyCollection<AssemblyNameReference> AssemblyReferences
        {
            get { return _references; }
        }

        public bool Strippable
        {
            get { return _strippable; }
        }

        /// <summary>
        /// Every reference must map to a module; the first one that doesn't throws
        /// AssemblyResolutionException. As an iterator, this runs only while the result is
        /// enumerated, not when the method is called.
        /// </summary>
        public IEnumerable<EngineModule> ResolvedReferences(UnityLinkContext context)
        {
            foreach (var reference in AssemblyReferences)
            {
                var resolvedModule = context.EngineStripping.Resolve(reference);
                if (resolvedModule == null)
                    throw new AssemblyResolutionException(reference);
                yield return resolvedModule;
            }
        }

        public override string ToString()
        {
            return "EngineModule : " + _assembly.Name.Name;
        }
    }
}
