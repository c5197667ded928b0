/*
 * Bundles a method body with the analyses run over it: a scan; stack, call, branch and side-effect
 * evaluators; static-constructor analysis; and modification annotations.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
	public interface IBodyInspector
	{
		MethodBody Body { get; }
		BodyScan Scan { get; }
		StackEvaluator StackEvaluator { get; }
		CallEvaluator CallEvaluator { get; }
		BranchEvaluator BranchEvaluator { get; }
		StaticConstructorAnalyzer StaticConstructorAnalyzer { get; }
		SideEffectEvaluator SideEffectEvaluator { get; }
		ModificationAnnotations ModificationAnnotations { get; }
	}
}
