namespace VsClaudeMcp.Vsix
{
    /// <summary>How much of the model's context window the conversation fills.</summary>
    internal sealed class ContextUsage
    {
        public long TokensUsed { get; set; }
        public long ContextWindow { get; set; }
        public int Turns { get; set; }

        /// <summary>Used over window; 0 while the window is not known.</summary>
        public double Fraction => ContextWindow > 0 ? (double)TokensUsed / ContextWindow : 0;
    }
}
