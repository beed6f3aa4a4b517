namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Which copy of the server, if any, still has to be written.
    /// </summary>
    internal enum ServerCopyDecision
    {
        /// <summary>No copy on disk: first run, or it was removed.</summary>
        Install,

        /// <summary>An older server: replace it with bundled's.</summary>
        Upgrade,

        /// <summary>Same version, file differs.</summary>
        Refresh,

        /// <summary>Same version, same file: nothing to do.</summary>
        UpToDate,

        /// <summary>
        /// The installed copy is NEWER than the one bundled with this VSIX.
        /// Never downgraded over.
        /// </summary>
        InstalledIsNewer,
    }
}
