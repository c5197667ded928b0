using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Stack;
using AlreTro.Modification.Extensions;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace AlreTro.Modification
{
	/// <summary>
	/// Conservative: returns false only for cases known to be free of side effects. Anything
	/// unhandled counts as having them.
	/// </summary>
	public class SideEffectEvaluator
	{
		private readonly IBodyInspector _inspector;
		
		public SideEffectEvaluator(IBodyInspector inspector)
		{
			_inspector = inspector;
		}

		public bool CouldHaveSideEffects(IEnumerable<StackItem> collection)
		{
			if (collection == null)
				throw new ArgumentNullException(nameof(collection));
			return collection.Any(CouldHaveSideEffects);
		}

		public bool CouldHaveSideEffects(StackItem stackItem)
		{
			if (stackItem == null)
				throw new ArgumentNullException(nameof(stackItem));
			// The item's own instruction is checked first. Its loaded inputs are checked only when
			// it has loads.
			if (stackItem.HasInstruction && CouldHaveSideEffects(stackItem.Item))
				return true;
			if (!stackItem.HasLoads)
				return false;
			return CouldHaveSideEffects(stackItem.AllInstructions);
		}

		public bool CouldHaveSideEffects(IEnumerable<Instruction> collection)
		{
			if (collection == null)
				throw new ArgumentNullException(nameof(collection));
			return collection.Any(CouldHaveSideEffects);
		}

		public bool CouldHaveSideEffects(Instruction ins)
		{
			if (ins == null)
				throw new ArgumentNullException(nameof(ins));
			
			// Call instructions whose operand is not a MethodReference fall through to the stack
			// checks below.
			if (ins.CallsAMethod())
			{
				if (ins.Operand is MethodReference method)
				{
					// Whitelisted calls skip even the static constructor check.
					if (IsWhitelisted(method))
						return false;
					
					// We check this first because it's the ONLY side effect we care about currently
					if (_inspector.StaticConstructorAnalyzer.CouldBeFirstToTriggerACctor(ins))
						return true;

					// Are we calling a newobj?  if so, maybe the ctor doesn't have any side-effects
					if (ins.IsNewObj() && IsCtorThatCanBeSafelyRemoved(method))
						return false;
					
					// Assume the other method calls have side effects
					return true;
				}
			}

			// no pops, we don't care
			if (ins.StackPopCount() == 0)
				return false;
			
			// Stack-only operations without side effects
			switch (ins.OpCode.Code)
			{
				// These opcodes are treated as stack-only and free of side effects.
				case Code.Dup:
				case Code.Unbox:
				case Code.Box:
				case Code.Unbox_Any:
					return false;
			}
			
			if (ins.IsLoad())
				return false;
			
			if (ins.IsReturn())
				return false;

			// when in doubt / not handled, return true.
			return true;
		}


		/// <summary>
		/// Recursive. A constructor qualifies if its body is empty, or is exactly ldarg.0, a call
		/// to another qualifying .ctor, then ret. An unresolvable or bodiless constructor anywhere
		/// in the chain fails.
		/// </summary>
		private static bool IsCtorThatCanBeSafelyRemoved(MethodReference ctorReference)
		{
			/*
			 	This is intended to solve the following problem:

				if (--> GameObject.FindWithTag("mainPlayer") <--)
					Debug.Log("MainPlayer found");
					
				The key line marked with '-->' is pretty interesting.  It performs the following operations:
			 		CSharp: Object.FindWithTag("mainPlayer")
			 		IL: newobj instance void UnityEngine.SpriteRenderer::'.ctor'()
			 
				And in the mono/Unity implementations, always evaluates to null
				So why call the constructor at all?  Who knows, to be safe, we perform this call.
				
				All in all, the CLR code for this scenario looks like this:
					public SpriteRenderer() : base()
					{
					}
			 
				and - importantly - does not modify any state, so is safe to remove
				
				We allow only these two instances of instructions:
					ldarg, call
			 */
			
			if (ctorReference == null || ctorReference.Name != ".ctor")
				return false;
			var resolvedCtor = ctorReference.Resolve();
			if (resolvedCtor == null)
				return false;
			if (!resolvedCtor.HasBody)
				return false;
			if (resolvedCtor.EmptyBody())
				return true;
			// Only the three-instruction form is accepted, e.g. ldarg.0; call Base::.ctor(); ret.
			// Extra instructions, such as field stores, are rejected.
			if (resolvedCtor.Body.Instructions.Count != 3)
				return false;

			if (resolvedCtor.Body.Instructions[0].IsLdarg0())
			{
				if (resolvedCtor.Body.Instructions[1].OpCode.Code == Code.Call && resolvedCtor.Body.Instructions[2].IsReturn())
				{
					// is the method call that we're making of the safe sort
					return IsCtorThatCanBeSafelyRemoved(resolvedCtor.Body.Instructions[1].Operand as MethodReference);
				}
			}
			
			return false;
		}

		private static bool IsWhitelisted(MethodReference method)
		{
			// Matches System.Environment.get_OSVersion by name only. The declaring assembly is not
			// checked.
			if (method.Name == "get_OSVersion" && method.DeclaringType.Name == "Environment" && method.DeclaringType.Namespace == "System")
				return true;
			return false;
		}
	}
}
