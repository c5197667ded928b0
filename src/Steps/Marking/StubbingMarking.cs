/*
 * Uses a method's stub action to decide whether its body is parsed. Force and unmarked IfNotUsed
 * methods are settled as not parsed, while None and marked IfNotUsed methods return false to
 * defer.
 */
using System;
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
	public class StubbingMarking : BaseMarkStepExtension
	{
		public StubbingMarking(IMarkStepCallbacks callbacks)
			: base(callbacks)
		{
		}

		public override bool ShouldParseMethodBody(MethodDefinition method, out bool value)
		{
			var stubAction = Annotations.GetStubAction(method);
			switch (stubAction)
			{
				case StubAction.IfNotUsed:
					if (!Annotations.IsMarked(method))
					{
						value = false;
						return true;
					}
					goto case StubAction.None;
				case StubAction.None:
					value = false;
					return false;
				case StubAction.Force:
					value = false;
					return true;
				default:
					throw new ArgumentException($"Unhandled {nameof(StubAction)} value of {stubAction}");
			}
		}
	}
}
