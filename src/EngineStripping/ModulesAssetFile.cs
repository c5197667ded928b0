using System;
using System.IO;
using System.Web.Script.Serialization;
using NiceIO;

namespace AlreTro.EngineStripping
{
    // The modules asset file, JSON: {"modules":[{"name":"Physics","strippable":true,"dependencies":["Core"]}, ...]}
    public class ModulesAssetFile
    {
        public ModuleAsset[] Modules { get; set; } = new ModuleAsset[0];

        public static ModulesAssetFile Load(NPath path)
        {
            if (!path.Exists())
                throw new FileNotFoundException($"Missing file : {path}");

            return Read(path, () => new JavaScriptSerializer().Deserialize<ModulesAssetFile>(path.ReadAllText()));
        }

        // A file that does not parse stops the run with a message naming it.
        internal static T Read<T>(NPath path, Func<T> read)
        {
            try
            {
                return read();
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is InvalidCastException || e is FormatException)
            {
                throw new EngineModuleStrippingException($"Could not read {path} : {e.Message}", e);
            }
        }
    }

    public class ModuleAsset
    {
        public string Name { get; set; }
        public bool Strippable { get; set; } = true;
        public string[] Dependencies { get; set; } = new string[0];
    }
}
