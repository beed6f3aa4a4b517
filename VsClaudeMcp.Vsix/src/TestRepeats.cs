/*
 * Folds the outcome lists of several runs of a test suite into one reliability record per test
 * name, then into an overall summary with a written verdict. Summarise builds the per-test counts
 * run by run, padding tests missing from a run as not run. It then derives median and spread
 * times, flakiness and a text from Describe for each test. Judge writes the closing verdict from
 * the finished counts.
 */
using System;
using System.Collections.Generic;

namespace VsClaudeMcp.Vsix
{
    /// <summary>What one named test did in one run.</summary>
    internal sealed class TestOutcome
    {
        public string Name { get; set; }
        public string Outcome { get; set; }
        public int DurationMs { get; set; }
    }

    /// <summary>How one test behaved across a repeated run, and what to make of that.</summary>
    internal sealed class TestReliability
    {
        public string Name { get; set; }

        /// <summary>How many runs the test is counted over, including those in which it was never reported.</summary>
        public int Runs { get; set; }

        public int Passed { get; set; }
        public int Failed { get; set; }
        public int Skipped { get; set; }
        public int NotRun { get; set; }
        public double MedianMs { get; set; }
        public double SpreadMs { get; set; }

        /// <summary>True when the test did not give the same answer every time.</summary>
        public bool IsFlaky { get; set; }

        /// <summary>True when the same test both passed and failed.</summary>
        public bool FlippedPassFail { get; set; }

        public string Verdict { get; set; }
    }

    internal sealed class TestRepeatSummary
    {
        public int Runs { get; set; }
        public int TotalTests { get; set; }
        public int AlwaysPassed { get; set; }
        public int AlwaysFailed { get; set; }
        public int FlakyCount { get; set; }
        public List<TestReliability> Flaky { get; set; }
        public List<TestReliability> All { get; set; }
        public string Verdict { get; set; }
    }

    internal static class TestRepeats
    {
        /// <summary>Collapse repeated runs into one answer about reliability. Each element of runs is
        /// the list of outcomes from one run; the runs are not assumed to hold the same tests, because a
        /// test that only ran once must not be counted as one that always passes.</summary>
        public static TestRepeatSummary Summarise(IList<IList<TestOutcome>> runs)
        {
            // Both lists are created first, so even the empty case returns non-null lists with
            // Runs left at 0.
            var summary = new TestRepeatSummary { Flaky = new List<TestReliability>(), All = new List<TestReliability>() };
            if (runs == null || runs.Count == 0)
            {
                summary.Verdict = "Nothing ran.";
                return summary;
            }

            // Null runs are skipped below but still counted here, so a null run adds a not-run to
            // every test.
            summary.Runs = runs.Count;
            // Keeps names in first-seen order; summary.All follows this order.
            var order = new List<string>();
            var byName = new Dictionary<string, TestReliability>(StringComparer.Ordinal);
            var durations = new Dictionary<string, List<double>>(StringComparer.Ordinal);

            foreach (var run in runs)
            {
                if (run == null) continue;
                // Holds the outcome currently counted for each name within this run only.
                var inRun = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var outcome in run)
                {
                    if (outcome == null || string.IsNullOrEmpty(outcome.Name)) continue;
                    TestReliability reliability;
                    if (!byName.TryGetValue(outcome.Name, out reliability))
                    {
                        reliability = new TestReliability { Name = outcome.Name };
                        byName[outcome.Name] = reliability;
                        durations[outcome.Name] = new List<double>();
                        order.Add(outcome.Name);
                    }

                    // A name reported again in one run (a data-driven test's rows) counts once for
                    // that run: the rows' times add up, and a failed row fails the run.
                    string earlier;
                    if (inRun.TryGetValue(outcome.Name, out earlier))
                    {
                        var samples = durations[outcome.Name];
                        // The last sample is the one this run added when it first saw the name, so
                        // repeated rows add their time to it.
                        samples[samples.Count - 1] += outcome.DurationMs;
                        // Example: rows passed, failed, passed. The first row counts Passed 1. The
                        // failed row moves it to Failed 1 and Passed 0. The last row is not a
                        // failure and only adds time.
                        if (outcome.Outcome != "failed" || earlier == "failed") continue;
                        inRun[outcome.Name] = "failed";
                        reliability.Failed++;
                        switch (earlier)
                        {
                            case "passed": reliability.Passed--; break;
                            case "skipped": reliability.Skipped--; break;
                            // An earlier outcome that was not passed, failed or skipped was
                            // counted as NotRun, so it is taken back from there.
                            default: reliability.NotRun--; break;
                        }
                        continue;
                    }
                    inRun[outcome.Name] = outcome.Outcome;

                    // At this point Runs counts only the runs that reported the test; the padding
                    // loop below resets it.
                    reliability.Runs++;
                    switch (outcome.Outcome)
                    {
                        case "passed": reliability.Passed++; break;
                        case "failed": reliability.Failed++; break;
                        case "skipped": reliability.Skipped++; break;
                        // Matching is exact and case-sensitive, so any other outcome string,
                        // including null, counts as not run.
                        default: reliability.NotRun++; break;
                    }
                    durations[outcome.Name].Add(outcome.DurationMs);
                }
            }

            foreach (var name in order)
            {
                var reliability = byName[name];
                // Example: in 5 runs, a test reported in 3 of them gains 2 NotRun, and its Runs
                // becomes 5.
                reliability.NotRun += summary.Runs - reliability.Runs;
                reliability.Runs = summary.Runs;
                var samples = durations[name];
                reliability.MedianMs = Median(samples);
                reliability.SpreadMs = Spread(samples);

                // Counts how many kinds of result occurred. Passed 3 with NotRun 2 gives 2 kinds:
                // the test is flaky but did not flip.
                var distinct = 0;
                if (reliability.Passed > 0) distinct++;
                if (reliability.Failed > 0) distinct++;
                if (reliability.Skipped > 0) distinct++;
                if (reliability.NotRun > 0) distinct++;
                reliability.IsFlaky = distinct > 1;
                reliability.FlippedPassFail = reliability.Passed > 0 && reliability.Failed > 0;
                reliability.Verdict = Describe(reliability);

                summary.All.Add(reliability);
                // Flaky tests are left out of the always-passed and always-failed tallies.
                if (reliability.IsFlaky) { summary.Flaky.Add(reliability); continue; }

                // A steady test that was always skipped or never ran lands in neither tally.
                if (reliability.Passed == summary.Runs) summary.AlwaysPassed++;
                else if (reliability.Failed == summary.Runs) summary.AlwaysFailed++;
            }

            summary.TotalTests = order.Count;
            summary.FlakyCount = summary.Flaky.Count;
            // Tests that both passed and failed come first, then the rest by ordinal name order.
            summary.Flaky.Sort((x, y) => x.FlippedPassFail == y.FlippedPassFail ? string.Compare(x.Name, y.Name, StringComparison.Ordinal) : (x.FlippedPassFail ? -1 : 1));
            summary.Verdict = Judge(summary, runs.Count);
            return summary;
        }

        private static string Describe(TestReliability reliability)
        {
            if (!reliability.IsFlaky)
            {
                // A non-flaky test has only one kind of result, so that one count equals Runs.
                if (reliability.Passed == reliability.Runs) return "passed every time";
                if (reliability.Failed == reliability.Runs) return "failed every time";
                if (reliability.Skipped == reliability.Runs) return "skipped every time";
                return "never ran";
            }

            var parts = new List<string>();
            if (reliability.Passed > 0) parts.Add("passed " + reliability.Passed);
            if (reliability.Failed > 0) parts.Add("failed " + reliability.Failed);
            if (reliability.Skipped > 0) parts.Add("skipped " + reliability.Skipped);
            if (reliability.NotRun > 0) parts.Add("did not run " + reliability.NotRun);
            // Example: "passed 2, failed 1 of 3", followed by the warning because the test both
            // passed and failed.
            return string.Join(", ", parts.ToArray()) + " of " + reliability.Runs + (reliability.FlippedPassFail ? " -- it both passed and failed, so neither result means anything on its own" : "");
        }

        private static string Judge(TestRepeatSummary summary, int runs)
        {
            // With a single run every test has one result, so nothing can be flaky; this message
            // is returned before the counts are read.
            if (runs < 2)
            {
                return "One run cannot show flakiness: a test that fails one time in ten either passes here, telling you nothing, or fails and gets re-run until it passes. Repeat 3 or more times to find out which tests are unreliable.";
            }
            if (summary.FlakyCount == 0)
            {
                return "Every test did the same thing in all " + runs + " runs. That is not proof they are reliable -- a rare flake needs more runs than this to show itself -- but nothing wavered in these.";
            }
            // Counts the flaky tests that both passed and failed, to choose between the two
            // closing messages.
            var flipped = 0;
            foreach (var flaky in summary.Flaky)
            {
                if (flaky.FlippedPassFail) flipped++;
            }
            return summary.FlakyCount + " test(s) did not do the same thing every time across " + runs + " runs"
                + (flipped > 0 ? ", and " + flipped + " of them both passed AND failed. A suite containing those cannot tell you whether a change broke something: a green run may only mean the flake landed the right way." :
                    ". None flipped between passing and failing, so the variation is in whether they ran at all rather than in their result.");
        }

        private static double Median(List<double> values)
        {
            // Sorts a copy, leaving the caller's sample list in its recorded order.
            if (values == null || values.Count == 0) return 0;
            var sorted = new List<double>(values);
            sorted.Sort();
            var middle = sorted.Count / 2;
            // Example: [40, 10, 30, 20] sorts to [10, 20, 30, 40], giving middle 2 and (20 + 30) /
            // 2 = 25; [5, 1, 9] gives 5.
            return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
        }

        private static double Spread(List<double> values)
        {
            // Fewer than two samples give 0; otherwise the spread is max minus min, so [12, 7, 20]
            // gives 13.
            if (values == null || values.Count < 2) return 0;
            double low = values[0], high = values[0];
            foreach (var value in values)
            {
                if (value < low) low = value;
                if (value > high) high = value;
            }
            return high - low;
        }
    }
}
