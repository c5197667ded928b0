using System.Linq;
using Mono.Linker.Steps;
using NiceIO;

namespace AlreTro.Steps.Resolution
{
    // --include-directory: the directory becomes a search directory and each assembly in it is processed for roots.
    public class ResolveAssemblyDirectoryStep : BaseUnityStep
    {
        readonly NPath _directory;

        public ResolveAssemblyDirectoryStep(NPath directory)
        {
            _directory = directory.MakeAbsolute();
        }

        protected override void Process()
        {
            Context.Resolver.AddSearchDirectory(_directory);
            foreach (var file in _directory.Files("*.dll").Concat(_directory.Files("*.exe")))
                Context.Pipeline.AddRootMarkingStepBeforeLoadReferences(new ResolveFromAssemblyStep(file));
        }
    }
}
