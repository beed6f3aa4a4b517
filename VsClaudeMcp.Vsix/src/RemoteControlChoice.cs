namespace VsClaudeMcp.Vsix
{
    /// <summary>Remote control: follow the default, or forced off or on.</summary>
    internal enum RemoteControlChoice
    {
        /// <summary>
        /// -1 follows the default; 0 and 1 force the setting off or on.
        /// </summary>
        Follow = -1,
        Off = 0,
        On = 1,
    }
}
