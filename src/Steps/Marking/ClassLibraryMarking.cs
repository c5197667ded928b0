using System;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Marking
{
    public class ClassLibraryMarking : BaseMarkStepExtension
    {
        const string s_CryptoNamespace = "System.Security.Cryptography";

        private static readonly string[] WebRequestDependencies =
        {
                "System.Net.HttpRequestCreator, System",
                "System.Net.FileWebRequestCreator, System",
                "System.Net.FtpRequestCreator, System",
        };

        public ClassLibraryMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForWebRequest(type);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            DoAdditionalMethodProcessingForCrypto(method);
            DoAdditionalMethodProcessingForUnityTls(method);
            DoAdditionalMethodProcessingForBinaryCompatibility(method);
        }

        void DoAdditionalMethodProcessingForBinaryCompatibility(MethodDefinition method)
        {
            if (method.DeclaringType.Namespace != "System.Xml" || method.DeclaringType.Name != "BinaryCompatibility" || method.Name != ".cctor")
                return;

            var mscorlib = Context.GetAssemblies().SingleOrDefault(a => a.Name.Name == "mscorlib");

            if (mscorlib == null)
                return;

            var binaryCompatibilityType = mscorlib.MainModule.GetType("System.Runtime.Versioning.BinaryCompatibility");

            if (binaryCompatibilityType == null)
                return;

            var property = binaryCompatibilityType.Properties.SingleOrDefault(p => p.Name == "TargetsAtLeast_Desktop_V4_5_2");

            if (property == null)
                return;

            MarkProperty(property);
            MarkMethod(property.GetMethod);
        }

        void DoAdditionalMethodProcessingForUnityTls(MethodDefinition method)
        {
            var type = method.DeclaringType;
            if (!UnityTlsHelpers.IsUnityTlsIsSupportedMethod(method))
                return;

            using (Tracer.PushScoped(method))
            {
                // Ensure Mono.Unity.UnityTlsProvider is kept with all members
                var unityTlsProvider = type.Module.GetType("Mono.Unity.UnityTlsProvider");
                if (unityTlsProvider == null)
                    throw new InvalidOperationException($"Unable to locate `Mono.Unity.UnityTlsProvider` in assembly `{type.Module.Assembly.Name.Name}`");
                MarkTypeAndAllMembers(unityTlsProvider);

                // Ensure ConsumingDotNetTlsProvider.UnityTls.unitytls_interface_struct is kept, with default constructor but no methods
                var unityTlsInterfaceStruct = type.NestedTypes.FirstOrDefault(t => t.Name == "unitytls_interface_struct");
                if (unityTlsInterfaceStruct == null)
                    throw new InvalidOperationException($"Unable to locate `{"unitytls_interface_struct"}` as nested type on `{type}`");
                MarkTypeAndMembers(unityTlsInterfaceStruct, methods: false, fields: false);
                MarkDefaultConstructor(unityTlsInterfaceStruct);
            }
        }

        void DoAdditionalMethodProcessingForCrypto(MethodDefinition method)
        {
            if (method.DeclaringType.Namespace != s_CryptoNamespace || method.DeclaringType.Name != "CryptoConfig" || method.Name != "CreateFromName")
                return;

            using (Tracer.PushScoped(method))
            {
                // This is where CreateFromName is used with string literals in System.Security.Cryptography
                // We could chase down string literal loads on line before any call to CreateFromName
                // But there also other calls within System.Security.Cryptography that need to be chased down
                // So for now, just including all the types

                MarkCryptoType(typeof(System.Security.Cryptography.DSACryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureDeformatter));
                MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureFormatter));
                MarkCryptoType("DSASignatureDescription");

                MarkCryptoType(typeof(System.Security.Cryptography.DESCryptoServiceProvider));

                MarkCryptoType(typeof(System.Security.Cryptography.HMACMD5));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACRIPEMD160));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA1));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA256));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA384));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA512));

                MarkCryptoType(typeof(System.Security.Cryptography.MACTripleDES));

                MarkCryptoType(typeof(System.Security.Cryptography.MD5CryptoServiceProvider));

                MarkCryptoType(typeof(System.Security.Cryptography.RC2CryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RijndaelManaged));
                MarkCryptoType(typeof(System.Security.Cryptography.RIPEMD160Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.RNGCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RSACryptoServiceProvider));

                MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureDeformatter));
                MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureFormatter));
                MarkCryptoType("RSAPKCS1SHA1SignatureDescription");

                MarkCryptoType(typeof(System.Security.Cryptography.SHA1CryptoServiceProvider));

                MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA384Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA512Managed));

                MarkCryptoType(typeof(System.Security.Cryptography.TripleDESCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.AesManaged));
                MarkCryptoType(typeof(System.Security.Cryptography.AesCryptoServiceProvider));
            }
        }

        void MarkCryptoType(string typeName)
        {
            // From https://docs.microsoft.com/en-us/dotnet/framework/configure-apps/file-schema/wcf/generalsecuritysection
            // We could also try and do something more to statically evaluate CreateFromName calls
            // but not a priority for now.
            var referencedType = FindCryptoTypeInAssembly(typeName, "mscorlib");
            if (referencedType == null)
                referencedType = FindCryptoTypeInAssembly(typeName, "System.Core");

            if (referencedType == null)
                return;

            MarkType(referencedType);
            MarkDefaultConstructor(referencedType);
        }

        TypeDefinition FindCryptoTypeInAssembly(string typeName, string assemblyName)
        {
            var assembly = Context.GetAssemblies().SingleOrDefault(a => a.Name.Name == assemblyName);
            if (assembly == null)
                return null;

            // Use legacy namespace
            return assembly.MainModule.GetType(s_CryptoNamespace, typeName);
        }

        void MarkCryptoType(Type type)
        {
            if (type.Namespace != s_CryptoNamespace)
                throw new Exception("Unexpected security type: " + type);
            MarkCryptoType(type.Name);
        }

        void DoAdditionalTypeProcessingForWebRequest(TypeDefinition type)
        {
            // In .NET 4.0, System.Net.WebRequest contains a LOT of unwanted dependencies in the form of concrete
            // WebRequest classes + their dependency.
            // The WebRequest class creates those dependencies in its static constructor.  Since we can't automatically
            // infer what dependencies we actually need because of a lack of static analysis, we have to manually patch
            // this aspect.   We add a workaround to at least predefine the requests that the trimmer will find in its
            // references and will keep.  That means the only extra dependency we may still pull in unwantedly depends on
            // what assemblies we're linking against (which may define more than one WebRequest subclass).
            //
            // This will *incorrectly* keep an extra dependency such as HttpWebRequest in the following scenarios:
            //
            //    1. You're using System.dll from .NET 4.0, and:
            //    2. You're not using WebRequest or HttpWebRequest in your build, and:
            //    3. Any other assembly that's part of the build uses System.Net.HttpRequestCreator
            if (!type.FullNameEquals("System.Net", "WebRequest"))
                return;

            // Double check that we're in System.
            if (type.Module.Assembly.Name.Name != "System")
                return;

            // Also double check we're not given a stripped WebRequest.
            if (type.Methods.SingleOrDefault(m => m.IsConstructor && m.IsStatic) == null)
                return;

            // Mark every WebRequest type thats referenced by the BCL
            // without this, HttpRequestCreator would be the only webrequest present in the code
            var webRequestCreatorTypes = WebRequestDependencies.Select(t => Context.GetType(t)).Where(typeDefinition => typeDefinition != null);
            foreach (var creatorType in webRequestCreatorTypes)
            {
                MarkType(creatorType);
                MarkMethods(creatorType);
            }
        }
    }
}
