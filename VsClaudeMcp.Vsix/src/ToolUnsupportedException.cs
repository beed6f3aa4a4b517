using System;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Thrown by a tool for a call it cannot serve in process. The bridge answers Unsupported and
    /// the MCP server serves that one call through its own script.
    /// </summary>
    internal sealed class ToolUnsupportedException : Exception
    {
        public ToolUnsupportedException(string message) : base(message)
        {
        }
    }
}
