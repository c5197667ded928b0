/*
 * Reads the editor-to-linker JSON file into an EditorToLinkerData object. It also adds extension
 * predicates that classify each TypeInSceneData entry by whether its managed assembly name,
 * managed type name and module name are set. Load has to run first, because it produces the data
 * that the predicates inspect.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using NiceIO;
using UnityEditorInternal;

namespace AlreTro.EngineStripping
{
    static class EditorDataUtils
    {
        public static EditorToLinkerData Load(NPath path)
        {
            if (!path.Exists())
                throw new FileNotFoundException($"Missing file : {path}");

            var fileContent = path.ReadAllText();

            var serializer = new JavaScriptSerializer();
            // JavaScriptSerializer rejects input longer than MaxJsonLength, so the limit is raised
            // to the file's character count; a 5,000,000-character file sets the limit to
            // 5,000,000.
            if (fileContent.Length > serializer.MaxJsonLength)
                serializer.MaxJsonLength = fileContent.Length;

            return serializer.Deserialize<EditorToLinkerData>(fileContent);
        }

        public static string AssemblyNameOnly(this EditorToLinkerData.TypeInSceneData data)
        {
            // Drops directory and extension, so "UnityEngine.CoreModule.dll" gives
            // "UnityEngine.CoreModule".
            return Path.GetFileNameWithoutExtension(data.managedAssemblyName);
        }

        public static bool IsNativeOnly(this EditorToLinkerData.TypeInSceneData data)
        {
            // Always the opposite of HasManagedTypeInformation: an entry with no managed assembly
            // name exists only on the native side.
            return string.IsNullOrEmpty(data.managedAssemblyName);
        }

        public static bool IsEditorType(this EditorToLinkerData.TypeInSceneData data)
        {
            // The null-or-empty check comes first because calling StartsWith on a null string
            // throws.
            return !string.IsNullOrEmpty(data.fullManagedTypeName) && data.fullManagedTypeName.StartsWith("UnityEditor.");
        }

        public static bool IsNonEngineModule(this EditorToLinkerData.TypeInSceneData data)
        {
            // True when no module name is set; always the opposite of IsTypeInEngineModule.
            return string.IsNullOrEmpty(data.moduleName);
        }

        public static bool IsTypeInEngineModule(this EditorToLinkerData.TypeInSceneData data)
        {
            return !string.IsNullOrEmpty(data.moduleName);
        }

        public static bool HasManagedTypeInformation(this EditorToLinkerData.TypeInSceneData data)
        {
            return !string.IsNullOrEmpty(data.managedAssemblyName);
        }
    }
}
