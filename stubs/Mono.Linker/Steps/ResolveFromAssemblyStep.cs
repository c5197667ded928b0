// Stands in for Mono.Linker.Steps.ResolveFromAssemblyStep: loads an assembly and roots all of it, its visible API or its entry point.
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class ResolveFromAssemblyStep : BaseStep
    {
        public enum RootVisibility
        {
            Any,
            PublicAndFamily,
            PublicAndFamilyAndAssembly
        }

        readonly string _file;
        readonly RootVisibility _visibility;
        AssemblyDefinition _assembly;

        public ResolveFromAssemblyStep(string file, RootVisibility visibility = RootVisibility.Any)
        {
            _file = file;
            _visibility = visibility;
        }

        public ResolveFromAssemblyStep(AssemblyDefinition assembly)
        {
            _assembly = assembly;
        }

        protected override void Process()
        {
            var assembly = _assembly ?? Context.Resolve(_file);
            Tracer.Push(assembly);
            try
            {
                // An executable roots its entry point; a library (or a restricted visibility) roots its members.
                var entryPoint = assembly.EntryPoint;
                if (entryPoint != null)
                    Roots.Method(Annotations, entryPoint);
                if (entryPoint == null || _visibility != RootVisibility.Any)
                {
                    foreach (var type in assembly.Modules.SelectMany(m => m.GetTypes()))
                        RootType(type);
                }
            }
            finally
            {
                Tracer.Pop();
            }
        }

        void RootType(TypeDefinition type)
        {
            if (_visibility == RootVisibility.Any)
            {
                Roots.Type(Annotations, type, TypePreserve.All);
                return;
            }
            if (!IsVisible(type))
                return;
            Roots.Type(Annotations, type, TypePreserve.Nothing);
            foreach (var field in type.Fields.Where(f => IsVisible((int)(f.Attributes & FieldAttributes.FieldAccessMask))))
                Annotations.Mark(field);
            foreach (var method in type.Methods.Where(m => IsVisible((int)(m.Attributes & MethodAttributes.MemberAccessMask))))
                Roots.Method(Annotations, method);
            foreach (var property in type.Properties.Where(p => Annotations.IsMarked(p.GetMethod ?? p.SetMethod)))
                Annotations.Mark(property);
            foreach (var @event in type.Events.Where(e => Annotations.IsMarked(e.AddMethod ?? e.RemoveMethod)))
                Annotations.Mark(@event);
        }

        bool IsVisible(TypeDefinition type)
        {
            var v = type.Attributes & TypeAttributes.VisibilityMask;
            var visible = v == TypeAttributes.Public || v == TypeAttributes.NestedPublic || v == TypeAttributes.NestedFamily || v == TypeAttributes.NestedFamORAssem
                || _visibility == RootVisibility.PublicAndFamilyAndAssembly && (v == TypeAttributes.NotPublic || v == TypeAttributes.NestedAssembly || v == TypeAttributes.NestedFamANDAssem);
            return visible && (type.DeclaringType == null || IsVisible(type.DeclaringType));
        }

        // Member access: 2 family-and-assembly, 3 assembly, 4 family, 5 family-or-assembly, 6 public.
        bool IsVisible(int access)
        {
            return access >= 4 || _visibility == RootVisibility.PublicAndFamilyAndAssembly && access >= 2;
        }
    }

    // Marking roots the way the mark step picks them up: marked items, preserved types and force-parsed methods.
    // A rooted type is recorded as preserved (if only with Nothing): the code rewriter leaves such types alone.
    static class Roots
    {
        public static void Type(AnnotationStore annotations, TypeDefinition type, TypePreserve preserve)
        {
            for (var t = type; t != null; t = t.DeclaringType)
                annotations.Mark(t);
            var old = annotations.GetPreserve(type);
            annotations.SetPreserve(type, old == preserve || preserve == TypePreserve.Nothing ? old : old == TypePreserve.Nothing ? preserve : TypePreserve.All);
            if (preserve == TypePreserve.Nothing)
                return;
            if (preserve != TypePreserve.Methods)
            {
                foreach (var field in type.Fields)
                    annotations.Mark(field);
            }
            if (preserve == TypePreserve.Fields)
                return;
            foreach (var method in type.Methods)
                Method(annotations, method);
            if (preserve != TypePreserve.All)
                return;
            foreach (var property in type.Properties)
                annotations.Mark(property);
            foreach (var @event in type.Events)
                annotations.Mark(@event);
        }

        public static void Method(AnnotationStore annotations, MethodDefinition method)
        {
            Type(annotations, method.DeclaringType, TypePreserve.Nothing);
            annotations.Mark(method);
            annotations.SetAction(method, MethodAction.ForceParse);
        }

        // Null when it does not resolve.
        public static TypeDefinition TryResolve(this TypeReference type)
        {
            try
            {
                return type?.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        public static MethodDefinition TryResolve(this MethodReference method)
        {
            try
            {
                return method.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }
    }
}
