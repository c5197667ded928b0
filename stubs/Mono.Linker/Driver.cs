// Stands in for Mono.Linker's Driver: the command-line helpers its subclass uses.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Linker.Steps;

namespace Mono.Linker
{
    public class Driver
    {
        public Driver(string[] args)
        {
        }

        // "Type[@AssemblyNameOrFile]" appends the step ("," works too where the option parser keeps it); "-Target:Type[@...]"
        // inserts it before and "+Target:Type[@...]" after the first step named Target.
        protected static void AddCustomStep(Pipeline pipeline, string spec)
        {
            string target = null;
            var insertBefore = spec.StartsWith("-");
            if (insertBefore || spec.StartsWith("+"))
            {
                var colon = spec.IndexOf(':');
                if (colon < 0)
                    throw new ArgumentException($"Custom step '{spec}' needs the form [+|-]TargetStep:Type[@Assembly]");
                target = spec.Substring(1, colon - 1);
                spec = spec.Substring(colon + 1);
            }

            var separator = spec.IndexOfAny(new[] { ',', '@' });
            var typeName = separator < 0 ? spec.Trim() : spec.Substring(0, separator).Trim();
            var assemblyName = separator < 0 ? null : spec.Substring(separator + 1).Trim();
            var type = assemblyName == null ? Type.GetType(typeName)
                : (File.Exists(assemblyName) ? Assembly.LoadFrom(assemblyName) : Assembly.Load(assemblyName)).GetType(typeName);
            if (type == null)
                throw new ArgumentException($"Custom step type '{typeName}' was not found");
            var step = (IStep)Activator.CreateInstance(type);

            if (target == null)
            {
                pipeline.AppendStep(step);
                return;
            }
            var existing = pipeline.GetSteps().FirstOrDefault(s => IsNamed(s.GetType(), target));
            if (existing == null)
                throw new ArgumentException($"Custom step '{typeName}' refers to the step '{target}', which is not in the pipeline");
            if (insertBefore)
                pipeline.AddStepBefore(existing, step);
            else
                pipeline.AddStepAfter(existing, step);
        }

        // A step matches its own type name and those of its base types (so "MarkStep" finds a subclass of it).
        static bool IsNamed(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                if (type.Name == name || type.FullName == name)
                    return true;
            }
            return false;
        }

        protected static I18nAssemblies ParseI18n(string list)
        {
            var assemblies = I18nAssemblies.None;
            foreach (var name in list.Split(','))
            {
                var value = name.Trim();
                if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (value.Equals("all", StringComparison.OrdinalIgnoreCase))
                    assemblies |= I18nAssemblies.All;
                else if (Enum.TryParse(value, true, out I18nAssemblies one))
                    assemblies |= one;
                else
                    throw new ArgumentException($"Unknown i18n assembly set '{value}'; use none, all, cjk, mideast, other, rare or west");
            }
            return assemblies;
        }
    }
}
