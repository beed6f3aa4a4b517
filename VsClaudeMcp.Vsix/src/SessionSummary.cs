using System;

namespace VsClaudeMcp.Vsix
{
    /// <summary>A past conversation in this folder, as the history list shows it.</summary>
    internal sealed class SessionSummary
    {
        public string SessionId { get; set; }
        /// <summary>The first prompt, shortened; null when the conversation has none.</summary>
        public string FirstPrompt { get; set; }
        public DateTime LastActivityLocal { get; set; }
        public string WorkingDirectory { get; set; }
        /// <summary>Null when the conversation did not record one.</summary>
        public string GitBranch { get; set; }
    }
}
