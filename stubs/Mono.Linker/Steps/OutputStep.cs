// Stands in for Mono.Linker.Steps.OutputStep: writes, copies or removes each assembly in the output directory per its action.
using System.IO;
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
            var target = GetOutputPath(assembly);
            if (Path.GetFullPath(source) == Path.GetFullPath(target))
                return;
            File.Copy(source, target, true);
            if (!Context.LinkSymbols)
                return;
            foreach (var symbols in new[] { Path.ChangeExtension(source, ".pdb"), source + ".mdb" })
            {
                if (File.Exists(symbols))
                    File.Copy(symbols, Path.Combine(Context.OutputDirectory, Path.GetFileName(symbols)), true);
            }
        }

        // A deleted assembly must not linger from an earlier run.
        protected virtual void DeleteAssembly(AssemblyDefinition assembly)
        {
            var target = GetOutputPath(assembly);
            if (Path.GetFullPath(assembly.MainModule.FileName) == Path.GetFullPath(target))
                return;
            foreach (var file in new[] { target, Path.ChangeExtension(target, ".pdb"), target + ".mdb" })
            {
                if (File.Exists(file))
                    File.Delete(file);
            }
        }
    }
}
