// Stands in for Unity.IL2CPP.Common (and its Ordering): Cecil and collection helpers, resolver interfaces and metadata resolution through forwarders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;

namespace Unity.IL2CPP.Common
{
    public static class CommonExtensions
    {
        public static IEnumerable<TypeDefinition> AllDefinedTypes(this AssemblyDefinition assembly) => assembly.Modules.SelectMany(AllDefinedTypes);

        public static IEnumerable<TypeDefinition> AllDefinedTypes(this ModuleDefinition module) => module.GetTypes();

        public static ReadOnlyHashSet<T> AsReadOnly<T>(this HashSet<T> set) => new ReadOnlyHashSet<T>(set);

        public static ReadOnlyDictionary<TKey, TValue> AsReadOnly<TKey, TValue>(this Dictionary<TKey, TValue> dictionary) => new ReadOnlyDictionary<TKey, TValue>(dictionary);

        public static IEnumerable<KeyValuePair<TKey, TValue>> ItemsSortedByKey<TKey, TValue>(this IDictionary<TKey, TValue> dictionary) =>
            dictionary.OrderBy(kv => kv.Key, DefaultOrder<TKey>.Comparer);

        public static string Indent(this string text, int spaces)
        {
            var pad = new string(' ', spaces);
            return string.Join("\n", text.Split('\n').Select(line => pad + line));
        }

        public static bool FullNameEquals(this TypeReference type, string @namespace, string name) => type.Namespace == @namespace && type.Name == name;

        public static bool IsAttribute(this TypeDefinition type)
        {
            for (var baseType = type.BaseType; baseType != null; baseType = baseType.Resolve()?.BaseType)
            {
                if (baseType.FullNameEquals("System", "Attribute"))
                    return true;
            }
            return false;
        }
    }

    // Comparable keys keep their own order; Cecil objects (not comparable) sort by their full name, which ToString gives
    internal static class DefaultOrder<T>
    {
        public static readonly IComparer<T> Comparer = typeof(IComparable<T>).IsAssignableFrom(typeof(T)) || typeof(IComparable).IsAssignableFrom(typeof(T))
            ? Comparer<T>.Default
            : Comparer<T>.Create((x, y) => string.CompareOrdinal(x?.ToString(), y?.ToString()));
    }

    public class ReadOnlyHashSet<T> : IReadOnlyCollection<T>
    {
        readonly HashSet<T> _set;

        public ReadOnlyHashSet(HashSet<T> set)
        {
            _set = set;
        }

        public int Count => _set.Count;
        public IEnumerator<T> GetEnumerator() => _set.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ConsoleOutput
    {
        // Console.Out is synchronised, and follows Console.SetOut
        public static TextWriter Info => Console.Out;
    }

    public interface IAssemblyResolver : Mono.Cecil.IAssemblyResolver
    {
        IEnumerable<NPath> GetSearchDirectories();
    }

    public interface IAssemblyLoader
    {
        AssemblyDefinition Resolve(IMetadataScope scope);
    }

    // Indexes, by full name, the types that loaded assemblies export (forward) to other assemblies
    public class ExportedTypeResolver
    {
        readonly Dictionary<string, ExportedType> _types = new Dictionary<string, ExportedType>();

        public void AddAssembly(AssemblyDefinition assembly)
        {
            lock (_types)
            {
                foreach (var exported in assembly.Modules.SelectMany(m => m.ExportedTypes))
                    _types[exported.FullName] = exported;
            }
        }

        public ExportedType Find(string fullName)
        {
            lock (_types)
                return _types.TryGetValue(fullName, out var exported) ? exported : null;
        }
    }

    // Cecil's resolution first; a type not found where its reference points is looked up among the indexed forwarders
    public class WindowsRuntimeAwareMetadataResolver : MetadataResolver
    {
        readonly ExportedTypeResolver _exportedTypes;

        public WindowsRuntimeAwareMetadataResolver(Mono.Cecil.IAssemblyResolver assemblyResolver, ExportedTypeResolver exportedTypes)
            : base(assemblyResolver)
        {
            _exportedTypes = exportedTypes;
        }

        public override TypeDefinition Resolve(TypeReference type)
        {
            var resolved = base.Resolve(type);
            if (resolved != null)
                return resolved;

            var fullName = type.GetElementType().FullName;
            var target = _exportedTypes.Find(fullName)?.Scope as AssemblyNameReference;
            var assembly = target == null ? null : AssemblyResolver.Resolve(target);
            return assembly?.Modules.Select(m => m.GetType(fullName)).FirstOrDefault(t => t != null);
        }
    }

    // Without Windows metadata (.winmd) nothing is projected: each type projects to itself
    public class WindowsRuntimeProjections
    {
        public WindowsRuntimeProjections(Mono.Cecil.IAssemblyResolver assemblyResolver)
        {
        }

        public TypeDefinition ProjectToWindowsRuntime(TypeDefinition type) => type;

        public TypeDefinition ProjectToClr(TypeDefinition type) => type;
    }
}

namespace Unity.IL2CPP.Ordering
{
    public static class OrderingExtensions
    {
        public static ReadOnlyCollection<T> ToSortedCollection<T>(this IEnumerable<T> items, IComparer<T> comparer = null)
        {
            var list = items.ToList();
            list.Sort(comparer ?? Common.DefaultOrder<T>.Comparer);
            return list.AsReadOnly();
        }
    }
}

namespace Unity.IL2CPP.Extensions
{
    public static class NestingExtensions
    {
        public static bool IsNestedTypeUnder(this TypeDefinition type, TypeDefinition outer)
        {
            for (var t = type.DeclaringType; t != null; t = t.DeclaringType)
            {
                if (t == outer)
                    return true;
            }
            return false;
        }
    }
}
