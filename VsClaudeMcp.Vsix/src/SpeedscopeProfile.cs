/*
 * Reads a speedscope JSON profile and reduces it to per-frame self and inclusive time in
 * milliseconds, sorted by self time from highest to lowest. Read parses the document and builds
 * name and pseudo-frame tables from the shared frame list. It then hands each thread profile to
 * the evented or sampled reader, and both add into two dictionaries keyed by frame index that all
 * threads share. Wall time is the longest single thread span, and each frame's self time is
 * expressed as a fraction of it. Frame names are split at '!' into module and method, and modules
 * that match platform prefixes are flagged as framework.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// The method-level hotspot of a recorded .speedscope profile — self time folded
    /// per frame across every thread.
    /// </summary>
    internal static class SpeedscopeProfile
    {
        /// <summary>
        /// Pseudo-frames the recorder emits that are bookkeeping, not code: thread and
        /// process roots, time-category markers, garbage collection and unresolved symbols.
        /// </summary>
        private static bool IsPseudoFrame(string name)
        {
            // Null or empty names count as bookkeeping, so they never earn self time.
            if (string.IsNullOrEmpty(name)) { return true; }

            switch (name)
            {
                case "CPU_TIME":
                case "UNMANAGED_CODE_TIME":
                case "BLOCKED_TIME":
                case "READIED_BY":
                case "Threads":
                case "(Non-Activities)":
                    return true;
                case "?":
                case "?!?":
                    return true;
                default:
                    // These roots carry varying text after a fixed label, so they are matched by
                    // prefix rather than exactly.
                    return name.StartsWith("Thread (", StringComparison.Ordinal)
                        || name.StartsWith("Process64 ", StringComparison.Ordinal)
                        || name.StartsWith("Process32 ", StringComparison.Ordinal)
                        || name == "GARBAGE_COLLECT";
            }
        }

        /// <summary>True for a frame in the platform rather than in the profiled code.</summary>
        private static bool IsFrameworkModule(string module)
        {
            if (string.IsNullOrEmpty(module)) { return false; }

            // A trailing ".il" is stripped before matching, so "System.Core.il" is tested as
            // "System.Core".
            var name = module.EndsWith(".il", StringComparison.OrdinalIgnoreCase)
                ? module.Substring(0, module.Length - 3)
                : module;

            // Matching is a case-insensitive prefix test, so "clrjit" matches "clr" and anything
            // starting with "System" matches the bare "System" entry.
            foreach (var prefix in new[]
            {
                "System.", "Microsoft.", "mscorlib", "netstandard", "WindowsBase",
                "PresentationCore", "PresentationFramework", "System", "clr", "coreclr",
                "ntdll", "kernel32", "KERNELBASE", "user32", "advapi32", "combase", "ucrtbase"
            })
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { return true; }
            }

            return false;
        }

        /// <summary>Milliseconds per tick of a profile's own unit of time.</summary>
        private static double MillisecondsPer(string unit)
        {
            // Case is ignored, and a missing or unknown unit falls through to milliseconds. For
            // example, 2,500,000 nanoseconds × 0.000001 gives 2.5 ms.
            switch ((unit ?? "").ToLowerInvariant())
            {
                case "nanoseconds":  return 0.000001;
                case "microseconds": return 0.001;
                case "seconds":      return 1000.0;
                case "milliseconds": default: return 1.0;
            }
        }

        public static ProfileReading Read(string json)
        {
            // Methods is created before any check, so every error return still hands back an empty
            // list rather than null.
            var result = new ProfileReading { Methods = new List<ProfileMethod>() };
            if (string.IsNullOrWhiteSpace(json)) { result.Error = "the profile was empty"; return result; }

            JObject root;
            try { root = JObject.Parse(json); }
            catch (Exception ex) { result.Error = "the profile could not be parsed: " + ex.Message; return result; }

            // Thread profiles refer to frames by index into this shared table.
            var frames = root["shared"] != null ? root["shared"]["frames"] as JArray : null;
            var profiles = root["profiles"] as JArray;
            if (frames == null || profiles == null || profiles.Count == 0)
            {
                result.Error = "the profile carried no frames or no thread data";
                return result;
            }

            // These arrays run parallel to frames, so the readers bound-check any frame index
            // against pseudo.Length.
            var names = new string[frames.Count];
            var pseudo = new bool[frames.Count];
            for (var i = 0; i < frames.Count; i++)
            {
                names[i] = (string)frames[i]["name"] ?? "";
                pseudo[i] = IsPseudoFrame(names[i]);
            }

            // Keys are frame indices shared across threads, so time the same frame spends on
            // several threads sums into one entry.
            var self = new Dictionary<int, double>();
            var total = new Dictionary<int, double>();
            var wall = 0.0;

            foreach (var token in profiles)
            {
                var profile = token as JObject;
                if (profile == null) { continue; }
                result.ThreadCount++;

                var scale = MillisecondsPer((string)profile["unit"]);
                var start = (double?)profile["startValue"] ?? 0.0;
                var end = (double?)profile["endValue"] ?? 0.0;
                // Wall time is the longest thread span, not the sum. A thread from 1000 to 5000 in
                // microseconds gives 4 ms.
                wall = Math.Max(wall, (end - start) * scale);

                // Profiles of any other type still count toward ThreadCount and wall time but add
                // no frame time.
                var kind = (string)profile["type"];
                if (kind == "evented")
                {
                    ReadEvented(profile, scale, pseudo, self, total, result);
                }
                else if (kind == "sampled")
                {
                    ReadSampled(profile, scale, pseudo, self, total, result);
                }
            }

            result.WallMs = wall;

            // Only frames that received self time are reported. A frame seen only as a caller is
            // dropped even though it has inclusive time.
            foreach (var kv in self)
            {
                // A frame with self time but no recorded inclusive time reports TotalMs as 0.
                total.TryGetValue(kv.Key, out var inclusive);
                Split(names[kv.Key], out var module, out var method);
                // Self time sums across threads while wall is a single thread's span, so Fraction
                // can exceed 1. For example, 3 ms of self time against a 2 ms wall gives 1.5.
                result.Methods.Add(new ProfileMethod
                {
                    Module = module,
                    Method = method,
                    SelfMs = kv.Value,
                    TotalMs = inclusive,
                    Fraction = wall > 0 ? kv.Value / wall : 0,
                    IsFramework = IsFrameworkModule(module)
                });
            }

            result.Methods.Sort((a, b) => b.SelfMs.CompareTo(a.SelfMs));
            return result;
        }

        /// <summary>
        /// An evented profile brackets each call; self time is the interval since the
        /// last boundary, attributed to the method on top of the stack during it.
        /// </summary>
        private static void ReadEvented(JObject profile, double scale, bool[] pseudo,
            Dictionary<int, double> self, Dictionary<int, double> total, ProfileReading reading)
        {
            var events = profile["events"] as JArray;
            if (events == null) { return; }

            // Each entry pairs the open frame's index with the time it opened.
            var stack = new List<KeyValuePair<int, double>>();
            var previous = (double?)profile["startValue"] ?? 0.0;
            foreach (var token in events)
            {
                // A missing timestamp reuses the previous one, so that event adds no gap.
                var at = (double?)token["at"] ?? previous;
                var frame = (int?)token["frame"] ?? -1;
                // Invalid frame indices skip the event entirely: it is not counted, and it does
                // not advance previous.
                if (frame < 0 || frame >= pseudo.Length) { continue; }
                reading.EventCount++;

                if (stack.Count > 0)
                {
                    // The gap since the last event is charged before the stack changes, so it goes
                    // to the frame that was open during it. The walk passes over pseudo frames to
                    // the nearest real one, and if every frame is pseudo the gap is dropped.
                    var gap = (at - previous) * scale;
                    if (gap > 0)
                    {
                        for (var i = stack.Count - 1; i >= 0; i--)
                        {
                            var top = stack[i].Key;
                            if (pseudo[top]) { continue; }
                            self.TryGetValue(top, out var s);
                            self[top] = s + gap;
                            break;
                        }
                    }
                }

                // Any type other than "O" is treated as a close. A close pops the top entry
                // whatever frame the event names, and a close on an empty stack is ignored.
                var isOpen = (string)token["type"] == "O";
                if (isOpen)
                {
                    stack.Add(new KeyValuePair<int, double>(frame, at));
                }
                else if (stack.Count > 0)
                {
                    var opened = stack[stack.Count - 1];
                    stack.RemoveAt(stack.Count - 1);
                    total.TryGetValue(opened.Key, out var t);
                    // Inclusive time is close time minus the popped entry's open time. Entries
                    // still open at the end get none.
                    total[opened.Key] = t + (at - opened.Value) * scale;
                }

                previous = at;
            }
        }

        /// <summary>
        /// A sampled profile carries every stack and its weight; the leaf frame of each
        /// sample earns that sample's weight as self time.
        /// </summary>
        private static void ReadSampled(JObject profile, double scale, bool[] pseudo,
            Dictionary<int, double> self, Dictionary<int, double> total, ProfileReading reading)
        {
            var samples = profile["samples"] as JArray;
            var weights = profile["weights"] as JArray;
            if (samples == null || weights == null) { return; }

            // Samples and weights pair by index, and entries beyond the shorter array are ignored.
            for (var s = 0; s < samples.Count && s < weights.Count; s++)
            {
                var stack = samples[s] as JArray;
                if (stack == null || stack.Count == 0) { continue; }
                reading.EventCount++;
                // A missing weight counts as zero but the sample is still counted.
                var weight = ((double?)weights[s] ?? 0.0) * scale;

                // The last element is the leaf. The walk takes the deepest valid non-pseudo frame.
                for (var i = stack.Count - 1; i >= 0; i--)
                {
                    var frame = (int?)stack[i] ?? -1;
                    if (frame < 0 || frame >= pseudo.Length || pseudo[frame]) { continue; }
                    self.TryGetValue(frame, out var s0);
                    self[frame] = s0 + weight;
                    break;
                }

                // The set counts a recursive frame once per sample. A stack A,B,A with weight 2
                // adds 2 to A's total, not 4.
                var seen = new HashSet<int>();
                foreach (var token in stack)
                {
                    var frame = (int?)token ?? -1;
                    if (frame < 0 || frame >= pseudo.Length || !seen.Add(frame)) { continue; }
                    total.TryGetValue(frame, out var t);
                    total[frame] = t + weight;
                }
            }
        }

        /// <summary>An image!function frame name broken at its symbol marker.</summary>
        private static void Split(string name, out string module, out string method)
        {
            // With no '!' or a leading '!', module is null and the whole name becomes the method.
            // A null module is never flagged as framework. "app.dll!Foo.Bar" splits into "app.dll"
            // and "Foo.Bar".
            var bang = (name ?? "").IndexOf('!');
            if (bang <= 0) { module = null; method = name ?? ""; return; }
            module = name.Substring(0, bang);
            method = name.Substring(bang + 1);
        }
    }
}
