using System;
using System.Collections.Generic;
using System.IO;
using NiceIO;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
    // The link.xml descriptors shipped with the linker: <root>/<profile>/ for every rule set, plus <profile>/<runtime>/
    // and, when the rule set keeps the defaults, <profile>/default/. The root is ALRETRO_DESCRIPTORS_DIR, else `descriptors` beside AlreTro.exe.
    public static class DescriptorDirectoryUtils
    {
        public static NPath RootDirectory =>
            (Environment.GetEnvironmentVariable("ALRETRO_DESCRIPTORS_DIR")
                ?? Path.Combine(Path.GetDirectoryName(typeof(DescriptorDirectoryUtils).Assembly.Location), "descriptors")).ToNPath().MakeAbsolute();

        public static IEnumerable<NPath> DirectoriesFor(RuntimeProfile profile, DotnetRuntime runtime, RuleSet ruleSet)
        {
            var profileDirectory = RootDirectory.Combine(profile.Name);
            var candidates = new List<NPath> { profileDirectory };
            if (runtime != DotnetRuntime.Undefined)
                candidates.Add(profileDirectory.Combine(runtime.ToString().ToLowerInvariant()));
            if (ruleSet.UseDefaultDescriptorDirectory())
                candidates.Add(profileDirectory.Combine("default"));
            return candidates.FindAll(d => Directory.Exists(d));
        }
    }
}
