/*
 * Treats an assembly as a test assembly when its main module references nunit.framework or
 * UnityEngine.TestRunner by simple name.
 */
using System.Linq;
using Mono.Cecil;

namespace AlreTro
{
	static class TestUtilities
	{
		public static bool IsTestAssembly(AssemblyDefinition assembly)
		{
			return assembly.MainModule.AssemblyReferences.Any(asm => asm.Name == "nunit.framework" || asm.Name == "UnityEngine.TestRunner");
		}
	}
}
