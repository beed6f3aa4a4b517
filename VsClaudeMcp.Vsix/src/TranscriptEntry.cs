namespace VsClaudeMcp.Vsix
{
    /// <summary>One row of the conversation as the transcript shows it.</summary>
    internal sealed class TranscriptEntry
    {
        public TranscriptEntry(TranscriptKind kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        public TranscriptKind Kind { get; }
        public string Text { get; }
        /// <summary>What the row expands to: a tool's input or result, a compaction summary.</summary>
        public string Detail { get; set; }
        /// <summary>The full tool name of a ToolUse row.</summary>
        public string ToolName { get; set; }
        /// <summary>A tool result that reported an error.</summary>
        public bool IsFailure { get; set; }
    }
}
