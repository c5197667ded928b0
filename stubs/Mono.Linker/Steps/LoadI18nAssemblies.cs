// Stands in for Mono.Linker.Steps.LoadI18nAssemblies: brings in the I18N encoding assemblies, which corlib loads by name.
using System;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class LoadI18nAssemblies : BaseStep
    {
        readonly I18nAssemblies _assemblies;

        public LoadI18nAssemblies(I18nAssemblies assemblies)
        {
            _assemblies = assemblies;
        }

        protected override void Process()
        {
            // Only a corlib that is output needs them beside it.
            var corlib = Context.GetAssemblies().FirstOrDefault(a => a.Name.Name == "mscorlib");
            if (_assemblies == I18nAssemblies.None || corlib == null || Annotations.GetAction(corlib) == AssemblyAction.Skip)
                return;
            Load("I18N");
            foreach (I18nAssemblies flag in Enum.GetValues(typeof(I18nAssemblies)))
            {
                if (flag != I18nAssemblies.None && flag != I18nAssemblies.All && (_assemblies & flag) != 0)
                    Load("I18N." + flag);
            }
        }

        void Load(string name)
        {
            AssemblyDefinition assembly;
            try
            {
                assembly = Context.Resolve(new AssemblyNameReference(name, new Version()));
            }
            catch (AssemblyResolutionException)
            {
                return;
            }
            if (assembly == null)
                return;
            foreach (var type in assembly.MainModule.GetTypes())
                Roots.Type(Annotations, type, TypePreserve.All);
        }
    }
}
