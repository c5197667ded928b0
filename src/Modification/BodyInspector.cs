/*
 * Groups the analyses of one method body. It creates stack, call, branch, side-effect and
 * static-constructor evaluators, each given this inspector, plus a scan of the body. The scan,
 * call evaluator and static-constructor analyzer keep caches split into invariant and variant
 * parts. InitializeCaches builds both parts, and ResetOnBodyChanged drops and rebuilds only the
 * variant parts after an edit.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    [System.Diagnostics.DebuggerDisplay("{Body.Method}")]
    public class BodyInspector : IBodyInspector, IResetOnBodyChanged
    {
        private readonly MethodModificationContext _methodContext;
        private readonly StackEvaluator _stackEvaluator;
        private readonly CallEvaluator _callEvaluator;
        private readonly BranchEvaluator _branchEvaluator;
        private readonly SideEffectEvaluator _sideEffectEvaluator;
        private readonly StaticConstructorAnalyzer _staticConstructorAnalyzer;

        /// <summary>
        /// Built from the body in the constructor and not replaced afterwards; only its caches are
        /// refreshed.
        /// </summary>
        private BodyScan _scan;

        public BodyInspector(MethodModificationContext methodContext)
        {
            _methodContext = methodContext;
            _scan = new BodyScan(methodContext.Method.Body);
            _stackEvaluator = new StackEvaluator(this);
            _callEvaluator = new CallEvaluator(this, methodContext.Context);
            _branchEvaluator = new BranchEvaluator(this);
            _sideEffectEvaluator = new SideEffectEvaluator(this);
            _staticConstructorAnalyzer = new StaticConstructorAnalyzer(this);
            // Only three of the six helpers are listed; the stack, branch and side-effect
            // evaluators take no part in cache initialization or reset.
            _helpersWithCaches = new List<IContainModificationCaches>();
            _helpersWithCaches.Add(_scan);
            _helpersWithCaches.Add(_callEvaluator);
            _helpersWithCaches.Add(_staticConstructorAnalyzer);
        }

        private readonly List<IContainModificationCaches> _helpersWithCaches;

        /// <summary>
        /// Read through the context on every access instead of being stored.
        /// </summary>
        public MethodBody Body => _methodContext.Method.Body;

        public BodyScan Scan
        {
            // Builds the scan's variant caches on the first read if they are not yet initialized;
            // invariant caches are left to InitializeCaches.
            get
            {
                // initialize variant only, because they're shared
                if (!_scan.Initialized)
                    ((IContainModificationCaches) _scan).InitializeVariantCaches();

                return _scan;
            }
        }

        public StackEvaluator StackEvaluator => _stackEvaluator;

        public CallEvaluator CallEvaluator => _callEvaluator;

        public BranchEvaluator BranchEvaluator => _branchEvaluator;

        public StaticConstructorAnalyzer StaticConstructorAnalyzer => _staticConstructorAnalyzer;

        public SideEffectEvaluator SideEffectEvaluator => _sideEffectEvaluator;

        public ModificationAnnotations ModificationAnnotations => _methodContext.Annotations;

        public void ResetOnBodyChanged()
        {
            // clear variant caches of helpers
            foreach (var helper in _helpersWithCaches)
            {
                // Clearing before re-initializing keeps results computed from the old instruction
                // list from outliving an edit.
                helper.ClearVariantCaches();
                helper.InitializeVariantCaches();
            }
        }

        public void InitializeCaches()
        {
            foreach (var helper in _helpersWithCaches)
            {
                // For each helper, invariant caches are built before variant ones.
                helper.InitializeInvariantCaches();
                helper.InitializeVariantCaches();
            }
        }
    }
}
