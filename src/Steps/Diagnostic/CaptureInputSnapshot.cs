/*
 * Copies every input of the link run into the cleared snapshot input directory. For each assembly
 * it copies the assembly file and writes out, as text, each embedded .xml resource that
 * annotations list for removal. It then copies the link XML files, renaming them on name clashes,
 * the engine modules and editor data files when set, and each link XML file from the descriptor
 * directory at its relative path.
 */
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Diagnostic
{
    public class CaptureInputSnapshot : BaseUnityStep
    {
        public const string DirectoryName = "input";

        protected override void Process()
        {
            var inputDestinationDirectory = Context.SnapshotRunInputDirectory.DeleteContents();

            foreach (var assembly in Context.GetAssemblies())
            {
                DiagnosticUtilities.FindAndCopyAssemblyFileTo(assembly, inputDestinationDirectory);

                // A null list means nothing is to be removed from this assembly, so no resources
                // are dumped for it.
                var embeddedXmlFiles = Annotations.GetResourcesToRemove(assembly);
                if (embeddedXmlFiles == null)
                    continue;

                foreach (var embeddedXmlFile in embeddedXmlFiles)
                {
                    // Only resource names ending in .xml are dumped; other resources listed for
                    // removal are ignored.
                    if (embeddedXmlFile.ToNPath().ExtensionWithDot != ".xml")
                        continue;

                    // First throws if the main module has no resource with that exact name.
                    var resource = assembly.MainModule.Resources.First(r => r.Name == embeddedXmlFile);
                    // Prefixing the assembly name keeps same-named resources from different
                    // assemblies apart, e.g. "Foo-EmbeddedResource-ILLink.Descriptors.xml".
                    var resourceOutputPath = inputDestinationDirectory.Combine(assembly.Name.Name + "-EmbeddedResource-" + embeddedXmlFile);

                    DumpResource((EmbeddedResource)resource, resourceOutputPath);
                }
            }

            if (LinkerOptions.IncludeLinkXml != null)
            {
                foreach (var linkXmlFile in LinkerOptions.IncludeLinkXml.Distinct())
                {
                    var filenameIndex = 1;
                    var destination = inputDestinationDirectory.Combine(linkXmlFile.FileName);
                    // On a name clash a counter is inserted before the extension: "link.xml"
                    // exists, so "link1.xml" is tried, then "link2.xml", until a free name is
                    // found.
                    while (destination.FileExists())
                    {
                        destination = inputDestinationDirectory.Combine($"{linkXmlFile.FileNameWithoutExtension}{filenameIndex}{linkXmlFile.ExtensionWithDot}");
                        filenameIndex++;
                    }

                    linkXmlFile.Copy(destination);
                }
            }

            if (LinkerOptions.EngineModulesAssetFile != null)
                LinkerOptions.EngineModulesAssetFile.Copy(inputDestinationDirectory.Combine(LinkerOptions.EngineModulesAssetFile.FileName));
            if (LinkerOptions.EditorDataFile != null)
                LinkerOptions.EditorDataFile.Copy(inputDestinationDirectory.Combine(LinkerOptions.EditorDataFile.FileName));

            foreach (var descriptorLinkXmlFile in Context.GetLinkXmlFilesFromDescriptorDirectory())
            {
                // Relative paths keep the descriptor directory's subfolder layout inside the
                // snapshot.
                descriptorLinkXmlFile.Copy(inputDestinationDirectory.Combine(descriptorLinkXmlFile.RelativeTo(DescriptorDirectoryUtils.RootDirectory)));
            }
        }

        /// <summary>
        /// Reads the whole resource stream as text and writes it out in one call; the using block
        /// disposes the reader.
        /// </summary>
        static void DumpResource(EmbeddedResource resource, NPath outputPath)
        {
            using (var resourceReader = new System.IO.StreamReader(resource.GetResourceStream()))
            {
                outputPath.WriteAllText(resourceReader.ReadToEnd());
            }
        }
    }
}
