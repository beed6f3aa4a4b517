using System;

namespace VsClaudeMcp.Vsix {
    // How full the conversation is, measured against where Claude Code will compact on its own:
    // the enforced auto-compact threshold when there is one, otherwise the model's context
    // window. Kept apart from AutoCompactState/ContextUsage so the wording lives in one place.
    internal sealed class ContextPressure {
        /// <summary>
        /// Ratios of tokens used to the trigger: 0.75 and above is level 1, 0.90 and above is level
        /// 2.
        /// </summary>
        public const double Filling = 0.75;
        public const double NearlyFull = 0.90;

        private ContextPressure() { }

        public int Level { get; private set; }      // 0 fine, 1 filling, 2 nearly full
        public long TokensLeft { get; private set; } // until that next compaction
        public bool Exact { get; private set; }     // trigger is the enforced threshold, not the window
        public long Trigger { get; private set; }   // the compaction threshold in tokens

        public static ContextPressure For(ContextUsage usage, AutoCompactState state) {
            var cp = new ContextPressure();
            // With no usage or a non-positive window, the result stays at level 0 with zero tokens
            // left, and this also prevents division by zero.
            if (usage == null || usage.ContextWindow <= 0) return cp;
            // The enforced threshold is used only when it is positive; otherwise the window is the
            // trigger and Exact is false.
            cp.Exact = state != null && state.Enforced && state.Threshold > 0;
            cp.Trigger = cp.Exact ? state.Threshold : usage.ContextWindow;
            // Example: 150000 used against a 200000 trigger gives 0.75, which is level 1.
            double ratio = (double)usage.TokensUsed / cp.Trigger;
            cp.Level = ratio >= NearlyFull ? 2 : ratio >= Filling ? 1 : 0;
            // Clamped at zero, so usage beyond the trigger never reports negative headroom.
            cp.TokensLeft = Math.Max(0, cp.Trigger - usage.TokensUsed);
            return cp;
        }

        // The warning line. `compact` formats the remaining headroom.
        public string Warning(ContextUsage usage, Func<long, string> compact) {
            string where = Exact
                ? "about " + compact(TokensLeft) + " tokens from where Claude Code compacts this conversation on its own"
                : "at " + ((usage == null ? 0 : usage.Fraction) * 100).ToString("0") + "% of the model's context window, and Claude Code compacts as it fills";
            // Any level other than 2, including 0, gets the "filling" heading; choosing when to
            // show the warning is left to the caller.
            string head = Level == 2 ? "Context is nearly full: " : "Context is filling up: ";
            return head + where + ". A compaction summarises everything so far and drops the detail behind it, so anything time-sensitive -- a measurement in progress, a sequence half finished -- is better done first, or compacted deliberately with /compact at a clean point.";
        }
    }
}
