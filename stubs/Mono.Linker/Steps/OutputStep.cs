// Stands in for Mono.Linker.Steps.OutputStep: writes, copies or removes each assembly in the output directory per its action.
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class OutputStep : BaseStep
    {
        protected override void Process()
        {
            Directory.CreateDirectory(Context.OutputDirectory);
            foreach (var assembly in Context.GetAssemblies())
                OutputAssembly(assembly);
        }

        protected virtual void OutputAssembly(AssemblyDefinition assembly)
        {
            switch (Annotations.GetAction(assembly))
            {
                case AssemblyAction.Link:
                case AssemblyAction.Save:
                    WriteAssembly(assembly);
                    break;
                case AssemblyAction.Copy:
                case AssemblyAction.CopyUsed:
                    CopyAssembly(assembly);
                    break;
                case AssemblyAction.Delete:
                    DeleteAssembly(assembly);
                    break;
            }
        }

        protected string GetOutputPath(AssemblyDefinition assembly)
        {
            var module = assembly.MainModule;
            var name = module.FileName != null ? Path.GetFileName(module.FileName) : assembly.Name.Name + (module.Kind == ModuleKind.Dll ? ".dll" : ".exe");
            return Path.Combine(Context.OutputDirectory, name);
        }

        protected virtual void WriteAssembly(AssemblyDefinition assembly)
        {
            assembly.Write(GetOutputPath(assembly), new WriterParameters
            {
                WriteSymbols = Context.LinkSymbols && assembly.MainModule.HasSymbols,
                DeterministicMvid = Context.DeterministicOutput
            });
        }

        protected virtual void CopyAssembly(AssemblyDefinition assembly)
        {
            var source = assembly.MainModule.FileName;
            if (Path.GetFullPath(source) == Path.GetFullPath(GetOutputPath(assembly)))
                return;
            foreach (var file in WithSymbols(source).Take(Context.LinkSymbols ? 3 : 1).Where(File.Exists))
                File.Copy(file, Path.Combine(Context.OutputDirectory, Path.GetFileName(file)), true);
        }

        // A deleted assembly must not linger from an earlier run.
        protected virtual void DeleteAssembly(AssemblyDefinition assembly)
        {
            var target = GetOutputPath(assembly);
            if (Path.GetFullPath(assembly.MainModule.FileName) != Path.GetFullPath(target))
            {
                foreach (var file in WithSymbols(target).Where(File.Exists))
                    File.Delete(file);
            }
        }

        static string[] WithSymbols(string path)
        {
            return new[] { path, Path.ChangeExtension(path, ".pdb"), path + ".mdb" };
        }
    }
}
