/*
 * Applies stripping-control attributes while marking. When a type is processed, a
 * required-interface attribute on it marks the matching interface implementation, members carrying
 * a required-member attribute are marked, and any attribute whose own type definition carries a
 * require-attribute-usages attribute is marked. The same usage check runs for each method, field,
 * property and event that is processed. The control attributes themselves are answered as not to
 * be marked.
 */
using System.Linq;
using Mono.Cecil;
using AlreTro.StrippingControls;

namespace AlreTro.Steps.Marking
{
	public class StrippingControlsMarking : BaseMarkStepExtension
	{
		public StrippingControlsMarking(IMarkStepCallbacks callbacks)
			: base(callbacks)
		{
		}

		public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
		{
			// Returning true settles the question with value false, so these three control
			// attributes are not marked; any other attribute returns false and leaves the decision
			// to other logic.
			if (AttributeHelpers.IsRequiredInterface(ca) || AttributeHelpers.IsRequireAttributeUsages(ca) || AttributeHelpers.IsRequiredMember(ca))
			{
				value = false;
				return true;
			}

			value = default;
			return false;
		}

		public override void DoAdditionalEventProcessing(EventDefinition evt)
		{
			ProcessCustomAttributeProviderForRequireAttributeUsages(evt);
		}

		public override void DoAdditionalFieldProcessing(FieldDefinition field)
		{
			ProcessCustomAttributeProviderForRequireAttributeUsages(field);
		}

		public override void DoAdditionalPropertyProcessing(PropertyDefinition property)
		{
			ProcessCustomAttributeProviderForRequireAttributeUsages(property);
		}

		public override void DoAdditionalMethodProcessing(MethodDefinition method)
		{
			ProcessCustomAttributeProviderForRequireAttributeUsages(method);
		}

		public override void DoAdditionalTypeProcessing(TypeDefinition type)
		{
			// Each required-interface attribute on the type is handled separately, so two such
			// attributes require two matching interfaces.
			foreach (var ca in type.CustomAttributes)
			{
				if (AttributeHelpers.IsRequiredInterface(ca))
				{
					ProcessRequiredInterfaceAttribute(type, ca);
				}
			}

			ProcessCustomAttributeProviderForRequireAttributeUsages(type);

			ProcessTypeForRequiredMembers(type);
		}

		void ProcessTypeForRequiredMembers(TypeDefinition type)
		{
			foreach (MethodDefinition method in type.Methods)
			{
				if (IsRequiredMember(method))
					MarkMethod(method);
			}

			foreach (PropertyDefinition property in type.Properties)
			{
				if (IsRequiredMember(property))
					MarkProperty(property);
			}

			foreach (FieldDefinition field in type.Fields)
			{
				if (IsRequiredMember(field))
					MarkField(field);
			}

			foreach (EventDefinition @event in type.Events)
			{
				if (IsRequiredMember(@event))
					MarkEvent(@event);
			}
		}

		void ProcessCustomAttributeProviderForRequireAttributeUsages(ICustomAttributeProvider provider)
		{
			foreach (var ca in provider.CustomAttributes)
			{
				// The check is on the attribute's type definition, not on the member, so an
				// attribute is kept when its own class is annotated.
				if (TypeHasAttributeWithRequireAttributeUsages(ca.AttributeType))
				{
					MarkCustomAttribute(ca);
				}
			}
		}

		bool IsRequiredMember(IMemberDefinition member)
		{
			return member.CustomAttributes.Any(AttributeHelpers.IsRequiredMember);
		}

		bool TypeHasAttributeWithRequireAttributeUsages(TypeReference attributeType)
		{
			var attributeTypeDefinition = attributeType.Resolve();
			// An attribute type that cannot be resolved counts as not requiring usages, so its
			// uses are left unmarked here.
			if (attributeTypeDefinition == null)
				return false;

			return attributeTypeDefinition.CustomAttributes.Any(AttributeHelpers.IsRequireAttributeUsages);
		}

		void ProcessRequiredInterfaceAttribute(TypeDefinition type, CustomAttribute attr)
		{
			// The interface comes from the first constructor argument; if that argument is not a
			// type, the cast gives null and an exception is thrown.
			var interfaceType = attr.ConstructorArguments[0].Value as TypeReference;
			if (interfaceType == null)
			{
				throw new InvalidStrippingControlAttributeException($"Invalid stripping attribute `{attr.AttributeType}` on `{type}`.  Could not determine interface type");
			}


			var interfaceTypeDefinition = interfaceType.Resolve();
			if (interfaceTypeDefinition == null)
			{
				throw new InvalidStrippingControlAttributeException($"Could not resolve required interface type : {interfaceType}");
			}

			// Only interfaces listed directly on this type are searched, compared by resolved
			// definition; the first match is marked and the method returns, and no match throws.
			foreach (var itf in type.Interfaces)
			{
				if (itf.InterfaceType.Resolve() == interfaceTypeDefinition)
				{
					MarkInterfaceImplementation(itf);
					return;
				}
			}

			throw new InvalidStrippingControlAttributeException($"Invalid stripping attribute `{attr.AttributeType}` on `{type}`.  No interface of type `{interfaceType}`");
		}
	}
}
