// Stand-in for UnityEditorInternal.EditorToLinkerData: the JSON the editor writes for the linker (read by EditorDataUtils).
namespace UnityEditorInternal
{
    public class EditorToLinkerData
    {
        public TypeInSceneData[] typesInScenes;

        public class TypeInSceneData
        {
            public string managedAssemblyName;
            public string fullManagedTypeName;
            public string moduleName;
        }
    }
}
