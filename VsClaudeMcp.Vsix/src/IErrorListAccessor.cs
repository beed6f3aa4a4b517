using Microsoft.VisualStudio.Shell.TableControl;

namespace VsClaudeMcp.Vsix
{
    /// <summary>Access to the Error List's table control and its entry changes.</summary>
    internal interface IErrorListAccessor
    {
        /// <summary>
        /// The Error List's WPF table control.
        /// </summary>
        IWpfTableControl TableControl { get; }

        /// <summary>
        /// Receives a change to the table's entries.
        /// </summary>
        void OnEntriesChanged(EntriesChangedEventArgs e);
    }
}
