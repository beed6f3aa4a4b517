namespace VsClaudeMcp.Vsix
{
    /// <summary>The kind of a transcript entry.</summary>
    internal enum TranscriptKind
    {
        /// <summary>
        /// Entries in a transcript, from user and assistant turns to tool traffic and notes.
        /// </summary>
        User,
        Assistant,
        Thinking,
        ToolUse,
        ToolResult,
        Note,
        Error,
        TurnEnd,
        Compaction,
    }
}
