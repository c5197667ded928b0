/*
 * Holds per-method state while the method is modified: the method, the link context, the
 * annotations, a body inspector, and the feature that edits are attributed to. Initialize must run
 * before IsEnabled; it keeps only the pipeline features that are enabled for this method and
 * primes the inspector's caches. Through the explicit callbacks interface, the pipeline sets the
 * current step's feature and reports applied changes, which resets the inspector.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Mono.Cecil;
using AlreTro;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
	[DebuggerDisplay("{Method}")]
	public class MethodModificationContext : MethodModificationContext.IPrivateContextCallbacks
	{
		public interface IPrivateContextCallbacks
		{
			void SetCurrentStep(BaseMethodModificationStep step);
			void ChangesApplied();
		}

		public readonly ModificationAnnotations Annotations;
		public readonly MethodDefinition Method;
		public readonly UnityLinkContext Context;
		private readonly BodyInspector _inspector;

		private string _currentFeature;
		private HashSet<Feature> _applicableFeatures;
		
		public MethodModificationContext(UnityLinkContext context, MethodDefinition method, ModificationAnnotations annotations, string currentFeature = null)
		{
			this.Context = context;
			this.Method = method;
			this.Annotations = annotations;
			_inspector = new BodyInspector(this);

			_currentFeature = currentFeature;
			_applicableFeatures = null;
		}
		
		public IBodyInspector Inspector => _inspector;

		public BodyEditor Edit()
			=> new BodyEditor(this, _currentFeature, this);

		void IPrivateContextCallbacks.SetCurrentStep(BaseMethodModificationStep step)
		{
			if (step == null)
			{
				// A null step clears the feature, so later edits are not attributed to the
				// previous step.
				_currentFeature = null;
			}
			else
			{
				_currentFeature = step.AssociatedFeature.ToString();
			}
		}

		void IPrivateContextCallbacks.ChangesApplied()
		{
			// The inspector's caches describe the old body, so they are reset after each applied
			// change.
			_inspector.ResetOnBodyChanged();
		}

		public bool IsEnabled(Feature feature)
		{
			if (_applicableFeatures == null)
			{
				// _applicableFeatures stays null until Initialize assigns it.
				throw new ArgumentException("Initialize must be called in order for this method to work");
			}

			return _applicableFeatures.Contains(feature);
		}

		public void Initialize(List<Feature> featuresInPipeline)
		{
			_applicableFeatures = new HashSet<Feature>();
			var features = Context.Features;
			foreach (var feature in featuresInPipeline)
			{
				if (features.IsEnabledFor(feature, Method))
				{
					_applicableFeatures.Add(feature);
				}
			}
			
			_inspector.InitializeCaches();
		}

		public override string ToString()
		{
			return Method.ToString();
		}
	}
}
