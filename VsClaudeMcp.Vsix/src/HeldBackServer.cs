/*
 * Plain mutable holder for two strings, Name and Runs, with no logic.
 */
namespace VsClaudeMcp.Vsix
{
    internal sealed class HeldBackServer
    {
        public string Name { get; set; }
        public string Runs { get; set; }
    }
}
