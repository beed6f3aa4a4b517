// Stand-in for the workspace Visual Studio keeps of the open solution (VisualStudioWorkspace), for
// the extension's tests: the test fills it with a solution, as Visual Studio fills its own.
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.VisualStudio.LanguageServices;

namespace VisualStudio.StandIn
{
    public sealed class StandInWorkspace : VisualStudioWorkspace
    {
        public StandInWorkspace() : base(MefHostServices.DefaultHost)
        {
        }

        /// <summary>Makes the solution the open one.</summary>
        public void Open(Solution solution) => SetCurrentSolution(solution);
    }
}
