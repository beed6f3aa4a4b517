namespace VsClaudeMcp.Vsix
{
    /// <summary>What writing the guidance did to its file.</summary>
    internal enum GuidanceOutcome
    {
        /// <summary>
        /// The outcomes of writing guidance to its file.
        /// </summary>
        Created,
        Appended,
        Replaced,
        Unchanged,
        OrphanMarker,
    }
}
