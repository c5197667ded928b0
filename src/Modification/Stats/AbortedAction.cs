/*
 * Records one modification action whose edit was aborted, together with the body, feature and
 * exception involved, and renders it as indented log text.
 */
using System;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    /// <summary>
    /// This includes the features that did the work, which actions where done, and the edit actually generated.
    /// </summary>
    internal class AbortedAction
    {
        public readonly MethodBody Body;
        public readonly IModificationAction Action;
        public readonly string AssociatedFeature;
        public readonly BaseAppliedAction AbortedApply;
        public readonly AbortedEditException Exception;

        /// <summary>
        /// Only action and abortedApply are null-checked; FormatForLogging also reads Body.Method
        /// when includeMethodName is true.
        /// </summary>
        public AbortedAction(MethodBody body, IModificationAction action, string feature, BaseAppliedAction abortedApply, AbortedEditException exception)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            if (abortedApply == null)
            {
                throw new ArgumentNullException(nameof(abortedApply));
            }

            Body = body;
            Action = action;
            AssociatedFeature = feature;
            AbortedApply = abortedApply;
            Exception = exception;
        }

        /// <summary>
        /// Writes the optional method header unindented, then the feature and action names at
        /// indent 2. The aborted apply appends its details at that same indent.
        /// </summary>
        public string FormatForLogging(bool includeMethodName = true)
        {
            var builder = new StringBuilder();
            if (includeMethodName)
            {
                builder.AppendLine($"Aborted Edit Of : {Body.Method.FullName}");
            }

            builder.AppendLine($"Feature : {AssociatedFeature}".Indent(2));
            builder.AppendLine($"Action : {Action.Name}".Indent(2));

            AbortedApply.AppendForLogging(builder, 2);

            return builder.ToString();
        }
    }
}
