/*
 * Scans a method body for calls to reflection APIs on System.Type, TypeDescriptor.GetConverter,
 * Delegate.CreateDelegate and Activator.CreateInstance, and marks the members those calls can
 * reach. MarkThingsUsedViaReflection collects the matching call instructions, evaluates each
 * call's stack to recover its arguments, and passes the result to a handler chosen by API name.
 * Handlers recover the target type from typeof, MakeGenericType or Object.GetType patterns, and
 * recover names, binding flags and parameter-type arrays from constant loads. Every mark goes
 * through ReflectionUsageContext, which records the detected usage and adds the instruction to a
 * set that persists across bodies. A call for which nothing was marked is reported as undetectable
 * when its context is disposed, and ProcessReflectionDependency later answers from the same set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using Unity.IL2CPP.Common;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;
using Mono.Linker;

namespace AlreTro.Steps.Marking
{
	public class ReflectionMarking : BaseMarkStepExtension
	{
		/// <summary>
		/// Pairs a call instruction with the method it calls and the handler that
		/// IsProcessableReflectionCall picked for that method's name.
		/// </summary>
		private class ReflectionCall
		{
			public Instruction Instruction;
			public MethodReference ReflectionMethod;
			public Action<ReflectionUsageContext, DetailedStackItem> Handler;
		}

		/// <summary>
		/// Holds every call instruction for which at least one member was marked. It is filled by
		/// TraceRecordAndMark across all bodies this instance processes and is read by
		/// ProcessReflectionDependency.
		/// </summary>
		private readonly HashSet<Instruction> _recordedInstructions = new HashSet<Instruction>();

		public ReflectionMarking(IMarkStepCallbacks callbacks)
			: base(callbacks)
		{
		}

		/// <summary>
		/// Local copy of the reflection binding flags whose values mirror
		/// System.Reflection.BindingFlags, so an integer constant loaded from IL can be cast and
		/// tested directly; for example, a loaded 20 is Public|Instance.
		/// </summary>
		[Flags]
		private enum BindingFlags
		{
			Default = 0,
			IgnoreCase = 1,
			DeclaredOnly = 2,
			Instance = 4,
			Static = 8,
			Public = 16,
			NonPublic = 32,
			FlattenHierarchy = 64,
			InvokeMethod = 256,
			CreateInstance = 512,
			GetField = 1024,
			SetField = 2048,
			GetProperty = 4096,
			SetProperty = 8192,
			PutDispProperty = 16384,
			PutRefDispProperty = 32768,
			ExactBinding = 65536,
			SuppressChangeType = 131072,
			OptionalParamBinding = 262144,
			IgnoreReturn = 16777216
		}

		private static class BindingFlagsHelpers
		{
			public static bool IsSet(BindingFlags flags, BindingFlags check)
			{
				// True only when every bit of check is present. With flags 20 (Public|Instance),
				// 20 & 16 == 16 gives true for Public, while 20 & 8 == 0 gives false for Static.
				return (flags & check) == check;
			}
		}

		public override void MarkThingsUsedViaReflection(MethodBody body)
		{
			var calls = this.CollectReflectionCalls(body);
			// Returning here skips building a modification context for bodies that contain no
			// recognised reflection call.
			if (calls == null ||
			    calls.Count == 0)
				return;

			// One context is built per body and shared by all of that body's calls; its
			// inspector's stack evaluator is what recovers each call's arguments.
			var modificationContext = new MethodModificationContext(Context, body.Method, new ModificationAnnotations(Context));
			foreach (var call in calls)
			{
				// The using block makes Dispose run on every path, including a null evaluation and
				// early returns in a handler, so each collected call is recorded either as
				// detected or as undetectable.
				using (var reflectionContext = new ReflectionUsageContext(Context, modificationContext.Inspector, call, _recordedInstructions))
				{
					var stackItem = modificationContext.Inspector.StackEvaluator.Evaluate(call.Instruction);
					// The result is stored before the null check, so a failed evaluation is
					// reported at disposal with a null stack item.
					reflectionContext.SetStackEvaluationResult(stackItem);
					if (stackItem == null)
						continue;

					call.Handler(reflectionContext, stackItem);
				}
			}
		}

		/// <summary>
		/// Holds per-call state for a single reflection call and decides at disposal whether the
		/// call counts as detected or undetectable.
		/// </summary>
		private class ReflectionUsageContext : IDisposable
		{
			private readonly UnityLinkContext _context;
			public readonly ReflectionCall ReflectionCall;
			public readonly IBodyInspector Inspector;
			private readonly HashSet<Instruction> _recordedInstructions;

			/// <summary>
			/// Becomes true on the first TraceRecordAndMark call and never goes back to false.
			/// </summary>
			private bool _oneOrMoreMatchesFound;
			private DetailedStackItem _stackItem;

			public ReflectionUsageContext(UnityLinkContext context, IBodyInspector inspector, ReflectionCall reflectionCall, HashSet<Instruction> recordedInstructions)
			{
				Inspector = inspector;
				_context = context;
				ReflectionCall = reflectionCall;
				_recordedInstructions = recordedInstructions;
			}

			public void SetStackEvaluationResult(DetailedStackItem stackItem)
			{
				_stackItem = stackItem;
			}

			/// <summary>
			/// Runs the mark action inside a tracer scope named after the member, then adds the
			/// call instruction to the shared set and reports the member with the stored stack
			/// item. Several members marked for one call are each reported, while the set keeps the
			/// instruction only once.
			/// </summary>
			public void TraceRecordAndMark<T>(T memberToMark, Action mark) where T : IMetadataTokenProvider
			{
				using (_context.Tracer.PushScoped($"Reflection-{memberToMark}"))
				{
					_oneOrMoreMatchesFound = true;
					mark();

					_recordedInstructions.Add(ReflectionCall.Instruction);

					_context.ReflectionTracker.RecordDetectedUsage(Inspector.Body.Method, memberToMark, ReflectionCall.Instruction, _stackItem);
				}
			}

			public void Dispose()
			{
				// A call that marked at least one member has already been reported as detected, so
				// nothing more is recorded for it.
				if (_oneOrMoreMatchesFound)
					return;
				
				_context.ReflectionTracker.RecordUndetectableUsage(Inspector.Body.Method, ReflectionCall.Instruction, _stackItem);
			}
		}

		private List<ReflectionCall> CollectReflectionCalls(MethodBody body)
		{
			// Never returns null; a body with no matching call yields an empty list, which the
			// caller treats as nothing to do.
			var foundRelevantCalls = new List<ReflectionCall>();
			var instructions = body.Instructions;
			for (var i = 0; i < instructions.Count; i++)
			{
				var instruction = instructions[i];
				var callInfo = this.CheckReflectionMethod(instruction);
				if (callInfo != null)
					foundRelevantCalls.Add(callInfo);
			}

			return foundRelevantCalls;
		}

		private ReflectionCall CheckReflectionMethod(Instruction instruction)
		{
			// Only call and callvirt are inspected; other opcodes such as newobj are never treated
			// as reflection calls.
			if (instruction.OpCode != OpCodes.Call && instruction.OpCode != OpCodes.Callvirt)
				return null;

			if (!(instruction.Operand is MethodReference methodReference))
				return null;

			if (!this.IsProcessableReflectionCall(methodReference, out var handler))
				return null;
			
			return new ReflectionCall
			{
				Instruction = instruction,
				ReflectionMethod = methodReference,
				Handler = handler,		
			};
		}

		/// <summary>
		/// Matches on the declaring type's namespace and name and on the method name only, so every
		/// overload of a name gets the same handler. The handlers then tell overloads apart by
		/// parameter count.
		/// </summary>
		private bool IsProcessableReflectionCall(MethodReference method, out Action<ReflectionUsageContext, DetailedStackItem> handler)
		{
			if (method.DeclaringType.Name == "Type" && method.DeclaringType.Namespace == "System")
			{
				switch (method.Name)
				{
					case "IsAssignableFrom": handler = ProcessIsAssignableFrom; return true;

					case "GetConstructor": handler = ProcessGetConstructor; return true;
					case "GetEvent": handler = ProcessGetEvent; return true;
					case "GetField": handler = ProcessGetField; return true;
					case "GetMethod": handler = ProcessGetMethod; return true;
					case "GetProperty": handler = ProcessGetProperty; return true;
					case "GetNestedTypes": handler = ProcessGetNestedTypes; return true;
					
					case "GetEvents": handler = ProcessGetEvents; return true;
					case "GetFields": handler = ProcessGetFields; return true;
					case "GetProperties": handler = ProcessGetProperties; return true;
					case "GetMethods": handler = ProcessGetMethods; return true;
					case "GetConstructors": handler = ProcessGetConstructors; return true;
				}

				
			}
			else if (method.DeclaringType.Name == "TypeDescriptor" && method.DeclaringType.Namespace == "System.ComponentModel")
			{
				switch (method.Name)
				{
					case "GetConverter": handler = ProcessGetTypeConverter; return true;
				}
			}
			else if (method.DeclaringType.Name == "Delegate" && method.DeclaringType.Namespace == "System")
			{
				switch (method.Name)
				{
					case "CreateDelegate": handler = ProcessCreateDelegate; return true;
				}
			}
			else if (method.DeclaringType.Name == "Activator" && method.DeclaringType.Namespace == "System")
			{
				switch (method.Name)
				{
					case "CreateInstance": handler = ProcessCreateInstance; return true;
				}
			}

			// Also reached when the declaring type matches but the method name is not in its
			// switch.
			handler = null;
			return false;
		}

		public override bool ProcessReflectionDependency(MethodBody body, Instruction instruction, out bool value)
		{
			// Answers true with value true only for instructions this instance has marked
			// something for; for any other instruction it returns false with value false.
			if (_recordedInstructions.Contains(instruction))
			{
				value = true;
				return true;
			}

			value = false;
			return false;
		}

		/// <summary>
		/// Shared by GetConstructor, GetEvent, GetField, GetMethod and GetProperty. It reads the
		/// arguments according to the reflection method's parameter count, and turns a filter off
		/// by setting bindingFlagsMatch or parameterTypesMatch to null when the arguments cannot
		/// supply what that filter needs.
		/// </summary>
		private void ProcessReflectionGetter<T>(
			ReflectionUsageContext reflectionContext, DetailedStackItem stackItem,
			Func<TypeDefinition, IEnumerable<T>> getMembers,
			Func<BindingFlags, T, bool> bindingFlagsMatch,
			Func<List<TypeReference>, T, bool> parameterTypesMatch,
			Action<T> markMatch)
			where T : IMemberDefinition
		{
			// The loads are the values the call consumes, in order. Because these are instance
			// methods of System.Type, loads[0] is the receiver and the method's own arguments
			// start at loads[1].
			var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();
			var type = DetermineType(reflectionContext.Inspector, loads[0])?.Resolve();
			if (type == null)
				return;

			string memberName;

			var bindingFlags = BindingFlags.Default;
			var parameterTypes = new List<TypeReference>();

			var reflectionMethod = reflectionContext.ReflectionCall.ReflectionMethod;
			// With four parameters, loads[1] must be a constant flags value and loads[3] the Type
			// array; the member name is fixed to ".ctor".
			if (reflectionMethod.HasParameters && reflectionMethod.Parameters.Count == 4)
			{
				// Decent case: The arguments were specified as part of the GetCtor call,
				//              so all necessary information is there.
				if (!GetBindingFlagsFromLoad(loads[1], out bindingFlags))
					return;

				// The best known item is expected to be the newarr instruction that
				// GetTypesInNewArr walks forward from, up to the call itself.
				var arguments = loads[3].Inspections.BestKnownStackItem;
				if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem) arguments, stackItem, parameterTypes))
					return;

				memberName = ".ctor";
			}
			else if(reflectionMethod.HasParameters && reflectionMethod.Parameters.Count == 3)
			{
				// Wrong case: The argument types were specified as an array of types,
				//             handle now (Constructor) as default case and arguments as type[] later
				if (!GetNameFromLoad(loads[1], out memberName))
					return;
				// An empty name cannot match any member, so the method returns without marking and
				// the call is reported as undetectable at disposal.
				if (string.IsNullOrEmpty(memberName))
					return;

				var arguments = loads[3].Inspections.BestKnownStackItem;
				// When loads[3] is a new array, its element types drive matching and the flags
				// filter is dropped. Otherwise both filters stay active with flags left at
				// Default.
				if (loads[3].HasInstruction && arguments.Item.IsNewArr())
				{
					if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem) arguments, stackItem, parameterTypes))
						return;

					bindingFlagsMatch = null;
				}
			}
			else if (reflectionMethod.HasParameters && reflectionMethod.Parameters.Count == 2)
			{
				// Default case: Normal string name with only one overload
				if (!GetNameFromLoad(loads[1], out memberName))
					return;
				if (string.IsNullOrEmpty(memberName))
					return;
			
				GetBindingFlagsFromLoad(loads[2], out bindingFlags);

				var arguments = loads[2].Inspections.BestKnownStackItem;
				// A new array supplies the parameter types and disables flag matching; any other
				// argument disables parameter-type matching instead.
				if (loads[2].HasInstruction && arguments.Item.IsNewArr())
				{
					if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem) arguments, stackItem, parameterTypes))
						return;
					
					bindingFlagsMatch = null;
				}
				else
					parameterTypesMatch = null;
			}
			else
			{
				// One parameter or none. When loads[1] is not a string constant, it is taken as a
				// Type array, as in GetConstructor(Type[]), and the name becomes ".ctor". Flag
				// matching is always off on this path.
				if (!GetNameFromLoad(loads[1], out memberName))
				{
					// Wrong case: The argument types were specified as an array, handle as Constructor
					var arguments = loads[1].Inspections.BestKnownStackItem;
					if (!loads[1].HasInstruction || !arguments.Item.IsNewArr())
						return;
					
					if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem) arguments, stackItem, parameterTypes))
						return;

					memberName = ".ctor";
				}
				else
					parameterTypesMatch = null;
				
				bindingFlagsMatch = null;
			}

			// The matching itself starts at the receiver type and moves up through its base types.
			MarkMembersInType<T>(reflectionContext, getMembers, bindingFlagsMatch, parameterTypesMatch, markMatch, type, bindingFlags, parameterTypes, memberName);
		}

		private void ProcessGetConstructor(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			ProcessReflectionGetter(
				reflectionContext,
				stackItem,
				t => t.Methods.Where(m => m.IsConstructor),
				(bindingFlags, method) =>
				{
					// Accepts a constructor if any of the four visibility/static pairings agrees
					// with the flags. With flags 20 (Public|Instance) on a public instance
					// constructor, the first check already passes: Public is set and the method is
					// public, and Static is not set and the method is not static.
					if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
					    BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
						return true;
					
					if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
					    BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) != method.IsStatic)
						return true;
					
					if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) != method.IsPublic &&
					    BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
						return true;
					
					if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) != method.IsPublic &&
					    BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) != method.IsStatic)
						return true;

					return false;
				},
				(parameterTypes, method) =>
				{
					// Compares the requested types to the declared parameter types position by
					// position using exact comparison, so a base type or interface in the array
					// does not match a derived parameter type.
					if (parameterTypes.Count != method.Parameters.Count)
						return false;
					
					for (var i = 0; i < parameterTypes.Count; i++)
					{
						if (!TypeReferenceEqualityComparer.AreEqual(parameterTypes[i], method.Parameters[i].ParameterType, TypeComparisonMode.Exact))
							return false;
					}

					return true;
				},
				MarkIndirectlyCalledMethod);
		}

		/// <summary>
		/// Both filters accept everything, so only the event name and the walk up the base types
		/// decide what is marked.
		/// </summary>
		private void ProcessGetEvent(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			ProcessReflectionGetter(
				reflectionContext,
				stackItem,
				t => t.Events,
				(bindingFlags, evt) => true,
				(parameterTypes, evt) => true,
				MarkEvent);
		}

		/// <summary>
		/// Uses the same visibility/static test as methods; fields have no parameters, so the
		/// parameter filter always passes.
		/// </summary>
		private void ProcessGetField(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			ProcessReflectionGetter(
				reflectionContext,
				stackItem,
				t => t.Fields,
				(bindingFlags, field) =>
				{
					if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == field.IsPublic &&
					    BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == field.IsStatic)
						return true;
					
					if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == field.IsPublic &&
					    BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) != field.IsStatic)
						return true;
					
					if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) != field.IsPublic &&
					    BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == field.IsStatic)
						return true;
					
					if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) != field.IsPublic &&
					    BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) != field.IsStatic)
						return true;

					return false;
				},
				(parameterTypes, field) => true,
				MarkField);
		}

		/// <summary>
		/// Candidates include constructors, so name matching is what separates them; a ".ctor" name
		/// from the array-only path matches constructors here as well.
		/// </summary>
		private void ProcessGetMethod(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			ProcessReflectionGetter(
				reflectionContext,
				stackItem,
				t => t.Methods,
				(bindingFlags, method) =>
				{
					if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
					    BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
						return true;
					
					if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
					    BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) != method.IsStatic)
						return true;
					
					if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) != method.IsPublic &&
					    BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
						return true;
					
					if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) != method.IsPublic &&
					    BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) != method.IsStatic)
						return true;

					return false;
				},
				(parameterTypes, method) =>
				{
					if (parameterTypes.Count != method.Parameters.Count)
						return false;
					
					for (var i = 0; i < parameterTypes.Count; i++)
					{
						if (!TypeReferenceEqualityComparer.AreEqual(parameterTypes[i], method.Parameters[i].ParameterType, TypeComparisonMode.Exact))
							return false;
					}

					return true;
				},
				MarkIndirectlyCalledMethod);
		}
		
		/// <summary>
		/// Flags are ignored for properties. The parameter filter compares against indexer
		/// parameters, so an empty type list matches only non-indexed properties whenever that
		/// filter is active.
		/// </summary>
		private void ProcessGetProperty(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			ProcessReflectionGetter(
				reflectionContext,
				stackItem,
				t => t.Properties,
				(bindingFlags, property) => true,
				(parameterTypes, property) =>
				{
					if (parameterTypes.Count != property.Parameters.Count)
						return false;
					
					for (var i = 0; i < parameterTypes.Count; i++)
					{
						if (!TypeReferenceEqualityComparer.AreEqual(parameterTypes[i], property.Parameters[i].ParameterType, TypeComparisonMode.Exact))
							return false;
					}

					return true;
				},
				property =>
				{
					// Each accessor gets its own TraceRecordAndMark call, so the getter and setter
					// are reported as separate detected usages alongside the property.
					MarkProperty(property);

					if (property.GetMethod != null)
					{
						reflectionContext.TraceRecordAndMark(property.GetMethod, () => MarkIndirectlyCalledMethod(property.GetMethod));
					}
					
					if (property.SetMethod != null)
					{
						reflectionContext.TraceRecordAndMark(property.SetMethod, () => MarkIndirectlyCalledMethod(property.SetMethod));
					}
				});
		}

		private void ProcessCreateDelegate(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();
			var reflectionMethod = reflectionContext.ReflectionCall.ReflectionMethod;
			// Only overloads with more than two parameters and no MethodInfo parameter are
			// handled. These take a delegate type, a target and a method name, which come in as
			// loads[0], loads[1] and loads[2] because CreateDelegate is static.
			if (!reflectionMethod.HasParameters || reflectionMethod.Parameters.Count <= 2)
				return;
			
			if (reflectionMethod.Parameters.Any(p => IsReflectionType(p.ParameterType, "MethodInfo")))
				return;

			// With considerLoadType set, the target's type can also come from the declared type of
			// a loaded local or parameter.
			var type = DetermineType(reflectionContext.Inspector, loads[1], true)?.Resolve();
			if (type == null)
				return;
			
			if (!DetermineStringValue(loads[2], out var name))
				return;
			if (string.IsNullOrEmpty(name))
				return;

			// Every method with that name on the resolved type is marked, so all overloads are
			// kept. Base types are not searched.
			foreach (var method in type.Methods)
			{
				if (method.Name == name)
				{
					reflectionContext.TraceRecordAndMark(method, () => MarkIndirectlyCalledMethod(method));
				}
			}
		}
		
		private void ProcessCreateInstance(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			var reflectionMethod = reflectionContext.ReflectionCall.ReflectionMethod;
			// The generic overload takes no parameters; its single generic argument is the type to
			// create, and that type's default constructor is marked with it.
			if (!reflectionMethod.HasParameters)
			{
				// First overload of CreateInstance is a GenericInstanceMethod which doesn't have parameters
				if (reflectionMethod is GenericInstanceMethod genericInstanceMethod && genericInstanceMethod.GenericArguments.Count == 1)
				{
					var typeToMark = genericInstanceMethod.GenericArguments[0]?.Resolve();
					if (typeToMark != null)
					{
						reflectionContext.TraceRecordAndMark(typeToMark, () =>
						{
							MarkType(typeToMark);

							MarkDefaultConstructor(typeToMark);
						});
					}
				
					return;
				}
			}
			
			var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();
			// The single-parameter overload takes the Type as loads[0]. Any other overload returns
			// without marking and ends up reported as undetectable.
			if (reflectionMethod.Parameters.Count == 1)
			{
				var typeToMark = DetermineType(reflectionContext.Inspector, loads[0])?.Resolve();
				if (typeToMark != null)
				{
					reflectionContext.TraceRecordAndMark(typeToMark, () =>
					{
						MarkType(typeToMark);

						MarkDefaultConstructor(typeToMark);
					});
				}
				return;
			}
		}

		/// <summary>
		/// The collection handlers mark only members their isPublic predicate accepts, walking base
		/// types when includeBaseTypes is set.
		/// </summary>
		private void ProcessGetFields(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			ProcessGetMemberCollection(
				reflectionContext,
				stackItem,
				t => t.Fields,
				f => f.IsPublic,
				MarkField,
				includeBaseTypes: true);
		}
		
		private void ProcessGetProperties(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			ProcessGetMemberCollection(
				reflectionContext,
				stackItem,
				t => t.Properties,
				p => (p.GetMethod != null && p.GetMethod.IsPublic) || (p.SetMethod != null && p.SetMethod.IsPublic),
				p =>
				{
					MarkProperty(p);

					if (p.GetMethod != null)
						MarkIndirectlyCalledMethod(p.GetMethod);
					
					if (p.SetMethod != null)
						MarkIndirectlyCalledMethod(p.SetMethod);
				}, 
				includeBaseTypes: true);
		}
		
		private void ProcessGetEvents(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			ProcessGetMemberCollection(
				reflectionContext,
				stackItem,
				t => t.Events,
				m => m.AddMethod != null && m.AddMethod.IsPublic,
				MarkEvent,
				includeBaseTypes: true);
		}
		
		private void ProcessGetConstructors(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			ProcessGetMemberCollection(
				reflectionContext,
				stackItem,
				t => t.Methods.Where(m => m.IsConstructor),
				m => m.IsPublic,
				MarkIndirectlyCalledMethod,
				includeBaseTypes: false);
		}

		private void ProcessGetMethods(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			ProcessGetMemberCollection(
				reflectionContext,
				stackItem,
				t => t.Methods.Where(m => !m.IsConstructor),
				m => m.IsPublic,
				MarkIndirectlyCalledMethod,
				includeBaseTypes: true);
		}
		
		private void ProcessGetNestedTypes(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			ProcessGetMemberCollection(
				reflectionContext,
				stackItem,
				t => t.NestedTypes,
				t => t.IsNestedPublic,
				MarkType,
				includeBaseTypes: false);
		}
		
		/// <summary>
		/// Resolves the receiver type from loads[0]. For an array type, it first marks the matching
		/// members of System.Array taken from the core library. It then marks members on the type
		/// and, when includeBaseTypes is set, on each base type until BaseType is null or fails to
		/// resolve.
		/// </summary>
		private void ProcessGetMemberCollection<T>(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem,
			Func<TypeDefinition, IEnumerable<T>> getMembers, Func<T, bool> isPublic, Action<T> markMember, bool includeBaseTypes)
			where T : IMetadataTokenProvider
		{
			var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();
			
			var type = DetermineType(reflectionContext.Inspector, loads[0]);
			if (type != null && type.IsArray)
			{
				// The core library is resolved from the type's module. When that assembly's main
				// module has exported types, the lookup is repeated through its own core-library
				// reference before System.Array is fetched.
				var core = Context.Resolve(type.Module.TypeSystem.CoreLibrary);
				if (core.MainModule.HasExportedTypes)
					core = Context.Resolve(core.MainModule.TypeSystem.CoreLibrary);
				
				var arrayType = core.MainModule.GetType("System.Array");
				var members = getMembers(arrayType.Resolve());
				foreach (var member in members)
				{
					if (isPublic(member))
						reflectionContext.TraceRecordAndMark(member, () => markMember(member));
				}
			}

			// A generic parameter has no definition to walk, so only the array step above can have
			// marked anything.
			if (type is GenericParameter)
				return;
			
			while (type != null)
			{
				var typeDef = type.Resolve();
				if (typeDef == null)
					return;
				
				var members = getMembers(typeDef);
				foreach (var member in members)
				{
					if (isPublic(member))
						reflectionContext.TraceRecordAndMark(member, () => markMember(member));
				}

				if (!includeBaseTypes)
					return;

				// For a class chain, this normally ends after System.Object, whose BaseType is
				// null.
				type = typeDef.BaseType?.Resolve();
			}
		}
		
		private static bool IsReflectionType(TypeReference type, string expectedName)
		{
			return type.Namespace == "System.Reflection" && type.Name == expectedName;
		}

		private void ProcessGetTypeConverter(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();
			if (loads.Length == 0)
				return;

			// Accepts either obj.GetType() as the argument, using the inferred type of obj, or any
			// type expression DetermineType recognises.
			var first = loads[0].Inspections.BestKnownStackItem;
			TypeReference type = null;
			if (IsCallToMethod(first, "System", "Object", "GetType"))
			{
				type = ((CallStackItem) first).Inspections.ThisType;
			}
			else
			{
				type = DetermineType(reflectionContext.Inspector, loads[0]);
			}
			
			if (type == null)
				return;

			var typeConverterType = ResolveTypeConverterForType(type);
			if (typeConverterType == null)
				return;
			
			// Only the converter's default constructor is marked; if the converter has none,
			// nothing is recorded for this call.
			var defaultCtor = typeConverterType.Methods.FirstOrDefault(MethodDefinitionExtensions.IsDefaultConstructor);
			if (defaultCtor == null)
				return;
			
			reflectionContext.TraceRecordAndMark(defaultCtor, () =>
			{
				MarkIndirectlyCalledMethod(defaultCtor);
			});
		}

		/// <summary>
		/// Maps a fixed set of types in System, System.Collections and System.Globalization to
		/// converter names; any other type, or one that does not resolve, yields null. For example,
		/// System.Int32 maps to System.ComponentModel.Int32Converter.
		/// </summary>
		private TypeDefinition ResolveTypeConverterForType(TypeReference type)
		{
			if (type?.Resolve() == null)
				return null;
			
			string typeConverterName = null;
			if (type.Namespace == "System")
			{
				switch (type.Name)
				{
					case "Boolean":  typeConverterName = "BooleanConverter"; break;
					case "Byte":     typeConverterName = "ByteConverter"; break;
					case "SByte":    typeConverterName = "SByteConverter"; break;
					case "Char":     typeConverterName = "CharConverter"; break;
					case "Double":   typeConverterName = "DoubleConverter"; break;
					case "String":   typeConverterName = "StringConverter"; break;
					case "Int32":    typeConverterName = "Int32Converter"; break;
					case "Int16":    typeConverterName = "Int16Converter"; break;
					case "Int64":    typeConverterName = "Int64Converter"; break;
					case "Single":   typeConverterName = "SingleConverter"; break;
					case "UInt16":   typeConverterName = "UInt16Converter"; break;
					case "UInt32":   typeConverterName = "UInt32Converter"; break;
					case "UInt64":   typeConverterName = "UInt64Converter"; break;
					case "Object":   typeConverterName = "TypeConverter"; break;
					case "Void":     typeConverterName = "TypeConverter"; break;
					case "DateTime": typeConverterName = "DateTimeConverter"; break;
					case "DateTimeOffset": typeConverterName = "DateTimeOffsetConverter"; break;
					case "Decimal":  typeConverterName = "DecimalConverter"; break;
					case "TimeSpan": typeConverterName = "TimeSpanConverter"; break;
					case "Guid":     typeConverterName = "GuidConverter"; break;
					case "Array":    typeConverterName = "ArrayConverter"; break;
					case "Enum":     typeConverterName = "EnumConverter"; break;
				}
			}
			else if (type.Namespace == "System.Collections")
			{
				switch (type.Name)
				{
					case "ICollection":     typeConverterName = "CollectionConverter"; break;
				}
			}
			else if (type.Namespace == "System.Globalization")
			{
				switch (type.Name)
				{
					case "CultureInfo":   typeConverterName = "CultureInfoConverter"; break;
				}
			}

			if (string.IsNullOrEmpty(typeConverterName))
				return null;
			
			// Looks for the converter only in a loaded assembly named "System", and returns null
			// when that assembly is absent.
			var systemAssembly = Context.GetAssemblies().FirstOrDefault(asm => asm.Name.Name == "System");
			return systemAssembly?.MainModule.GetType("System.ComponentModel." + typeConverterName);
		}

		private void ProcessIsAssignableFrom(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
		{
			// loads[0] is the receiver, treated as the interface, and loads[1] is the argument,
			// treated as the implementing type.
			var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();
			var baseInterface = DetermineType(reflectionContext.Inspector, loads[0])?.Resolve();
			var implementationType = DetermineType(reflectionContext.Inspector, loads[1])?.Resolve();
			if (baseInterface == null || implementationType == null)
				return;

			// Checks only interfaces listed directly on the implementing type and marks the first
			// match. Interfaces declared on its base types, and class-to-class assignability, mark
			// nothing.
			foreach (var interfaceImpl in implementationType.Interfaces)
			{
				if (interfaceImpl.InterfaceType.Resolve() == baseInterface)
				{
					reflectionContext.TraceRecordAndMark(interfaceImpl, () =>
					{
						MarkInterfaceImplementation(interfaceImpl);
					});
					return;
				}
			}
		}

		private static bool DetermineStringValue(DetailedStackItem stackItem, out string value)
		{
			// Succeeds only when the best known item is an ldstr instruction; the value is then
			// the literal's operand.
			return DetermineValue(stackItem, Code.Ldstr, out value);
		}

		private static bool DetermineValue<T>(DetailedStackItem stackItem, Code expectedOpCode, out T value)
		{
			return DetermineValue(stackItem, item => item.Item.OpCode.Code == expectedOpCode, out value);
		}
		
		/// <summary>
		/// Fails when there is no instruction, when the filter rejects the best known item, or when
		/// its operand is null. Otherwise the operand is cast to T.
		/// </summary>
		private static bool DetermineValue<T>(DetailedStackItem stackItem, Func<StackItem, bool> filter, out T value)
		{
			if (!stackItem.HasInstruction)
			{
				value = default(T);
				return false;
			}

			var best = stackItem.Inspections.BestKnownStackItem;
			if (!filter(best) || best.Item.Operand == null)
			{
				value = default(T);
				return false;
			}

			value = (T) best.Item.Operand;
			return true;
		}
		
		private static TypeReference DetermineType(IBodyInspector inspector, DetailedStackItem stackItem, bool considerLoadType = false)
		{
			var bestKnown = stackItem.Inspections.BestKnownStackItem;
			// typeof(X) compiles to ldtoken X followed by a call to GetTypeFromHandle, so the
			// token's operand is the type.
			if (IsCallToMethod(bestKnown, "System", "Type", "GetTypeFromHandle"))
			{
				if (bestKnown.HasInstruction)
				{
					if (bestKnown.Loads[0].Item.OpCode.Code == Code.Ldtoken)
					{
						return bestKnown.Loads[0].Item.Operand as TypeReference;
					}
				}
			}
			else if (IsCallToMethod(bestKnown, "System", "Type", "MakeGenericType"))
			{
				if (!bestKnown.HasInstruction)
					return null;

				var toMakeType = ((DetailedStackItem) bestKnown.Loads[0]).Inspections.BestKnownStackItem;
				if (!toMakeType.HasInstruction)
					return null;    
				if (!IsCallToMethod(toMakeType, "System", "Type", "GetTypeFromHandle"))
					return null;
					
				if (toMakeType.Loads[0].Item.OpCode.Code == Code.Ldtoken)
				{
					return toMakeType.Loads[0].Item.Operand as TypeReference;
				}
			}
			else if (IsCallToMethod(bestKnown, "System", "Object", "GetType"))
			{
				if (!bestKnown.HasInstruction)
					return null;

				// Uses the type the inspector inferred for the object that GetType was called on.
				return ((CallStackItem) bestKnown).Inspections.ThisType;
			}
			else if (considerLoadType)
			{
				if (bestKnown is LoadStackItem)
				{
					var value = ((LoadStackItem) bestKnown).Inspections.BestKnownValue;
					
					var variableDefinition = value as VariableDefinition;
					if (variableDefinition != null)
						return variableDefinition.VariableType;
					
					var parameterDefinition = value as ParameterDefinition;
					if (parameterDefinition != null)
						return parameterDefinition.ParameterType;
					
					var typeReference = value as TypeReference;
					if (typeReference != null)
						return typeReference;

					return null;
				}
			}
			
			return null;
		}

		/// <summary>
		/// Compares the namespace, declaring type name and method name; the signature is not
		/// checked.
		/// </summary>
		private static bool IsCallToMethod(StackItem stackItem, string typeNamespace, string typeName, string methodName)
		{
			if (!stackItem.HasInstruction)
				return false;
			
			return IsCallToMethod(stackItem.Item, typeNamespace, typeName, methodName);
		}

		private static bool IsCallToMethod(Instruction instruction, string typeNamespace, string typeName, string methodName)
		{
			if (!instruction.IsCallAny())
				return false;
			
			if (!(instruction.Operand is MethodReference methodRef))
				return false;

			return methodRef.DeclaringType.Namespace == typeNamespace &&
			       methodRef.DeclaringType.Name == typeName &&
			       methodRef.Name == methodName; 
		}

		private static bool GetNameFromLoad(DetailedStackItem nameLoad, out string memberName)
		{
			// Returns false and leaves memberName null when the load is not a string literal.
			if (!DetermineStringValue(nameLoad, out memberName))
				return false;
			
			return true;
		}

		private static bool GetBindingFlagsFromLoad(DetailedStackItem bindingFlagsLoad, out BindingFlags bindingFlags)
		{
			bindingFlags = BindingFlags.Default;

			// Fails when the best known item's operand cannot be read as an int; for example, a
			// loaded 36 becomes Static|NonPublic.
			if (!bindingFlagsLoad.HasInstruction || !bindingFlagsLoad.Inspections.BestKnownStackItem.Item.TryGetOperandAsInt(out var rawValue))
				return false;
			
			bindingFlags = (BindingFlags) rawValue;
			return true;
		}
		
		/// <summary>
		/// Reads the array length from the newarr's load, then evaluates every stelem.ref between
		/// the newarr and the reflection call, taking Loads[2], the stored value, as each element
		/// type. For new[] { typeof(int), typeof(string) }, the size is 2 and the list becomes
		/// Int32, String.
		/// </summary>
		private static bool GetTypesInNewArr(ReflectionUsageContext reflectionContext, DetailedStackItem startStackItem, DetailedStackItem endStackItem, List<TypeReference> typeReferences)
		{
			// Check that the Stelem amounts in the init correspond to the intended new array size
			if (!startStackItem.HasLoads || !startStackItem.Loads[0].Item.TryGetOperandAsInt(out var size))
				return false;

			// The walk stops at the reflection call or at the end of the body, whichever comes
			// first.
			for (var instruction = startStackItem.Item; instruction != null && instruction != endStackItem.Item; instruction = instruction.Next)
			{
				if (instruction.OpCode.Code != Code.Stelem_Ref)
					continue;

				var stelemResult = reflectionContext.Inspector.StackEvaluator.Evaluate(instruction);
				if (stelemResult == null)
					return false;
				
				// An element whose type cannot be determined is still added as null, so it counts
				// toward the size check.
				typeReferences.Add(DetermineType(reflectionContext.Inspector, (DetailedStackItem) stelemResult.Loads[2]));
			}

			// Succeeds only when the number of stores equals the declared length.
			if (typeReferences.Count != size)
				return false;

			return true;
		}
		
		/// <summary>
		/// Starting at type, marks every member with the given name that passes the active filters.
		/// It stops at the first level where anything matched, so a same-named member on a base
		/// type is kept only when the derived levels have none; GetMethod("Foo") on a type that
		/// inherits Foo marks the base's Foo.
		/// </summary>
		private static void MarkMembersInType<T>(ReflectionUsageContext reflectionContext, 
	       Func<TypeDefinition, IEnumerable<T>> getMembers, 
	       Func<BindingFlags, T, bool> bindingFlagsMatch,
	       Func<List<TypeReference>, T, bool> parameterTypesMatch,
	       Action<T> markMatch, 
	       TypeDefinition type, 
	       BindingFlags bindingFlags,
	       List<TypeReference> parameterTypes,
	       string memberName) where T : IMemberDefinition
        {
            while (type != null)
            {
                var markedOnThisType = false;
                foreach (var member in getMembers(type))
                {
                    if (member.Name != memberName)
                        continue;

                    if (bindingFlagsMatch != null && !bindingFlagsMatch(bindingFlags, member))
                        continue;
                    
                    if (parameterTypesMatch != null && !parameterTypesMatch(parameterTypes, member))
                        continue;

                    markedOnThisType = true;
                    reflectionContext.TraceRecordAndMark(member, () =>
                    {
                        markMatch(member);
                    });
                }

                // Members on base types are left unmarked once the current level had a match.
                if (markedOnThisType)
	                break;
	            
                // The walk ends when a type has no base type or the base type fails to resolve.
                type = type.BaseType?.Resolve();
            }
        }
	}
}
