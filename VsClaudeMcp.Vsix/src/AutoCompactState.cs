namespace VsClaudeMcp.Vsix
{
    /// <summary>Where the CLI will compact the conversation on its own, as it reported it.</summary>
    internal sealed class AutoCompactState
    {
        public long Window { get; set; }
        public long Threshold { get; set; }
        /// <summary>False when auto-compaction is switched off: the threshold is then only advisory.</summary>
        public bool Enforced { get; set; }
        /// <summary>Where the setting came from, when the CLI says.</summary>
        public string Source { get; set; }
    }
}
