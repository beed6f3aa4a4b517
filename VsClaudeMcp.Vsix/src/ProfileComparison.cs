using System;
using System.Collections.Generic;
using System.Globalization;

namespace VsClaudeMcp.Vsix
{
    // Compares two groups of speedscope captures and names the methods that moved.
    //
    // A single profile's readings are unanchored, so "this run was 804ms" proves nothing on its own:
    // two runs of the same build can land far apart.
    //
    // So this module never quotes one capture as a fact. It quotes the DIFFERENCE between two groups
    // of captures, against the SPREAD of each group: a change only means anything if it is larger
    // than the gap between two runs of the same build, which is the noise floor a single profile
    // cannot see.

    // One method's movement between the two groups of captures.
    sealed class MethodChange
    {
        public string Module { get; set; }
        public string Method { get; set; }
        public bool IsFramework { get; set; }

        // Self time, in milliseconds.
        public double BeforeMs { get; set; }
        public double AfterMs { get; set; }

        // The share of that side's wall time. Compared primarily, because a run that happens to be
        // slower inflates every method's MILLISECONDS together and drowns the one that actually
        // changed.
        public double BeforeShare { get; set; }
        public double AfterShare { get; set; }

        // Spread across each group's own runs. The noise floor for THIS method in THIS comparison:
        // a move no wider than it is not a change at all.
        public double BeforeSpreadMs { get; set; }
        public double AfterSpreadMs { get; set; }

        public double MsDelta { get { return AfterMs - BeforeMs; } }
        public double ShareDelta { get { return AfterShare - BeforeShare; } }

        // 'appeared' / 'disappeared' mean the method is in no run of one side at all; otherwise it
        // 'grew' or 'shrank' as a share of its side's wall time.
        public string Kind { get; set; }

        public string Display
        {
            get
            {
                // A method without a module shows by name alone, with no leading "!".
                if (!string.IsNullOrEmpty(Module)) return Module + "!" + Method;
                return Method;
            }
        }
    }

    // The whole comparison, kept as data.
    sealed class ProfileComparisonResult
    {
        public List<MethodChange> Changes { get; set; }
        public int BeforeRuns { get; set; }
        public int AfterRuns { get; set; }
        public double BeforeWallMs { get; set; }
        public double AfterWallMs { get; set; }
        public double BeforeWallSpreadMs { get; set; }
        public double AfterWallSpreadMs { get; set; }

        // True only when each side has at least two runs and the gap in wall time is wider than the
        // scatter of both groups together, so it is a difference between the builds and not between
        // two runs of one build.
        public bool WallClockIsConclusive { get; set; }
        public string Verdict { get; set; }

        // Methods that moved, but by less than ShareFloor: left out of Changes as too small to
        // read, and counted so the answer still shows the population the cut was taken from.
        public int BelowFloor { get; set; }
        public bool DiscardedFirst { get; set; }

        // Set when the verdict was not conclusive and the first run was the slowest on both sides.
        public bool FirstRunLooksCold { get; set; }
        public string Error { get; set; }
    }

    static class ProfileComparison
    {
        // A change in share terms under one percentage point is left out: at that size it is the
        // difference between two runs of the same build, and ranking it above a method that grew
        // by half the profile would be the inversion this whole thing exists to avoid.
        public const double ShareFloor = 0.01;

        // discardFirst drops the FIRST capture of each group before aggregating, because the first
        // capture after a process starts is cold and pays costs no build change caused.
        //
        // Never applied to a group of one, because discarding the only reading there is would not
        // leave a comparison at all.
        public static ProfileComparisonResult Compare(IList<string> beforeJson, IList<string> afterJson, bool discardFirst = false)
        {
            var result = new ProfileComparisonResult { Changes = new List<MethodChange>() };

            var before = ReadAll(beforeJson);
            var after = ReadAll(afterJson);

            if (discardFirst)
            {
                // A group of one is left whole. DiscardedFirst is still set, even when neither
                // side actually lost a run.
                if (before.Count > 1) before.RemoveAt(0);
                if (after.Count > 1) after.RemoveAt(0);
                result.DiscardedFirst = true;
            }

            // The counts here come after unreadable and zero-wall profiles were filtered out and
            // the first run was discarded. A side can therefore be empty even when strings were
            // passed in.
            if (before.Count == 0 || after.Count == 0)
            {
                result.Error = "Both sides need at least one readable profile; before had " + before.Count
                    + " and after had " + after.Count + ".";
                return result;
            }

            result.BeforeRuns = before.Count;
            result.AfterRuns = after.Count;

            var beforeWall = new List<double>();
            foreach (var reading in before) beforeWall.Add(reading.WallMs);
            var afterWall = new List<double>();
            foreach (var reading in after) afterWall.Add(reading.WallMs);

            result.BeforeWallMs = Median(beforeWall);
            result.AfterWallMs = Median(afterWall);
            result.BeforeWallSpreadMs = Spread(beforeWall);
            result.AfterWallSpreadMs = Spread(afterWall);

            var beforeMethods = Collect(before);
            var afterMethods = Collect(after);

            // The union of both sides' keys, so methods present on only one side still get a row.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var key in beforeMethods.Keys) names.Add(key);
            foreach (var key in afterMethods.Keys) names.Add(key);

            foreach (var name in names)
            {
                Samples b;
                beforeMethods.TryGetValue(name, out b);
                Samples a;
                afterMethods.TryGetValue(name, out a);

                // When the method exists on both sides, its module, name and framework flag come
                // from the after side.
                var change = new MethodChange
                {
                    Module = (a ?? b).Module,
                    Method = (a ?? b).Method,
                    IsFramework = (a ?? b).IsFramework,
                    BeforeMs = b == null ? 0 : Median(b.SelfMs),
                    AfterMs = a == null ? 0 : Median(a.SelfMs),
                    BeforeSpreadMs = b == null ? 0 : Spread(b.SelfMs),
                    AfterSpreadMs = a == null ? 0 : Spread(a.SelfMs)
                };
                // Share is self time over the median wall time of that side. For example, 40ms
                // against 800ms gives 0.05. A zero wall median gives 0 and not a division by zero.
                change.BeforeShare = result.BeforeWallMs > 0 ? change.BeforeMs / result.BeforeWallMs : 0;
                change.AfterShare = result.AfterWallMs > 0 ? change.AfterMs / result.AfterWallMs : 0;

                if (b == null) change.Kind = "appeared";
                else if (a == null) change.Kind = "disappeared";
                else change.Kind = change.ShareDelta >= 0 ? "grew" : "shrank";

                // The floor applies to every kind, including 'appeared' and 'disappeared'. A
                // method that appears at 0.8% of its run is counted in BelowFloor and not listed.
                if (Math.Abs(change.ShareDelta) < ShareFloor) { result.BelowFloor++; continue; }
                result.Changes.Add(change);
            }

            // Sorted by the size of the share move, largest first, whatever its direction. The
            // sign is kept in Kind, so a shrink of 5 points ranks above a growth of 2.
            result.Changes.Sort(delegate (MethodChange x, MethodChange y) { return Math.Abs(y.ShareDelta).CompareTo(Math.Abs(x.ShareDelta)); });

            Judge(result);

            // The cold-start hint is only offered when the verdict failed and nothing was
            // discarded yet. IsSlowestFirst needs three or more runs, so both sides must have at
            // least three.
            if (!result.WallClockIsConclusive && !discardFirst && IsSlowestFirst(beforeWall) && IsSlowestFirst(afterWall))
            {
                result.FirstRunLooksCold = true;
                // This text is appended to the verdict Judge already wrote, so it never replaces
                // it.
                result.Verdict += " The first run was the slowest on BOTH sides, which is what a cold start looks"
                    + " like rather than a property of either build; comparing again with skip_first would drop"
                    + " it and may well settle this.";
            }

            return result;
        }

        static bool IsSlowestFirst(List<double> wall)
        {
            // With two runs one of them is almost always slower, so a slow first run among two
            // says nothing. Three is the least that can show a pattern.
            if (wall == null || wall.Count < 3) return false;
            for (var i = 1; i < wall.Count; i++)
            {
                // A tie with the first run also disqualifies it, because the first run must be
                // strictly the slowest.
                if (wall[i] >= wall[0]) return false;
            }
            return true;
        }

        // The verdict hangs the whole comparison off one honest check: is the difference between the
        // two builds bigger than the spread inside either one. A naive 'after is 12% faster' with
        // both spreads wider than the gap is just the noise in a single profile wearing a suit,
        // and that is the mistake this feature exists to stop making.
        static void Judge(ProfileComparisonResult result)
        {
            var delta = result.AfterWallMs - result.BeforeWallMs;
            // The two ranges are added together, so the gap must clear both scatters at once. For
            // example, before at 780–830 (50ms) and after at 760–790 (30ms) need a gap above 80ms.
            var spread = result.BeforeWallSpreadMs + result.AfterWallSpreadMs;
            // A delta of exactly 0 is worded as "faster".
            var direction = delta > 0 ? "slower" : "faster";
            // The percentage is relative to the before median. For example, 800ms before and 760ms
            // after gives 5%.
            var pct = result.BeforeWallMs > 0 ? (Math.Abs(delta) / result.BeforeWallMs) * 100 : 0;

            // With one run a side there is no spread AT ALL, so 'Spread' below is 0 and
            // 'Math.Abs(delta) > spread' is true for any difference however small. Without this
            // guard a single before/after pair would be reported as a real difference every time.
            if (result.BeforeRuns < 2 || result.AfterRuns < 2)
            {
                result.WallClockIsConclusive = false;
                result.Verdict = "No wall-clock verdict: one run a side shows no scatter, so there is nothing to"
                    + " separate a real change from an ordinary difference between runs. The after run was "
                    + Round(Math.Abs(delta)) + "ms " + direction + " (" + Round(pct) + "%), which on its own means"
                    + " very little. Profile each side three or more times for a verdict. The method changes below"
                    + " are still worth reading: what APPEARS or grows as a share of its own run survives this"
                    + " noise.";
                return;
            }

            // The comparison is strict, so a gap exactly equal to the spread is not conclusive.
            if (Math.Abs(delta) > spread && spread >= 0)
            {
                result.WallClockIsConclusive = true;
                result.Verdict = "The after runs were " + Round(Math.Abs(delta)) + "ms " + direction + " (" + Round(pct)
                    + "%), and that gap is wider than the scatter within either side (" + Round(spread)
                    + "ms), so it is a real difference rather than noise.";
                return;
            }

            result.WallClockIsConclusive = false;
            result.Verdict = "No wall-clock verdict: the difference between the sides (" + Round(Math.Abs(delta))
                + "ms) is no bigger than the scatter within them (" + Round(spread) + "ms), so these runs cannot"
                + " tell the two apart. More runs would narrow it, if the difference is real at all.";
        }

        static List<ProfileReading> ReadAll(IList<string> profiles)
        {
            var readings = new List<ProfileReading>();
            if (profiles == null) return readings;
            foreach (var json in profiles)
            {
                var reading = SpeedscopeProfile.Read(json);
                // A profile with an error or no wall time is skipped silently. Zero wall time
                // would make every share meaningless.
                if (reading.Error == null && reading.WallMs > 0) readings.Add(reading);
            }
            return readings;
        }

        static Dictionary<string, Samples> Collect(List<ProfileReading> readings)
        {
            var by = new Dictionary<string, Samples>(StringComparer.Ordinal);
            var runs = 0;
            foreach (var reading in readings)
            {
                // This set is rebuilt for every run, so the zero-fill below marks absence per
                // capture and not across the whole group.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var method in reading.Methods)
                {
                    Samples samples;
                    if (!by.TryGetValue(method.Display, out samples))
                    {
                        samples = new Samples { Module = method.Module, Method = method.Method, IsFramework = method.IsFramework };
                        // A method first seen in a later run is backfilled with one 0 per earlier
                        // run. This keeps every SelfMs list the same length as the run count, so
                        // the median sees the runs it missed. For example, a method first seen in
                        // the third run starts as [0, 0, x].
                        for (var i = 0; i < runs; i++) samples.SelfMs.Add(0);
                        by[method.Display] = samples;
                    }
                    samples.SelfMs.Add(method.SelfMs);
                    seen.Add(method.Display);
                }

                // A method absent from a run still has to contribute a 0 for it, or its samples from
                // the runs it missed vanish: a cold start pays boot work once, so some methods show up
                // only in the capture they were JITted in.
                foreach (var pair in by)
                {
                    if (!seen.Contains(pair.Key)) pair.Value.SelfMs.Add(0);
                }
                runs++;
            }
            return by;
        }

        static double Median(List<double> values)
        {
            if (values == null || values.Count == 0) return 0;
            var sorted = new List<double>(values);
            sorted.Sort();
            var mid = sorted.Count / 2;
            // An even count averages the two middle values. For example, [10, 20, 30, 40] gives
            // 25.
            return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
        }

        // Max minus min. With three or more runs a side this is a real read on how much two runs of
        // the SAME build disagree, which is the whole noise floor; with one it is 0 and the verdict
        // says so rather than pretending a single profile is precise.
        static double Spread(List<double> values)
        {
            // With fewer than two values there is no range, so the result is 0. Judge must reject
            // that case itself.
            if (values == null || values.Count < 2) return 0;
            double lo = values[0], hi = values[0];
            foreach (var v in values)
            {
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
            return hi - lo;
        }

        static string Round(double value)
        {
            // Invariant culture keeps a '.' decimal point in the verdict text under any locale.
            // "0.#" drops a trailing zero: 12.34 becomes "12.3" and 5.0 becomes "5".
            return Math.Round(value, 1).ToString("0.#", CultureInfo.InvariantCulture);
        }

        sealed class Samples
        {
            public string Module;
            public string Method;
            public bool IsFramework;
            public readonly List<double> SelfMs = new List<double>();
        }
    }
}
