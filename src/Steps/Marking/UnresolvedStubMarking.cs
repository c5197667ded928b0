/*
 * Handles references that fail to resolve during marking. An unresolved method has its declaring,
 * parameter and return types marked and is recorded in the context, and methods declared on
 * interfaces or abstract classes are also queued. In the additional processing pass, each marked
 * type that implements the interface or derives from the abstract class has its matching method
 * marked. If any stubbed tokens or unresolved members exist, a one-parameter System.Exception
 * constructor from mscorlib is marked once.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Marking
{
	public class UnresolvedStubMarking : BaseMarkStepExtension
	{
		private bool _exceptionConstructorMarked;
		/// <summary>
		/// Filled by HandleUnresolvedMethod and read only in DoAdditionalProcessing.
		/// </summary>
		private readonly List<MethodReference> _missingInterfaceMethods = new List<MethodReference>();
		private readonly List<MethodReference> _missingAbstractClassMethods = new List<MethodReference>();

		public UnresolvedStubMarking(IMarkStepCallbacks callbacks)
			: base(callbacks)
		{
		}

		public override void DoAdditionalProcessing()
		{
			// The set of marked types is fixed at this point, so types marked by the loops below
			// are not visited.
			var allTypes = Context.GetAssemblies().SelectMany(asm => asm.AllDefinedTypes()).Where(Annotations.IsMarked).ToArray();
			foreach (var missingInterfaceMethod in _missingInterfaceMethods)
			{
				var interfaceDefinition = ResolveTypeDefinition(missingInterfaceMethod.DeclaringType);
				foreach (var type in allTypes)
				{
					// check if the type actually implements this interface, if not no need for the stub
					if (!type.Interfaces.Any(itf => TypeReferenceEqualityComparer.AreEqual(itf.InterfaceType.GetElementType(), interfaceDefinition)))
						continue;

					// Interfaces are compared by element type, so a generic instantiation matches
					// its definition; the first method that implements the missing one is marked
					// unless it is already processed or marked.
					var missingMethodImplementation = type.Methods.FirstOrDefault(m => MissingMethodStubber.IsInterfaceImplementation(missingInterfaceMethod, m));
					if (missingMethodImplementation != null && !Annotations.IsProcessed(missingMethodImplementation) && !Annotations.IsMarked(missingMethodImplementation))
					{
						MarkMethod(missingMethodImplementation);
					}
				}
			}

			foreach (var missingAbstractClassMethod in _missingAbstractClassMethods)
			{
				var abstractClass = ResolveTypeDefinition(missingAbstractClassMethod.DeclaringType);
				foreach (var type in allTypes)
				{
					if (!type.DerivesFrom(abstractClass, false))
						continue;

					// Overrides are matched by name and signature against the missing abstract
					// method.
					var missingMethodImplementation = type.Methods.FirstOrDefault(m => m.Name == missingAbstractClassMethod.Name && MethodReferenceComparer.AreSignaturesEqual(m, missingAbstractClassMethod));
					if (missingMethodImplementation != null && !Annotations.IsProcessed(missingMethodImplementation) && !Annotations.IsMarked(missingMethodImplementation))
					{
						MarkMethod(missingMethodImplementation);
					}
				}
			}

			// The exception constructor is needed whenever anything was stubbed or left
			// unresolved.
			if (Annotations.StubbedTokens.Any() || Context.UnresolvedMethods.Any() || Context.UnresolvedTypes.Any())
				MarkExceptionConstructor();
		}

		public override void HandleUnresolvedType(TypeReference reference)
		{
			AddUnresolvedStubsStep.MarkAssemblyOfType(Context, reference);

			Context.AddUnresolvedType(reference);
		}

		public override void HandleUnresolvedMethod(MethodReference reference)
		{
			var declaringTypeDefinition = ResolveTypeDefinition(reference.DeclaringType);

			// Methods on concrete non-abstract types are not queued; only their types are marked
			// below.
			if (declaringTypeDefinition == null)
				HandleUnresolvedType(reference.DeclaringType); // mark the assembly of this type as well thus trigger the error message later
			else if (declaringTypeDefinition.IsInterface)
				_missingInterfaceMethods.Add(reference);
			else if (declaringTypeDefinition.IsAbstract)
				_missingAbstractClassMethods.Add(reference);

			ProcessUnresolvedMethod(reference);

			Context.AddUnresolvedMethod(reference);
		}

		void ProcessUnresolvedMethod(MethodReference method)
		{
			MarkType(method.DeclaringType);

			foreach (var parameter in method.Parameters)
			{
				MarkType(parameter.ParameterType);
			}

			MarkType(method.ReturnType);
		}

		void MarkExceptionConstructor()
		{
			if (_exceptionConstructorMarked)
				return;
			// The flag is set before searching, so no later call searches again even if nothing
			// was found.
			_exceptionConstructorMarked = true;
			// We need to make sure the constructor of System.Exception that accepts a string
			// is marked, as when this code is inserted into user code it'll need that constructor
			foreach (AssemblyDefinition assembly in Context.GetAssemblies())
			{
				if (assembly.Name.Name != "mscorlib")
					continue;

				foreach (TypeDefinition type in assembly.MainModule.Types)
				{
					if (type.Namespace != "System" || type.Name != "Exception")
						continue;

					foreach (MethodDefinition constructor in type.Methods)
					{
						if (constructor.Name != ".ctor")
							continue;
						// The first constructor of System.Exception with exactly one parameter is
						// marked, and the search ends.
						if (constructor.Parameters.Count != 1)
							continue;

						MarkMethod(constructor);
						return;
					}
				}
			}
		}
	}
}
