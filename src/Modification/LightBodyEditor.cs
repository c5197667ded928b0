/*
 * Wrappers for editing one method body. EditMethod builds a fresh context and annotations for the
 * method and feature, passes its BodyEditor to a callback that queues edits, and then applies
 * them. ReplaceBody uses the same path to queue a whole-body replacement.
 */
using System;
using Mono.Cecil;
using AlreTro;
using AlreTro.Steps.Modification;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace AlreTro.Modification
{
	public static class LightBodyEditor
	{
		public static void ReplaceBody(UnityLinkContext context, MethodDefinition method, string feature, params ReplacementInstruction[] replacementSequence)
		{
			EditMethod(context, method, feature, (modContext, pendingEdits) =>
			{
				pendingEdits.ReplaceBody(replacementSequence);
			});
		}

		public static void EditMethod(UnityLinkContext context, MethodDefinition method, string feature, Action<MethodModificationContext, BodyEditor> queueEdits)
		{
			var modContext = new MethodModificationContext(context, method, new ModificationAnnotations(context), feature);
			using (var pendingEdits = modContext.Edit())
			{
			    queueEdits(modContext, pendingEdits);
			    // Apply runs inside the using block, so the editor is disposed even when queueing
			    // or applying throws.
			    pendingEdits.Apply();
			}
		}
	}
}
