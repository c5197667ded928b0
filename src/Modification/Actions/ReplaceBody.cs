/*
 * Records the replacement of a method's whole body with new instructions. CaptureAction lists the
 * old instructions and exception handlers from the body captured at creation. Apply writes the
 * replacement through the smart IL processor of the method it is given.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal class ReplaceBody : IModificationAction
    {
        /// <summary>
        /// Read only for stats. Apply edits method.Body, so the stats describe the replaced body
        /// only when that same method is passed.
        /// </summary>
        private readonly MethodBody _body;
        private readonly ReplacementInstruction[] _replacementInstructions;

        private ReplaceBody(MethodBody body, ReplacementInstruction[] replacementInstructions)
        {
            _body = body;
            _replacementInstructions = replacementInstructions;
        }

        public string Name { get { return "Replace Body"; } }

        public BaseAppliedAction CaptureAction()
        {
            return new AppliedAction(
                this,
                _body.Instructions.ToStats().ToArray(),
                _replacementInstructions.ToStats().ToArray(),
                _body.ExceptionHandlers.ToStats().ToArray());
        }

        public void Apply(MethodDefinition method)
        {
            method.Body.GetSmartILProcessor().ReplaceBody(_replacementInstructions);
        }

        /// <summary>
        /// The constructor is private, so this factory is the only way to build the action.
        /// </summary>
        public static IModificationAction Create(MethodBody body, ReplacementInstruction[] replacementInstructions)
        {
            return new ReplaceBody(body, replacementInstructions);
        }
    }
}
