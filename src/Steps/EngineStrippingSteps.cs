using System;
using System.Linq;
using System.Web.Script.Serialization;
using Mono.Cecil;
using NiceIO;
using AlreTro.EngineStripping;

namespace AlreTro.Steps
{
    // Finds the engine modules (UnityEngine.*Module) of the run once the references are loaded.
    public class InitializeEngineStrippingStep : BaseUnityStep
    {
        readonly AssemblyDefinition _coreModule;

        public InitializeEngineStrippingStep(AssemblyDefinition coreModule)
        {
            _coreModule = coreModule;
        }

        protected override void Process()
        {
            var file = Context.EngineModulesAssetFile;
            if (file == null && Context.EnableEngineModuleStripping)
                throw new EngineModuleStrippingException("Engine module stripping requires --engine-modules-asset-file");
            Context.EngineStripping.Initialize(_coreModule, file == null ? null : ModulesAssetFile.Load(file));
        }
    }

    // Fills the types-in-scenes table behind IsTypeInScene from the editor's data.
    public class EngineStrippingAnnotationStep : BaseUnityStep
    {
        protected override void Process()
        {
            var stripping = Annotations.EngineStripping;
            foreach (var type in stripping.EditorData?.typesInScenes ?? new UnityEditorInternal.EditorToLinkerData.TypeInSceneData[0])
            {
                if (!type.HasManagedTypeInformation() || !type.IsTypeInEngineModule())
                    continue;
                var module = Context.EngineStripping.ResolveByNativeName(type.moduleName);
                if (module != null)
                    stripping.AddTypeInScene(type.AssemblyNameOnly(), type.fullManagedTypeName, module);
            }
        }
    }

    // Writes the kept modules with their reasons, and the native types they need, for the editor.
    public class LinkerToEditorDataGenerationStep : BaseUnityStep
    {
        public const string FileName = "LinkerToEditorData.json";

        protected override void Process()
        {
            if (Context.DisableEngineModuleSupport || !Context.EngineStripping.GetModules().Any())
                return;

            var stripping = Annotations.EngineStripping;
            var data = new
            {
                modules = stripping.MarkedModules().OrderBy(m => m.NativeName, StringComparer.Ordinal).Select(m => new
                {
                    name = m.NativeName,
                    assembly = m.Assembly.Name.Name,
                    reasons = stripping.ReasonsFor(m).Select(r => new { reason = r.Reason.ToString(), source = r.Source })
                }),
                types = stripping.NativeTypes().OrderBy(t => t.FullName, StringComparer.Ordinal).Select(t => new
                {
                    name = t.FullName,
                    assembly = t.Module.Assembly.Name.Name,
                    module = Context.EngineStripping.Resolve(t.Module.Assembly)?.NativeName
                })
            };
            Context.OutputDirectory.ToNPath().Combine(FileName).WriteAllText(new JavaScriptSerializer().Serialize(data));
        }
    }
}
