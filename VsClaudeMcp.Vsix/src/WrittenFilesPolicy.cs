namespace VsClaudeMcp.Vsix
{
    /// <summary>Which written files the policy applies to.</summary>
    internal enum WrittenFilesPolicy
    {
        /// <summary>
        /// Always, solution files only, or never.
        /// </summary>
        Always,
        SolutionOnly,
        Never,
    }
}
