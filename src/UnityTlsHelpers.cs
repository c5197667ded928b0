/*
 * Holds the type-name constants and a method check used to find the TLS provider pieces in the
 * class library.
 */
using Mono.Cecil;

namespace AlreTro
{
    // Defines constants we use in determining if/when to enable unity tls
    internal static class UnityTlsHelpers
    {
        public const string UnityTlsProviderFullTypeName = "Mono.Unity.UnityTlsProvider";
        public const string UnityTlsInterfaceStructTypeName = "unitytls_interface_struct";

        /// <summary>
        /// True only when all four parts match exactly: assembly System, namespace Mono.Unity, type
        /// UnityTls and the IsSupported property getter.
        /// </summary>
        public static bool IsUnityTlsIsSupportedMethod(MethodDefinition method)
        {
            var declaringType = method.DeclaringType;
            return declaringType.Module.Assembly.Name.Name == "System"
                && declaringType.Namespace == "Mono.Unity"
                && declaringType.Name == "UnityTls"
                && method.Name == "get_IsSupported";
        }
    }
}
