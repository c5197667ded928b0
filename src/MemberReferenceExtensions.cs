/*
 * Finds the core library assembly for a member's module, using that module's own assembly
 * resolver.
 */
using Mono.Cecil;

namespace AlreTro
{
	static class MemberReferenceExtensions
	{
		/// <summary>
		/// A module scope maps to its assembly's name; any other scope is cast directly, so it must
		/// be an AssemblyNameReference.
		/// </summary>
		static AssemblyNameReference GetReference(IMetadataScope scope)
		{
			var module = scope as ModuleDefinition;
			if (module != null)
				return module.Assembly.Name;

			return (AssemblyNameReference)scope;
		}

		public static AssemblyDefinition ResolveCoreLibrary(this MemberReference member)
		{
			var resolver = member.Module.AssemblyResolver;
			var scope = member.Module.TypeSystem.CoreLibrary;
			var resolved = resolver.Resolve(GetReference(scope));

			// A core library that exports types is not the final one, so the core library named by
			// its own type system is resolved instead.
			if (resolved.MainModule.HasExportedTypes)
				resolved = resolver.Resolve(GetReference(resolved.MainModule.TypeSystem.CoreLibrary));

			return resolved;
		}
	}
}
