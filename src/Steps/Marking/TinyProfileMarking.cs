/*
 * Adjusts marking for a small profile. With the debugger enabled it marks a fixed set of core
 * types in full, and it keeps the compiler-generated attribute. It marks String with its
 * instantiation requirements when String.CreateString is processed or when a method body first
 * loads a string literal.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Marking
{
	public class TinyProfileMarking : BaseMarkStepExtension
	{
		/// <summary>
		/// Set once String has been marked because of an ldstr, after which method bodies are no
		/// longer scanned.
		/// </summary>
		bool _foundLdstr = false;

		public TinyProfileMarking(IMarkStepCallbacks callbacks)
			: base(callbacks)
		{
		}

		public override void Initialize()
		{
			if (Context.EnableDebugger)
			{
				//
				// These types need to be marked.
				//
				var objectType = Context.GetAssemblies().First().MainModule.TypeSystem.Object.Resolve();
				foreach (var type in objectType.Module.AllDefinedTypes())
				{
					if (type.Namespace == "System"
						&& (type.Name == "SByte" || type.Name == "Byte"
							|| type.Name == "Int16" || type.Name == "UInt16" || type.Name == "Int32" || type.Name == "UInt32" || type.Name == "Int64" || type.Name == "UInt64"

						|| type.Name == "Array" || type.Name == "Enum" || type.Name == "Type" || type.Name == "Nullable" || type.Name == "RuntimeType" || type.Name == "UInt64")
					  || (type.Namespace == "System.Threading" && (type.Name == "InternalThread" || type.Name == "Thread")
						|| (type.Namespace == "System.Diagnostics" && type.Name == "DebuggerHiddenAttribute"
						|| type.Namespace == "System.Reflection" && type.Name == "MonoAssembly")))
						MarkTypeAndAllMembers(type);
				}
			}
		}

		public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
		{
			// we're going to always just keep System.Runtime.CompilerServices.CompilerGeneratedAttribute since it's
			// required to catch some capture structures and they don't use a user-visible custom attribute
			//
			var type = ca.AttributeType;
			if (type.Namespace == "System.Runtime.CompilerServices" &&
				type.Name == "CompilerGeneratedAttribute")
			{
				value = true;
				return true;
			}

			return base.ShouldMarkCustomAttribute(ca, provider, out value);
		}

		public override void DoAdditionalMethodProcessing(MethodDefinition method)
		{
			var type = method.DeclaringType;

			if (type.IsClass &&
				method.Name == "CreateString" &&
				type.Module.Assembly.Name.Name == "mscorlib" &&
				type.Name == "String" &&
				type.Namespace == "System")
			{
				// Processing CreateString means String instances can be created, so String's
				// instantiation requirements are marked.
				MarkRequirementsForInstantiatedTypes(type);
			}
		}

		public override void DoAdditionalMethodBodyProcessing(MethodBody body)
		{
			// Only need to do this once
			if (_foundLdstr)
			{
				return;
			}

			// A body with any ldstr triggers marking String and its instantiation requirements;
			// bodies without ldstr leave the flag unset, so scanning continues.
			if (body.Instructions.Any(ins => ins.OpCode.Code == Code.Ldstr))
			{
				var stringType = body.Method.Module.TypeSystem.String.Resolve();

				MarkType(stringType);
				MarkRequirementsForInstantiatedTypes(stringType.Resolve());

				_foundLdstr = true;
			}
		}
	}
}
