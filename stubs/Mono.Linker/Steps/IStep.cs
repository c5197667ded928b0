// Stands in for Mono.Linker.Steps.IStep: one step of the link pipeline.
namespace Mono.Linker.Steps
{
    public interface IStep
    {
        void Process(LinkContext context);
    }
}
