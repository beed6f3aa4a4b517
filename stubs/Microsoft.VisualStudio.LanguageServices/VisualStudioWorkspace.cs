// Stand-in for Visual Studio's own Microsoft.VisualStudio.LanguageServices assembly (no registry
// serves it). Visual Studio's workspace is a Roslyn Workspace that the IDE fills with the open
// solution; the extension uses only the Workspace members (CurrentSolution, TryApplyChanges).
// A test derives from it and fills it, as Visual Studio fills its own.
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Host;

namespace Microsoft.VisualStudio.LanguageServices
{
    public abstract class VisualStudioWorkspace : Workspace
    {
        protected VisualStudioWorkspace(HostServices hostServices)
            : base(hostServices, WorkspaceKind.Host)
        {
        }
    }
}
