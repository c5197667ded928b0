/*
 * Replaces the bodies of methods annotated for stubbing with a body that throws System.Exception
 * carrying a fixed message. An IfNotUsed entry whose method is marked is skipped, as is a swept
 * method or one whose nearest preserved enclosing type preserves All or Methods. The exception
 * constructor reference is looked up once per module and cached, and it is imported when the core
 * library lives in another module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace AlreTro.Steps
{
	class StubifyStep : BaseUnityStep
	{
		/// <summary>
		/// Cache keyed by module; Initialize creates a new one each time Process runs.
		/// </summary>
		private Dictionary<ModuleDefinition, MethodReference> _importedExceptionCtors;

		protected override void Process()
		{
			Initialize();
			ProcessStubbedMethods();
		}

		void Initialize()
		{
			_importedExceptionCtors = new Dictionary<ModuleDefinition, MethodReference>();
		}

		void ProcessStubbedMethods()
		{
			// Stubbed tokens can be any member, and only method definitions are handled here.
			foreach (var entry in Annotations.StubbedTokens.Where(token => token.Key as MethodDefinition != null))
			{
				// An IfNotUsed stub is skipped when the method was marked as used.
				if (Annotations.IsMarked(entry.Key) && entry.Value == StubAction.IfNotUsed)
					continue;

				if (entry.Value != StubAction.None)
				{
					var method = (MethodDefinition)entry.Key;
					if (method.DeclaringType == null) // swept: nothing left to stub
						continue;

					// never remove anything we were asked to preserve
					switch (GetFirstPreservation(method.DeclaringType))
					{
						case TypePreserve.All:
						case TypePreserve.Methods:
							continue;
						default:
							break;
					}
					StubifyMethod(method);
				}
			}
		}

		private void StubifyMethod(MethodDefinition method)
		{
			if (!method.HasBody)
				return;

			// Old instructions, exception handlers, locals and debug scope are removed, so the new
			// three-instruction body is not left next to handlers or variables that belong to the
			// old code.
			method.Body.Instructions.Clear();
			method.Body.ExceptionHandlers.Clear();
			method.Body.Variables.Clear();

			if (method.DebugInformation != null)
			{
				method.DebugInformation.SequencePoints.Clear();
				if (method.DebugInformation.Scope != null)
				{
					method.DebugInformation.Scope.Variables.Clear();
					method.DebugInformation.Scope.Constants.Clear();
					method.DebugInformation.Scope = null;
				}
			}

			var il = method.Body.GetILProcessor();
			// The string is pushed, passed to the one-argument constructor, and the new exception
			// is thrown.
			method.Body.Instructions.Add(il.Create(OpCodes.Ldstr, "Error: called method that was explicitly stubbed by a link xml file"));
			method.Body.Instructions.Add(il.Create(OpCodes.Newobj, GetImportedExceptionCtor(method.DeclaringType)));
			method.Body.Instructions.Add(il.Create(OpCodes.Throw));
		}

		MethodReference GetImportedExceptionCtor(TypeDefinition type)
		{
			if (_importedExceptionCtors.TryGetValue(type.Module, out var importedCtor))
				return importedCtor;

			var coreAssembly = Context.Resolve(type.Module.TypeSystem.CoreLibrary);
			var exceptionType = coreAssembly.MainModule.GetType("System.Exception");

			if (exceptionType == null)
				throw new InvalidOperationException("Unable to resolve System.Exception in " + coreAssembly.Name.Name);

			// The first constructor taking one parameter is used; First throws if none exists.
			var exceptionCtor = exceptionType.Methods.First(m => m.Name == ".ctor" && m.Parameters.Count == 1);
			// Inside the core library's own module the definition is used directly with no import.
			if (exceptionCtor.DeclaringType.Module == type.Module)
			{
				_importedExceptionCtors.Add(type.Module, exceptionCtor);
				return exceptionCtor;
			}

			importedCtor = type.Module.ImportReference(exceptionCtor);
			_importedExceptionCtors.Add(type.Module, importedCtor);
			return importedCtor;
		}

		/// <summary>
		/// Walks outward through declaring types until one has a preservation. For example, nested
		/// type B inside A, where A preserves All, returns All for B.
		/// </summary>
		TypePreserve GetFirstPreservation(TypeDefinition type)
		{
			if (Annotations.IsPreserved(type))
				return Annotations.GetPreserve(type);

			if (type.DeclaringType == null)
				return TypePreserve.Nothing;
			return GetFirstPreservation(type.DeclaringType);
		}
	}
}
