using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.Diagnostic
{
    public static class SweepStats
    {
        // The signatures link.xml descriptors use: "ReturnType Name(ParamType,ParamType)" and "FieldType name".
        internal static string Signature(MethodDefinition method)
        {
            return $"{method.ReturnType.FullName} {method.Name}({string.Join(",", method.Parameters.Select(p => p.ParameterType.FullName))})";
        }

        internal static string Signature(FieldDefinition field)
        {
            return $"{field.FieldType.FullName} {field.Name}";
        }

        public class ModifiedAssembly
        {
            readonly Dictionary<string, ModifiedType> _types = new Dictionary<string, ModifiedType>();
            readonly HashSet<ModifiedType> _typeRemovals = new HashSet<ModifiedType>();

            public ModifiedAssembly(string assemblyName)
            {
                Name = assemblyName;
            }

            public string Name { get; }
            public ICollection<string> ReferencesRemoved { get; } = new List<string>();
            public ICollection<ModifiedType> TypeRemovals => _typeRemovals;
            public IEnumerable<ModifiedType> ModifiedTypes => _types.Values;
            public ICollection<string> AssemblyCustomAttributeUsages { get; } = new List<string>();
            public ICollection<string> ModuleCustomAttributeUsages { get; } = new List<string>();

            public int TypeRemovalCounterNested { get; private set; }
            public int TypeRemovalCounterInterfaces { get; private set; }
            public int TypeRemovalCounterAbstractClass { get; private set; }
            public int TypeRemovalCounterWithGenerics { get; private set; }
            public int TypeRemovalCounterInterfacesWithGenerics { get; private set; }
            public int TypeRemovalCounterAbstractClassWithGenerics { get; private set; }
            public int TypeRemovalCounterAttributes { get; private set; }
            public int TotalFieldsRemoved { get; private set; }
            public int TotalMethodsRemoved { get; private set; }
            public int TotalInterfaceImplementationRemovalCounter { get; private set; }
            public int TotalCustomAttributeUsagesOnAssemblyRemoved => AssemblyCustomAttributeUsages.Count;
            public int TotalCustomAttributeUsagesOnModuleRemoved => ModuleCustomAttributeUsages.Count;
            public int TotalCustomAttributeUsagesOnTypesRemoved { get; private set; }
            public int TotalCustomAttributeUsageRemovalFromFieldsCounter { get; private set; }
            public int TotalCustomAttributeUsageRemovalFromMethodsCounter { get; private set; }

            public int TotalCustomAttributeUsageRemovalCounter => TotalCustomAttributeUsagesOnAssemblyRemoved + TotalCustomAttributeUsagesOnModuleRemoved
                + TotalCustomAttributeUsagesOnTypesRemoved + TotalCustomAttributeUsageRemovalFromFieldsCounter + TotalCustomAttributeUsageRemovalFromMethodsCounter;

            public void AddRemovedType(TypeDefinition type)
            {
                var modified = For(type);
                if (!_typeRemovals.Add(modified))
                    return;

                modified.Removed = true;
                var generic = type.HasGenericParameters;
                var abstractClass = type.IsAbstract && !type.IsInterface;
                if (type.IsNested)
                    TypeRemovalCounterNested++;
                if (type.IsInterface)
                    TypeRemovalCounterInterfaces++;
                if (abstractClass)
                    TypeRemovalCounterAbstractClass++;
                if (generic)
                    TypeRemovalCounterWithGenerics++;
                if (generic && type.IsInterface)
                    TypeRemovalCounterInterfacesWithGenerics++;
                if (generic && abstractClass)
                    TypeRemovalCounterAbstractClassWithGenerics++;
                if (IsAttribute(type))
                    TypeRemovalCounterAttributes++;
            }

            public void AddRemovedMethod(MethodDefinition method)
            {
                For(method.DeclaringType).Method(method).Removed = true;
                TotalMethodsRemoved++;
            }

            public void AddRemovedField(FieldDefinition field)
            {
                For(field.DeclaringType).Field(field).Removed = true;
                TotalFieldsRemoved++;
            }

            public void AddRemovedInterfaceImplementation(TypeDefinition type, InterfaceImplementation iface)
            {
                For(type).RemovedInterfaceImplementations.Add(iface.InterfaceType.FullName);
                TotalInterfaceImplementationRemovalCounter++;
            }

            public void AddRemovedAssemblyCustomAttributeUsage(CustomAttribute attribute)
            {
                AssemblyCustomAttributeUsages.Add(attribute.AttributeType.FullName);
            }

            public void AddRemovedModuleCustomAttributeUsage(CustomAttribute attribute)
            {
                ModuleCustomAttributeUsages.Add(attribute.AttributeType.FullName);
            }

            public void AddRemovedCustomAttributeUsage(TypeDefinition type, CustomAttribute attribute)
            {
                For(type).RemovedCustomAttributeUsages.Add(attribute.AttributeType.FullName);
                TotalCustomAttributeUsagesOnTypesRemoved++;
            }

            public void AddRemovedCustomAttributeUsage(MethodDefinition method, CustomAttribute attribute)
            {
                For(method.DeclaringType).Method(method).RemovedCustomAttributeUsages.Add(attribute.AttributeType.FullName);
                TotalCustomAttributeUsageRemovalFromMethodsCounter++;
            }

            public void AddRemovedCustomAttributeUsage(FieldDefinition field, CustomAttribute attribute)
            {
                For(field.DeclaringType).Field(field).RemovedCustomAttributeUsages.Add(attribute.AttributeType.FullName);
                TotalCustomAttributeUsageRemovalFromFieldsCounter++;
            }

            ModifiedType For(TypeDefinition type)
            {
                if (!_types.TryGetValue(type.FullName, out var modified))
                    _types[type.FullName] = modified = new ModifiedType(type.FullName);
                return modified;
            }

            static bool IsAttribute(TypeDefinition type)
            {
                try
                {
                    return type.IsAttribute();
                }
                catch (AssemblyResolutionException)
                {
                    return false;
                }
            }
        }

        public class ModifiedType : IComparable<ModifiedType>
        {
            readonly Dictionary<string, ModifiedMember> _fields = new Dictionary<string, ModifiedMember>();
            readonly Dictionary<string, ModifiedMember> _methods = new Dictionary<string, ModifiedMember>();

            public ModifiedType(string fullName)
            {
                FullName = fullName;
            }

            public string FullName { get; }
            public bool Removed { get; internal set; }
            public ICollection<string> RemovedInterfaceImplementations { get; } = new List<string>();
            public ICollection<string> RemovedCustomAttributeUsages { get; } = new List<string>();
            public IEnumerable<ModifiedMember> ModifiedFields => _fields.Values;
            public IEnumerable<ModifiedMember> ModifiedMethods => _methods.Values;

            internal ModifiedMember Field(FieldDefinition field)
            {
                return Member(_fields, Signature(field));
            }

            internal ModifiedMember Method(MethodDefinition method)
            {
                return Member(_methods, Signature(method));
            }

            static ModifiedMember Member(Dictionary<string, ModifiedMember> members, string signature)
            {
                if (!members.TryGetValue(signature, out var member))
                    members[signature] = member = new ModifiedMember(signature);
                return member;
            }

            public int CompareTo(ModifiedType other)
            {
                return string.CompareOrdinal(FullName, other.FullName);
            }

            public override string ToString()
            {
                return FullName;
            }
        }

        public class ModifiedMember
        {
            public ModifiedMember(string shortName)
            {
                ShortName = shortName;
            }

            // The link.xml signature of the member.
            public string ShortName { get; }
            public bool Removed { get; internal set; }
            public ICollection<string> RemovedCustomAttributeUsages { get; } = new List<string>();

            public override string ToString()
            {
                return ShortName;
            }
        }
    }
}
