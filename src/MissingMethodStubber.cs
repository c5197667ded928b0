using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.ILPreProcessor;

namespace AlreTro
{
    // Adds members that the inputs call but that their declaring types lack: bodies throw System.Exception(string).
    public static class MissingMethodStubber
    {
        // `implemented` (the interface as the candidate's type implements it) stands for the declaring type of `interfaceMethod` when given.
        public static bool IsInterfaceImplementation(MethodReference interfaceMethod, MethodDefinition candidate, TypeReference implemented = null)
        {
            implemented = implemented ?? interfaceMethod.DeclaringType;
            if (candidate.Overrides.Any(o => TypeReferenceEqualityComparer.AreEqual(o.DeclaringType, implemented) && o.Name == interfaceMethod.Name
                && MethodReferenceComparer.AreSignaturesEqual(o, interfaceMethod)))
                return true;
            return candidate.IsVirtual && candidate.Name == interfaceMethod.Name && MethodReferenceComparer.AreSignaturesEqual(candidate, Inflate(interfaceMethod, implemented));
        }

        // `method` with the type arguments of `type` put into its signature.
        static MethodReference Inflate(MethodReference method, TypeReference type)
        {
            var resolver = TypeResolver.For(type);
            var inflated = new MethodReference(method.Name, resolver.Resolve(method.ReturnType)) { HasThis = method.HasThis };
            foreach (var parameter in method.Parameters)
                inflated.Parameters.Add(new ParameterDefinition(resolver.Resolve(parameter.ParameterType)));
            foreach (var _ in method.GenericParameters)
                inflated.GenericParameters.Add(new GenericParameter(inflated));
            return inflated;
        }

        // A stub of `missing` in its declaring type: abstract in an interface; elsewhere virtual (so overrides in derived types take it) and throwing.
        public static MethodDefinition AddStub(TypeDefinition type, MethodReference missing, string message)
        {
            MethodAttributes attributes;
            if (missing.Name == ".ctor")
                attributes = MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
            else if (!missing.HasThis)
                attributes = MethodAttributes.Static;
            else if (type.IsInterface)
                attributes = MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.Abstract;
            else
                attributes = MethodAttributes.Virtual | MethodAttributes.NewSlot;

            var stub = AddMethod(type, missing, missing.Name, attributes | MethodAttributes.Public | MethodAttributes.HideBySig, type.GenericParameters.ToArray());
            if (!stub.IsAbstract)
                EmitThrow(stub, message);
            return stub;
        }

        // A private explicit implementation of `interfaceMethod` (a stub) in a type that implements `implemented` without it.
        public static MethodDefinition AddExplicitImplementationStub(TypeDefinition type, TypeReference implemented, MethodDefinition interfaceMethod, string message)
        {
            var arguments = (implemented as GenericInstanceType)?.GenericArguments;
            var stub = AddMethod(type, interfaceMethod, interfaceMethod.DeclaringType.FullName.Replace('/', '.') + "." + interfaceMethod.Name,
                MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.NewSlot, arguments);

            var target = new MethodReference(interfaceMethod.Name, Import(interfaceMethod.ReturnType, stub, null), implemented) { HasThis = true };
            foreach (var parameter in interfaceMethod.Parameters)
                target.Parameters.Add(new ParameterDefinition(Import(parameter.ParameterType, stub, null)));
            foreach (var _ in interfaceMethod.GenericParameters)
                target.GenericParameters.Add(new GenericParameter(target));
            stub.Overrides.Add(target);
            EmitThrow(stub, message);
            return stub;
        }

        static MethodDefinition AddMethod(TypeDefinition type, MethodReference signature, string name, MethodAttributes attributes, IList<TypeReference> typeArguments)
        {
            var stub = new MethodDefinition(name, attributes, type.Module.TypeSystem.Void);
            type.Methods.Add(stub);
            foreach (var genericParameter in signature.GenericParameters)
                stub.GenericParameters.Add(new GenericParameter("T" + stub.GenericParameters.Count, stub));
            stub.ReturnType = Import(signature.ReturnType, stub, typeArguments);
            foreach (var parameter in signature.Parameters)
                stub.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, Import(parameter.ParameterType, stub, typeArguments)));
            return stub;
        }

        static void EmitThrow(MethodDefinition method, string message)
        {
            var module = method.Module;
            var exception = new TypeReference("System", "Exception", module, module.TypeSystem.CoreLibrary);
            var ctor = new MethodReference(".ctor", module.TypeSystem.Void, exception) { HasThis = true };
            ctor.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));

            var il = method.Body.GetILProcessor();
            il.Emit(OpCodes.Ldstr, message);
            il.Emit(OpCodes.Newobj, ctor);
            il.Emit(OpCodes.Throw);
        }

        // Brings a signature type into the stub's module. Type generic parameters become `typeArguments` (kept as they are when null),
        // method ones the stub's own; a type of the stub's own module is used directly rather than referenced.
        static TypeReference Import(TypeReference type, MethodDefinition stub, IList<TypeReference> typeArguments)
        {
            switch (type)
            {
                case GenericParameter parameter:
                    if (parameter.Type == GenericParameterType.Method)
                        return stub.GenericParameters[parameter.Position];
                    return typeArguments == null ? parameter : typeArguments[parameter.Position];
                case ByReferenceType byReference:
                    return new ByReferenceType(Import(byReference.ElementType, stub, typeArguments));
                case PointerType pointer:
                    return new PointerType(Import(pointer.ElementType, stub, typeArguments));
                case ArrayType array:
                    return new ArrayType(Import(array.ElementType, stub, typeArguments), array.Rank);
                case GenericInstanceType instance:
                    var imported = new GenericInstanceType(Import(instance.ElementType, stub, typeArguments));
                    foreach (var argument in instance.GenericArguments)
                        imported.GenericArguments.Add(Import(argument, stub, typeArguments));
                    return imported;
            }

            var definition = type.Resolve();
            return definition?.Module == stub.Module ? definition : stub.Module.ImportReference(definition ?? type);
        }
    }
}
