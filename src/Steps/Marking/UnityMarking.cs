using System.Linq;
using Mono.Cecil;
using AlreTro.StrippingControls;

namespace AlreTro.Steps.Marking
{
	public class UnityMarking : BaseMarkStepExtension
	{
		public UnityMarking(IMarkStepCallbacks callbacks)
			: base(callbacks)
		{
		}

		public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
		{
			if (Utilities.IsLinkTimeAttribute(ca))
			{
				value = Context.KeepLinkTimeAttributes;
				return true;
			}

			return base.ShouldMarkCustomAttribute(ca, provider, out value);
		}

		public override bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor, out bool value)
		{
			if (AttributeHelpers.IsPreserveAttribute(attribute.AttributeType))
			{
				value = Context.KeepLinkTimeAttributes;
				return true;
			}

			if (AssemblyUtils.IsUnityEngineModuleAttributeType(attribute.AttributeType))
			{
				value = true;
				return true;
			}

			return base.ShouldMarkTopLevelCustomAttribute(attribute, provider, resolvedConstructor, out value);
		}

		public override void DoAdditionalTypeProcessing(TypeDefinition type)
		{
			//
			// We need to keep fields with SerializeField/SerializeReference attribute (instance only).
			// The algorithm is : all fields { is public OR has serialize (reference) attribute } AND no static
			// Since fields are not normally processed unless marked.
			//

			if (MonoBehaviorUtilities.IsUnityObject(Context, type))
			{
				MarkRequirementsForInstantiatedTypes(type);
			}

			ProcessTypeForSerializedFields(type);
		}

		void ProcessTypeForSerializedFields(TypeDefinition type)
		{
			if (!Annotations.IsSerialized(type))
			{
				return;
			}

			MarkDefaultConstructor(type);

			//  Mark all of the instance only fields that have the SerializeField / SerializeReference attribute or are public
			foreach (var field in type.Fields)
			{
				if (!IsFieldSerialized(field))
				{
					continue;
				}

				MarkField(field);
			}
		}

		static bool IsFieldSerialized(FieldDefinition field)
		{
			if (field.IsStatic)
			{
				return false;
			}

			if (field.CustomAttributes.Any(IsSerializationAttribute))
			{
				return true;
			}

			return field.IsPublic;
		}

		static bool IsSerializationAttribute(CustomAttribute attribute)
		{
			return Utilities.IsSerializeField(attribute.AttributeType) ||
				Utilities.IsSerializeReference(attribute.AttributeType);
		}
	}
}
