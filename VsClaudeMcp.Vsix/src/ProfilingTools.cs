/*
 * Profiles a .NET program with the dotnet-trace tool and reports its methods ranked by self time,
 * and compares earlier profiles given as speedscope files. RunProfileAsync picks a target: a
 * running process id, an explicit binary, or a project's built output found through DTE on the UI
 * thread. It then runs dotnet-trace on a background thread, reads the speedscope file left beside
 * the .nettrace, and hands the reading to Describe. CompareProfilesAsync reads the before and
 * after files itself and passes their text to ProfileComparison.Compare. Answers are JSON objects
 * from JsonWriter that end with bindingMethod, and failures share the Failure shape.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE80;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    /// <summary>What was on top of a profile.</summary>
    internal sealed class ProfileMethod
    {
        /// <summary>
        /// Describe uses Module and Method only through Display, which joins them as Module!Method.
        /// </summary>
        public string Module { get; set; }
        public string Method { get; set; }
        public double SelfMs { get; set; }
        public double TotalMs { get; set; }
        /// <summary>
        /// Describe shows this as a percent rounded to one decimal place, so 0.12345 appears as
        /// 12.3.
        /// </summary>
        public double Fraction { get; set; }

        /// <summary>Runtime and platform frames are the profile's floor, not the
        /// answer to "what should I optimise".</summary>
        public bool IsFramework { get; set; }

        public string Display
        {
            // Method alone when there is no module; otherwise Module!Method.
            get { return string.IsNullOrEmpty(Module) ? Method : Module + "!" + Method; }
        }
    }

    /// <summary>
    /// The result of reading one speedscope file; when Error is set, Describe reports only that
    /// error and ignores the other properties.
    /// </summary>
    internal sealed class ProfileReading
    {
        public List<ProfileMethod> Methods { get; set; }
        public double WallMs { get; set; }
        public int EventCount { get; set; }
        public int ThreadCount { get; set; }
        public string Error { get; set; }

        public ProfileMethod TopOwnCode
        {
            get
            {
                // Returns the first non-framework entry, so the order of Methods decides which one
                // is the top; null when every entry is framework code or there are none.
                if (Methods == null) return null;
                foreach (var method in Methods) if (!method.IsFramework) return method;
                return null;
            }
        }
    }

    /// <summary>
    /// run_profile and compare_profiles. A profile is collected by dotnet-trace (Visual Studio's own
    /// profiler has no automatable API) as a .nettrace with a .speedscope.json beside it, both
    /// left on disk; methods are ranked by self time from the speedscope file.
    /// </summary>
    internal sealed class ProfileTools
    {
        /// <summary>
        /// These are the defaults when the arguments omit duration_seconds or limit; a limit of
        /// zero or less means no limit at all.
        /// </summary>
        private const int DefaultDurationSeconds = 30;
        private const int DefaultMethodLimit = 15;
        private const int DefaultChangeLimit = 20;

        private readonly DTE2 _dte;
        private readonly JoinableTaskFactory _jtf;
        private readonly ProjectTools _projects;

        /// <summary>
        /// Only dte and jtf are required; projects may be null, and then a project name is resolved
        /// only through DTE's Solution.Item.
        /// </summary>
        public ProfileTools(DTE2 dte, JoinableTaskFactory jtf, ProjectTools projects)
        {
            _dte = dte ?? throw new ArgumentNullException(nameof(dte));
            _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
            _projects = projects;
        }

        // ---------------------------------------------------------------- compare_profiles

        public Task<string> CompareProfilesAsync(string argumentsJson, CancellationToken ct)
        {
            var args = DebugTools.ReadArgs(argumentsJson);
            List<string> before = ProjectTools.ReadNames(JsonScanner.GetRaw(args, "before"));
            List<string> after = ProjectTools.ReadNames(JsonScanner.GetRaw(args, "after"));
            // Only the literal true, after trimming, turns these flags on; any other value, or a
            // missing one, leaves them false.
            bool skipFirst = JsonScanner.GetRaw(args, "skip_first")?.Trim() == "true";
            bool includeFramework = JsonScanner.GetRaw(args, "include_framework")?.Trim() == "true";
            int limit = JsonScanner.GetInt(args, "limit", DefaultChangeLimit);
            if (before.Count == 0 || after.Count == 0)
                return Task.FromResult(Failure("before and after each need at least one speedscope path, as run_profile reported them."));

            // The files are read here; the comparison works on their text.
            var unreadable = new List<string>();
            // Files that cannot be read are left out of the result and recorded in the shared
            // unreadable list, so a side can reach Compare with fewer texts than paths, or none.
            List<string> Read(List<string> paths)
            {
                var texts = new List<string>();
                foreach (string path in paths)
                {
                    try { texts.Add(File.ReadAllText(path)); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
                    {
                        unreadable.Add(path + ": " + ex.Message);
                    }
                }
                return texts;
            }
            // Before is read first, so any unreadable before paths are listed ahead of the after
            // paths.
            List<string> beforeTexts = Read(before), afterTexts = Read(after);

            ProfileComparisonResult result = ProfileComparison.Compare(beforeTexts, afterTexts, skipFirst);
            var w = new JsonWriter().BeginObject().Prop("success", result.Error == null);
            if (result.Error != null) w.Prop("error", result.Error);
            // The unreadable paths are written whether or not the comparison succeeded.
            if (unreadable.Count > 0) DebugTools.WriteStrings(w, "unreadable", unreadable);
            if (result.Error == null)
            {
                // Framework entries are filtered out before counting, so changeCount counts the
                // filtered list, not every change Compare found.
                List<MethodChange> changes = result.Changes.Where(c => includeFramework || !c.IsFramework).ToList();
                w.Prop("verdict", result.Verdict)
                    .Prop("wallClockIsConclusive", result.WallClockIsConclusive)
                    .Prop("beforeRuns", result.BeforeRuns)
                    .Prop("afterRuns", result.AfterRuns)
                    .Prop("beforeWallMs", Ms(result.BeforeWallMs))
                    .Prop("afterWallMs", Ms(result.AfterWallMs))
                    .Prop("beforeWallSpreadMs", Ms(result.BeforeWallSpreadMs))
                    .Prop("afterWallSpreadMs", Ms(result.AfterWallSpreadMs))
                    .Prop("discardedFirst", result.DiscardedFirst)
                    .Prop("firstRunLooksCold", result.FirstRunLooksCold)
                    .Prop("belowFloor", result.BelowFloor)
                    .Prop("changeCount", changes.Count);
                w.Name("changes").BeginArray();
                // changeCount still gives the full filtered count: with limit 20 and 35 changes,
                // 20 entries are written and changeCount is 35.
                foreach (MethodChange c in changes.Take(limit > 0 ? limit : changes.Count))
                {
                    w.BeginObject()
                        .Prop("method", c.Display)
                        .Prop("kind", c.Kind)
                        .Prop("beforePercent", Percent(c.BeforeShare))
                        .Prop("afterPercent", Percent(c.AfterShare))
                        .Prop("beforeMs", Ms(c.BeforeMs))
                        .Prop("afterMs", Ms(c.AfterMs))
                        .Prop("framework", c.IsFramework)
                        .EndObject();
                }
                w.EndArray();
            }
            return Task.FromResult(w.Prop("bindingMethod", DteTools.BindingMethod).EndObject().ToString());
        }

        // ---------------------------------------------------------------- run_profile

        public async Task<string> RunProfileAsync(string argumentsJson, CancellationToken ct)
        {
            var args = DebugTools.ReadArgs(argumentsJson);
            string project = JsonScanner.Get(args, "project");
            string executable = JsonScanner.Get(args, "executable");
            int processId = JsonScanner.GetInt(args, "process_id", 0);
            // A duration of zero or less is raised to 1 second.
            int duration = Math.Max(1, JsonScanner.GetInt(args, "duration_seconds", DefaultDurationSeconds));
            int limit = JsonScanner.GetInt(args, "limit", DefaultMethodLimit);
            bool includeFramework = JsonScanner.GetRaw(args, "include_framework")?.Trim() == "true";

            string trace = FindDotnetTrace();
            if (trace == null)
                return Failure("dotnet-trace was not found. Install it once with 'dotnet tool install -g dotnet-trace', then call run_profile again.");

            string target = null;
            // A positive process_id wins over executable and project, and target then stays null;
            // the file name and working directory below depend on that.
            if (processId <= 0)
            {
                // An explicit executable takes precedence over the project; when neither is given,
                // ExecutableOfAsync falls back to the startup project.
                target = !string.IsNullOrWhiteSpace(executable) ? executable.Trim() : await ExecutableOfAsync(project, ct);
                if (target == null || !File.Exists(target))
                    return Failure(target == null
                        ? "Could not tell which binary to launch: pass project, executable or process_id."
                        : "'" + target + "' does not exist: build the project first.");
            }

            string folder = Path.Combine(Path.GetTempPath(), "vs-claude-mcp", "profiles");
            Directory.CreateDirectory(folder);
            // The file name is the binary's name or pid plus the process id, followed by a
            // timestamp to the second; for example, process 1234 gives pid1234-<timestamp>.
            string name = (processId > 0 ? "pid" + processId : Path.GetFileNameWithoutExtension(target)) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string nettrace = Path.Combine(folder, name + ".nettrace");
            // This path is never passed to dotnet-trace; the existence check after the run is the
            // only sign that the speedscope output was written.
            string speedscope = Path.Combine(folder, name + ".speedscope.json");

            // The sampling providers by name: dotnet-trace 10 no longer takes the cpu-sampling profile for collect.
            var arguments = "collect --format speedscope --providers Microsoft-DotNETCore-SampleProfiler,Microsoft-Windows-DotNETRuntime:0x14C14FCCBD:4 -o \"" + nettrace + "\"";
            // Only an attached run gets --duration, written as dd:hh:mm:ss, so 30 seconds becomes
            // 00:00:00:30. A launched .dll runs through the dotnet host, so Foo.dll becomes dotnet
            // "Foo.dll".
            if (processId > 0) arguments += " -p " + processId + " --duration " + TimeSpan.FromSeconds(duration).ToString(@"dd\:hh\:mm\:ss");
            else arguments += " -- " + (target.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? "dotnet \"" + target + "\"" : "\"" + target + "\"");

            // This leaves the UI thread that ExecutableOfAsync may have switched to, so the
            // blocking WaitForExit below does not stall Visual Studio.
            await TaskScheduler.Default;
            // The stopwatch also covers reading the speedscope file, because ElapsedMilliseconds
            // is read only when Describe is called.
            var clock = Stopwatch.StartNew();
            var start = new ProcessStartInfo(trace, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = target != null ? Path.GetDirectoryName(target) : folder,
            };
            string stderr;
            using (var process = Process.Start(start))
            {
                // Both streams are drained asynchronously before the wait, so a child that fills a
                // redirected pipe cannot block waiting for a reader.
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                // When launching, the target decides how long; duration is only the upper bound.
                if (!process.WaitForExit((duration + 60) * 1000))
                {
                    // The wait allows duration plus 60 seconds, which is 90 seconds for the
                    // default of 30. A process that has already exited throws
                    // InvalidOperationException on Kill, and that is ignored.
                    try { process.Kill(); } catch (InvalidOperationException) { }
                }
                // Standard error is kept for the failure message; standard output is drained but
                // never used.
                stderr = (await errors).Trim();
                await output;
            }

            if (!File.Exists(speedscope))
                return Failure("dotnet-trace produced no profile" + (stderr.Length > 0 ? ": " + stderr : "."));
            ProfileReading reading = SpeedscopeProfile.Read(File.ReadAllText(speedscope));
            // nettracePath is reported as null when the .nettrace file is no longer there.
            return Describe(reading, speedscope, File.Exists(nettrace) ? nettrace : null, limit, includeFramework, (int)clock.ElapsedMilliseconds);
        }

        /// <summary>The answer for one profile: its methods ranked by self time, framework left out unless asked for.</summary>
        internal static string Describe(ProfileReading reading, string speedscopePath, string nettracePath, int limit, bool includeFramework, int durationMs)
        {
            if (reading.Error != null) return Failure("The profile could not be read: " + reading.Error);
            // Ranking is by SelfMs, whatever order the reading produced, while TopOwnCode takes
            // the first own-code entry in the reading's order. The note can therefore name a
            // method other than the first in this list.
            List<ProfileMethod> ranked = reading.Methods.Where(m => includeFramework || !m.IsFramework)
                .OrderByDescending(m => m.SelfMs).ToList();
            ProfileMethod top = reading.TopOwnCode;
            var w = new JsonWriter().BeginObject()
                .Prop("success", true)
                .Prop("speedscopePath", speedscopePath)
                .Prop("nettracePath", nettracePath)
                .Prop("wallMs", Ms(reading.WallMs))
                .Prop("threadCount", reading.ThreadCount)
                .Prop("eventCount", reading.EventCount)
                .Prop("methodCount", ranked.Count)
                .Prop("note", top == null
                    ? "No method of your own earned self time: the run was all framework and runtime work."
                    : "The heaviest method of your own is " + top.Display + " at " + Percent(top.Fraction).ToString(System.Globalization.CultureInfo.InvariantCulture) + "% of the run.");
            w.Name("methods").BeginArray();
            // methodCount above is the full filtered count; only this array is cut to limit.
            foreach (ProfileMethod m in ranked.Take(limit > 0 ? limit : ranked.Count))
            {
                w.BeginObject()
                    .Prop("method", m.Display)
                    .Prop("selfMs", Ms(m.SelfMs))
                    .Prop("totalMs", Ms(m.TotalMs))
                    .Prop("percent", Percent(m.Fraction))
                    .Prop("framework", m.IsFramework)
                    .EndObject();
            }
            w.EndArray();
            return w.Prop("durationMs", durationMs).Prop("bindingMethod", DteTools.BindingMethod).EndObject().ToString();
        }

        /// <summary>The built binary of the named project, or of the startup project.</summary>
        private async Task<string> ExecutableOfAsync(string project, CancellationToken ct)
        {
            EnvDTE.Project found = null;
            // The lookup is skipped when ProjectTools was not supplied; a failed lookup leaves
            // Project null, and the raw name is then tried through Solution.Item.
            if (!string.IsNullOrWhiteSpace(project) && _projects != null)
            {
                ProjectTools.ProjectLookup lookup = await _projects.FindProjectAsync(project.Trim(), ct);
                found = lookup.Project;
            }
            // Everything from here on reads DTE objects, so it runs on the UI thread. Any
            // exception, including Solution.Item finding no project, is logged and turns into
            // null.
            await _jtf.SwitchToMainThreadAsync(ct);
            try
            {
                if (found == null)
                {
                    // StartupProjects is read as an object array of unique names, and only its
                    // first entry is used.
                    string unique = string.IsNullOrWhiteSpace(project)
                        ? ((_dte.Solution.SolutionBuild.StartupProjects as object[])?.FirstOrDefault() as string)
                        : project.Trim();
                    if (unique == null) return null;
                    found = _dte.Solution.Item(unique);
                }
                string path = TestTools.OutputOf(found);
                if (path == null) return null;
                // A .NET app's apphost sits beside its .dll.
                string host = Path.ChangeExtension(path, ".exe");
                // For example, bin\Foo.dll with bin\Foo.exe beside it yields the .exe; a .dll
                // without an apphost, or any other output, is returned unchanged.
                return path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && File.Exists(host) ? host : path;
            }
            catch (Exception ex)
            {
                BridgeLog.Write("profile: could not find the binary of " + (project ?? "the startup project") + ": " + ex.Message);
                return null;
            }
        }

        private static string FindDotnetTrace()
        {
            // The per-user .NET global tools folder is checked first, then each PATH entry in
            // order, with and without the .exe suffix.
            var candidates = new List<string>
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools", "dotnet-trace.exe"),
            };
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (dir.Trim().Length == 0) continue;
                candidates.Add(Path.Combine(dir.Trim(), "dotnet-trace.exe"));
                candidates.Add(Path.Combine(dir.Trim(), "dotnet-trace"));
            }
            // The first candidate that exists wins; null means dotnet-trace is not installed
            // anywhere searched.
            return candidates.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Math.Round rounds midpoints to even here, so 2.5 ms reports as 2 and 3.5 ms as 4.
        /// </summary>
        private static int Ms(double ms) => (int)Math.Round(ms);

        /// <summary>
        /// The fraction becomes a percent with one decimal place, so 0.04567 gives 4.6.
        /// </summary>
        private static double Percent(double fraction) => Math.Round(fraction * 100, 1);

        /// <summary>
        /// This is the failure shape that run_profile, Describe and compare_profiles return before
        /// any work is done: success false, the error, and bindingMethod.
        /// </summary>
        private static string Failure(string error) =>
            new JsonWriter().BeginObject().Prop("success", false).Prop("error", error)
                .Prop("bindingMethod", DteTools.BindingMethod).EndObject().ToString();
    }
}
