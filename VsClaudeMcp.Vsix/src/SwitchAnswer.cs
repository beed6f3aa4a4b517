namespace VsClaudeMcp.Vsix
{
    /// <summary>The session's answer to a model or permission-mode switch.</summary>
    internal sealed class SwitchAnswer
    {
        /// <summary>True for set_model, false for set_permission_mode.</summary>
        public bool IsModel { get; set; }
        /// <summary>The model or mode that was asked for.</summary>
        public string Value { get; set; }
        /// <summary>Null when the switch was accepted; else why it was refused.</summary>
        public string Error { get; set; }
    }
}
