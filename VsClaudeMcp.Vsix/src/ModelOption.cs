namespace VsClaudeMcp.Vsix
{
    /// <summary>One entry of the model picker, from the initialize response.</summary>
    internal sealed class ModelOption
    {
        /// <summary>What set_model sends.</summary>
        public string Value { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        /// <summary>The model an alias stands for, when the CLI says.</summary>
        public string ResolvedModel { get; set; }

        public override string ToString() => DisplayName ?? Value;
    }
}
