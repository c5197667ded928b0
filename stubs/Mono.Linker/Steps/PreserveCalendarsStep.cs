// Stands in for Mono.Linker.Steps.PreserveCalendarsStep: keeps the corlib calendars the chosen cultures need.
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class PreserveCalendarsStep : BaseStep
    {
        readonly I18nAssemblies _assemblies;

        public PreserveCalendarsStep(I18nAssemblies assemblies)
        {
            _assemblies = assemblies;
        }

        protected override void Process()
        {
            var corlib = Context.GetAssemblies().FirstOrDefault(a => a.Name.Name == "mscorlib");
            if (corlib == null)
                return;
            if ((_assemblies & I18nAssemblies.CJK) != 0)
                Preserve(corlib, "Japanese", "Taiwan", "Korean", "ChineseLunisolar", "JapaneseLunisolar", "KoreanLunisolar", "TaiwanLunisolar");
            if ((_assemblies & I18nAssemblies.MidEast) != 0)
                Preserve(corlib, "Hijri", "UmAlQura", "Hebrew", "Persian");
            if ((_assemblies & I18nAssemblies.Other) != 0)
                Preserve(corlib, "ThaiBuddhist");
        }

        void Preserve(AssemblyDefinition corlib, params string[] calendars)
        {
            foreach (var name in calendars)
            {
                var type = corlib.MainModule.GetType("System.Globalization." + name + "Calendar");
                if (type == null)
                    continue;
                foreach (var ctor in type.Methods.Where(m => m.IsConstructor && !m.IsStatic && !m.HasParameters))
                    Roots.Method(Annotations, ctor);
            }
        }
    }
}
