/*
 * Decides whether running a given instruction could be the first thing to trigger a static
 * constructor, caching each answer by instruction. For a call with a known target, the cctors it
 * can trigger are collected from the target's type, its enclosing types and its base types, and
 * the first one is checked against the calling method. If the caller already touches that cctor's
 * type, the call cannot be first. Non-calls and calls whose target cannot be evaluated answer
 * true. InitializeInvariantCaches fills the cache for the whole body up front.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
    public class StaticConstructorAnalyzer : IContainModificationCaches
    {
        private readonly IBodyInspector _inspector;
        /// <summary>
        /// Answers keyed by instruction; nothing here removes entries, since the variant-cache
        /// hooks are empty.
        /// </summary>
        private readonly Dictionary<Instruction, bool> _cache = new Dictionary<Instruction, bool>();

        public StaticConstructorAnalyzer(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        public bool CouldBeFirstToTriggerACctor(KnowableCallInstruction knowableCall)
        {
            if (_cache.TryGetValue(knowableCall.Instruction, out var value))
            {
                return value;
            }

            // Only the first triggerable cctor is examined, because the loop returns on its first
            // pass. The yield order (own type, then enclosing types, then base types) therefore
            // decides which one counts. With no cctor at all the answer is false.
            foreach (var cctor in GetTriggerableCctors(knowableCall.Known))
            {
                if (MethodHasOtherUsesOfCctor(_inspector.Body.Method, knowableCall, cctor))
                {
                    return UpdateCache(knowableCall.Instruction, false);
                }

                // if we had multiple cctors we would want to also look at the other cctors,
                // but right now the flow discards anything it finds a class with multiple for.
                return UpdateCache(knowableCall.Instruction, true);
            }

            return UpdateCache(knowableCall.Instruction, false);
        }

        public bool CouldBeFirstToTriggerACctor(Instruction instruction)
        {
            if (_cache.TryGetValue(instruction, out var value))
            {
                return value;
            }

            // A call whose target cannot be evaluated answers true, as does any instruction that
            // is not a call.
            if (instruction.CallsAMethod())
            {
                var call = _inspector.CallEvaluator.Evaluate(instruction);
                if (call == null)
                {
                    return UpdateCache(instruction, true);
                }

                // The overload above fills the cache for this same instruction.
                return CouldBeFirstToTriggerACctor(call);
            }

            return UpdateCache(instruction, true);
        }

        private bool UpdateCache(Instruction instruction, bool value)
        {
            _cache[instruction] = value;
            return value;
        }

        /// <summary>
        /// True when the caller already references the cctor's type through a parameter type, a
        /// local type or its own type chain. It is also true when an instruction before the call
        /// has a type operand, a member's declaring type or a field type that matches. The scan
        /// stops at the call itself, so later uses don't count.
        /// </summary>
        private static bool MethodHasOtherUsesOfCctor(MethodDefinition callingMethod, KnowableCallInstruction knowableCall, MethodDefinition cctor)
        {
            if (callingMethod.HasParameters)
            {
                foreach (var parameter in callingMethod.Parameters)
                {
                    if (ResolvedTypeMatches(parameter.ParameterType, cctor.DeclaringType))
                    {
                        return true;
                    }
                }
            }

            if (callingMethod.Body.HasVariables)
            {
                foreach (var variable in callingMethod.Body.Variables)
                {
                    if (ResolvedTypeMatches(variable.VariableType, cctor.DeclaringType))
                    {
                        return true;
                    }
                }
            }

            // If we are the same method the cctor is being on we don't need to check for more things
            foreach (var triggerable in GetTriggerableCctors(callingMethod))
            {
                if (ReferenceEquals(triggerable, cctor))
                {
                    return true;
                }
            }

            foreach (var instruction in callingMethod.Body.Instructions)
            {
                if (ReferenceEquals(instruction, knowableCall.Instruction))
                {
                    return false;
                }

                if (instruction.Operand is TypeReference typeReference)
                {
                    if (ResolvedTypeMatches(typeReference, cctor.DeclaringType))
                    {
                        return true;
                    }
                }
                else if (instruction.Operand is MemberReference memberReference)
                {
                    if (ResolvedTypeMatches(memberReference.DeclaringType, cctor.DeclaringType))
                    {
                        return true;
                    }

                    if (instruction.Operand is FieldReference fieldReference && ResolvedTypeMatches(fieldReference.FieldType, cctor.DeclaringType))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A type that fails to resolve never matches, and a match needs the very same
        /// TypeDefinition object.
        /// </summary>
        private static bool ResolvedTypeMatches(TypeReference typeToResolve, TypeDefinition expected)
        {
            var possibleMatch = typeToResolve.Resolve();

            return possibleMatch != null && ReferenceEquals(possibleMatch, expected);
        }

        private static IEnumerable<MethodDefinition> GetTriggerableCctors(MethodDefinition method)
        {
            return GetTriggerableCctors(method.DeclaringType);
        }

        /// <summary>
        /// Lazily yields the type's own cctor, then recursively those of each enclosing type, then
        /// those of each resolvable base type. A nested type's results therefore include its outer
        /// type's bases.
        /// </summary>
        private static IEnumerable<MethodDefinition> GetTriggerableCctors(TypeDefinition type)
        {
            var cctor = type.GetStaticConstructor();
            if (cctor != null)
            {
                yield return cctor;
            }

            if (type.DeclaringType != null)
            {
                foreach (var result in GetTriggerableCctors(type.DeclaringType))
                {
                    yield return result;
                }
            }

            if (type.BaseType != null)
            {
                var resolved = type.BaseType.Resolve();
                if (resolved != null)
                {
                    foreach (var result in GetTriggerableCctors(resolved))
                    {
                        yield return result;
                    }
                }
            }
        }

        void IContainModificationCaches.InitializeInvariantCaches()
        {
            // ToArray forces the lazy Select, so every instruction's answer is computed and cached
            // now.
            _inspector.Body.Instructions.Select(CouldBeFirstToTriggerACctor).ToArray();
        }

        void IContainModificationCaches.InitializeVariantCaches()
        {
        }

        void IContainModificationCaches.ClearVariantCaches()
        {
        }
    }
}
