using AlreTro.EngineStripping;
using AlreTro.EngineStripping.Reporting;

namespace AlreTro.Steps.Rooting
{
    // Keeps from the start the modules that must stay; EngineStrippingMarking adds those that marked code uses.
    public class ResolveForEngineModuleStrippingEnabledStep : BaseUnityStep
    {
        protected override void Process()
        {
            var path = Context.EditorDataFile;
            if (path == null)
                throw new EngineModuleStrippingException("Engine module stripping requires --editor-data-file");
            var stripping = Annotations.EngineStripping;
            stripping.EditorData = ModulesAssetFile.Read(path, () => EditorDataUtils.Load(path));

            foreach (var module in Context.EngineStripping.GetModules())
            {
                if (stripping.IsForceExcludedModule(module))
                    continue;
                if (!module.Strippable)
                    stripping.Mark(module, DependencyReason.NonstrippableModule, null);
                var flag = EngineStrippingAnnotations.FlagFor(module);
                if (flag != null && Context.EngineStrippingFlags.Contains(flag.Value))
                    stripping.Mark(module, DependencyReason.EditorSetting, flag.ToString());
            }

            foreach (var type in stripping.EditorData?.typesInScenes ?? new UnityEditorInternal.EditorToLinkerData.TypeInSceneData[0])
            {
                if (type.IsEditorType() || !type.IsTypeInEngineModule())
                    continue;
                var module = Context.EngineStripping.ResolveByNativeName(type.moduleName);
                if (module != null && !stripping.IsForceExcludedModule(module))
                    stripping.Mark(module, DependencyReason.InScene, type.fullManagedTypeName);
            }
        }
    }

    // Without stripping every module is kept, with its [RequiredByNativeCode] members.
    public class ResolveForEngineModuleStrippingDisabledStep : BaseUnityStep
    {
        protected override void Process()
        {
            foreach (var module in Context.EngineStripping.GetModules())
                Annotations.EngineStripping.Mark(module, DependencyReason.EditorSetting, "engine module stripping disabled");
        }
    }
}
