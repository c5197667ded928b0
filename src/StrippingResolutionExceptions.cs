/*
 * Exceptions for types that cannot be resolved while stripping. Building each message also logs it
 * at high importance through the link context, so the error reaches the log even if the exception
 * is caught. The base-type variant passes its message to the protected string constructor.
 */
using System;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
	public class StrippingResolutionException : Exception
	{
		private static string FormatMessage(TypeReference type, UnityLinkContext context)
		{
			// Names the type, its assembly's full name and the context's .NET profile.
			var message = $"ERROR: Failed to resolve type {type} in assembly {type.Module.Assembly.FullName} when linking against the `{context.DotnetProfile}` profile";
			context.LogMessage(MessageImportance.High, message);
			return message;
		}

		public StrippingResolutionException(TypeReference type, UnityLinkContext context) : this(FormatMessage(type, context))
		{
		}

		protected StrippingResolutionException(string message) : base(message)
		{
		}
	}

	public class StrippingResolutionBaseTypeException : StrippingResolutionException
	{
		private static string FormatMessage(TypeReference baseType, TypeReference type, UnityLinkContext context)
		{
			// Unlike the base message, this one names the assembly by its simple name plus .dll.
			var message = $"ERROR: Failed to resolve base type {baseType} for type {type} in assembly {type.Module.Assembly.Name.Name}.dll when linking against the {context.DotnetProfile} profile";
			context.LogMessage(MessageImportance.High, message);
			return message;
		}

		public StrippingResolutionBaseTypeException(TypeReference baseType, TypeReference type, UnityLinkContext context) : base(FormatMessage(baseType, type, context))
		{
		}
	}
}
