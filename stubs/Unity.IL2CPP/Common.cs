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

    // The Windows Runtime types that stand for .NET types, and back (Microsoft's table of .NET mappings of Windows Runtime types).
    // The WinRT side is looked up in the Windows metadata (Windows.winmd), the .NET side in mscorlib, then System, through the
    // resolver; a type with no counterpart, or whose counterpart is not found, projects to itself.
    public class WindowsRuntimeProjections
    {
        static readonly Dictionary<string, string> ClrNames = new Dictionary<string, string>
        {
            { "Windows.Foundation.Collections.IIterable`1", "System.Collections.Generic.IEnumerable`1" },
            { "Windows.Foundation.Collections.IIterator`1", "System.Collections.Generic.IEnumerator`1" },
            { "Windows.Foundation.Collections.IKeyValuePair`2", "System.Collections.Generic.KeyValuePair`2" },
            { "Windows.Foundation.Collections.IMap`2", "System.Collections.Generic.IDictionary`2" },
            { "Windows.Foundation.Collections.IMapView`2", "System.Collections.Generic.IReadOnlyDictionary`2" },
            { "Windows.Foundation.Collections.IVector`1", "System.Collections.Generic.IList`1" },
            { "Windows.Foundation.Collections.IVectorView`1", "System.Collections.Generic.IReadOnlyList`1" },
            { "Windows.UI.Xaml.Interop.IBindableIterable", "System.Collections.IEnumerable" },
            { "Windows.UI.Xaml.Interop.IBindableVector", "System.Collections.IList" },
            { "Windows.UI.Xaml.Interop.INotifyCollectionChanged", "System.Collections.Specialized.INotifyCollectionChanged" },
            { "Windows.UI.Xaml.Interop.NotifyCollectionChangedAction", "System.Collections.Specialized.NotifyCollectionChangedAction" },
            { "Windows.UI.Xaml.Interop.NotifyCollectionChangedEventArgs", "System.Collections.Specialized.NotifyCollectionChangedEventArgs" },
            { "Windows.UI.Xaml.Interop.NotifyCollectionChangedEventHandler", "System.Collections.Specialized.NotifyCollectionChangedEventHandler" },
            { "Windows.UI.Xaml.Interop.TypeName", "System.Type" },
            { "Windows.UI.Xaml.Data.INotifyPropertyChanged", "System.ComponentModel.INotifyPropertyChanged" },
            { "Windows.UI.Xaml.Data.PropertyChangedEventArgs", "System.ComponentModel.PropertyChangedEventArgs" },
            { "Windows.UI.Xaml.Data.PropertyChangedEventHandler", "System.ComponentModel.PropertyChangedEventHandler" },
            { "Windows.UI.Xaml.Input.ICommand", "System.Windows.Input.ICommand" },
            { "Windows.Foundation.IClosable", "System.IDisposable" },
            { "Windows.Foundation.IReference`1", "System.Nullable`1" },
            { "Windows.Foundation.DateTime", "System.DateTimeOffset" },
            { "Windows.Foundation.TimeSpan", "System.TimeSpan" },
            { "Windows.Foundation.Uri", "System.Uri" },
            { "Windows.Foundation.EventHandler`1", "System.EventHandler`1" },
            { "Windows.Foundation.EventRegistrationToken", "System.Runtime.InteropServices.WindowsRuntime.EventRegistrationToken" },
            { "Windows.Foundation.HResult", "System.Exception" },
            { "Windows.Foundation.Metadata.AttributeUsageAttribute", "System.AttributeUsageAttribute" },
            { "Windows.Foundation.Metadata.AttributeTargets", "System.AttributeTargets" },
        };

        static readonly Dictionary<string, string> WindowsRuntimeNames = ClrNames.ToDictionary(p => p.Value, p => p.Key);

        readonly Mono.Cecil.IAssemblyResolver _assemblyResolver;

        public WindowsRuntimeProjections(Mono.Cecil.IAssemblyResolver assemblyResolver)
        {
            _assemblyResolver = assemblyResolver;
        }

        public TypeDefinition ProjectToWindowsRuntime(TypeDefinition type) =>
            Project(type, WindowsRuntimeNames, new AssemblyNameReference("Windows", new Version()) { IsWindowsRuntime = true });

        public TypeDefinition ProjectToClr(TypeDefinition type) =>
            Project(type, ClrNames, new AssemblyNameReference("mscorlib", new Version()), new AssemblyNameReference("System", new Version()));

        TypeDefinition Project(TypeDefinition type, Dictionary<string, string> names, params AssemblyNameReference[] assemblies)
        {
            if (!names.TryGetValue(type.FullName, out var name))
                return type;
            foreach (var reference in assemblies)
            {
                AssemblyDefinition assembly;
                try
                {
                    assembly = _assemblyResolver.Resolve(reference);
                }
                catch (AssemblyResolutionException)
                {
                    continue;
                }
                var projected = assembly?.MainModule.GetType(name);
                if (projected != null)
                    return projected;
            }
            return type;
        }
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
