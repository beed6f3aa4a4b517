/*
 * Carries session details and selectable session options as plain property bags, with the
 * fast-mode state and its disabled reason appearing in both types.
 */
namespace VsClaudeMcp.Vsix;

using System.Collections.Generic;

internal sealed class SessionInfo
{
    public string Model { get; set; }
    public string PermissionMode { get; set; }
    public string SessionId { get; set; }
    public int ToolCount { get; set; }
    public string WorkingDirectory { get; set; }
    public string OutputStyle { get; set; }
    public bool HasFastMode { get; set; }
    public string FastModeState { get; set; }
    public string FastModeDisabledReason { get; set; }
}

internal sealed class SessionOptions
{
    /// <summary>
    /// Both lists are get-only and created with the object, so callers fill them in place and never
    /// see null.
    /// </summary>
    public List<AgentOption> Agents { get; } = new List<AgentOption>();
    public List<string> OutputStyles { get; } = new List<string>();
    public string OutputStyle { get; set; }
    public string FastModeState { get; set; }
    public string FastModeDisabledReason { get; set; }
}
