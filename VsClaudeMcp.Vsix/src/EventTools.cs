using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// The inward side of the event stream. Everything the broker exposes is a request a caller
    /// chooses to make; these two are the part that makes the driver-of-the-IDE model (the
    /// broker's core design principle) real instead of polling-shaped: "wake me when X happens" and
    /// "give me everything that happened since I last looked", cursored, so a caller neither polls
    /// in a loop nor misses anything between two calls.
    /// </summary>
    internal sealed class EventTools
    {
        private const int DefaultTimeoutSeconds = 30;
        private const int MaxTimeoutSeconds = 300;

        private readonly EventJournal _journal;
        private readonly JoinableTaskFactory _jtf;
        private readonly DTE2 _dte;

        public EventTools(EventJournal journal, JoinableTaskFactory jtf, DTE2 dte)
        {
            _journal = journal ?? throw new ArgumentNullException(nameof(journal));
            _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
            _dte = dte ?? throw new ArgumentNullException(nameof(dte));
        }

        /// <summary>Non-blocking read: everything that happened after a cursor, oldest first.</summary>
        public Task<string> GetEventsAsync(string argumentsJson, CancellationToken ct)
        {
            Dictionary<string, string> args = JsonScanner.ReadObject(argumentsJson ?? "{}");
            // Default 0 reads everything still retained.
            int afterSeq = JsonScanner.GetInt(args, "after_seq", 0);
            int limit = JsonScanner.GetInt(args, "limit", 100);
            HashSet<string> categories = ParseCategories(JsonScanner.Get(args, "categories"));

            List<JournalEvent> events = _journal.Since(afterSeq, categories, limit, out long next, out bool more, out bool missed);
            return Task.FromResult(Render(events, next, more, missed, timedOut: false, elapsedMs: 0, categories));
        }

        /// <summary>
        /// Blocks until something matching happens or the timeout lapses. A caller driving a build
        /// or a test run can loop on this instead of polling: it returns the instant there is
        /// something, bounded if there isn't.
        /// </summary>
        public async Task<string> WaitForEventAsync(string argumentsJson, CancellationToken ct)
        {
            Dictionary<string, string> args = JsonScanner.ReadObject(argumentsJson ?? "{}");
            // Default is "from now on": only events appended after this call count, unlike
            // get_events' default of 0.
            int afterSeq = JsonScanner.GetInt(args, "after_seq", (int)_journal.CurrentSeq);
            int limit = JsonScanner.GetInt(args, "limit", 100);
            // Always 1 to 300 seconds, whatever the caller sends.
            int timeoutSeconds = ClampTimeout(JsonScanner.GetInt(args, "timeout_seconds", DefaultTimeoutSeconds));
            HashSet<string> categories = ParseCategories(JsonScanner.Get(args, "categories"));

            Stopwatch started = Stopwatch.StartNew();
            List<JournalEvent> events = await _journal.WaitAsync(afterSeq, categories, TimeSpan.FromSeconds(timeoutSeconds), limit, ct).ConfigureAwait(false);

            // The journal hands back pending events oldest-first, so the newest of them is
            // the last one: that is what a caller must feed back as after_seq.
            long nextSeq = events.Count > 0 ? events[events.Count - 1].Seq : afterSeq;
            return Render(events, nextSeq, more: false, missed: false, timedOut: events.Count == 0, elapsedMs: (int)started.ElapsedMilliseconds, categories, timeoutSeconds: timeoutSeconds);
        }

        /// <summary>
        /// A debugger session's semantic endpoint: block until the debuggee reaches break mode
        /// (breakpoint, exception, or explicit <c>debug_break</c>), returning the same state
        /// snapshot <c>get_debug_state</c> would give. <c>get_events</c>/<c>wait_for_event</c>
        /// already carry raw debugger chatter (start, stop, design change) on the "debugger"
        /// category; this is the higher-level form an agent driving a run actually wants --
        /// "resume this and tell me what happened next," not "give me a stream of low-level state
        /// transitions and reconstruct the semantics myself."
        /// </summary>
        /// <remarks>
        /// Deliberately consults live DTE state too, not just the journal: if the debuggee is
        /// ALREADY stopped when this is first called (e.g. the caller resumed without us being
        /// asked to, or last call timed out sitting on a breakpoint), waiting on the journal
        /// alone would hang on a transition that already happened instead of answering.
        /// </remarks>
        public async Task<string> WaitForBreakAsync(string argumentsJson, CancellationToken ct)
        {
            Dictionary<string, string> args = JsonScanner.ReadObject(argumentsJson ?? "{}");
            int timeoutSeconds = ClampTimeout(JsonScanner.GetInt(args, "timeout_seconds", DefaultTimeoutSeconds));

            Stopwatch started = Stopwatch.StartNew();

            // DTE must be read on the UI thread; the wait that follows runs off it so the editor
            // stays responsive.
            await _jtf.SwitchToMainThreadAsync(ct);
            int initialMode = ReadDebugMode();
            await TaskScheduler.Default;

            // Already in break mode answers at once without touching the journal.
            bool hitBreak = initialMode == 2;
            bool debuggeeExited = false;

            if (!hitBreak)
            {
                // Listen on the debugger category from the current cursor. A break ends the wait;
                // a return to design mode ends it too, unless the session was already in design
                // mode when the wait started.
                long cursor = _journal.CurrentSeq;
                var filter = new HashSet<string>(StringComparer.Ordinal) { "debugger" };

                DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
                while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                {
                    TimeSpan remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero) { break; }

                    // Limit 0 returns every pending debugger event, so a break is not cut off
                    // behind earlier ones.
                    List<JournalEvent> events = await _journal.WaitAsync(cursor, filter, remaining, 0, ct).ConfigureAwait(false);
                    // An empty result covers both a timeout and ReleaseAll; either ends the wait
                    // as timed out.
                    if (events.Count == 0) { break; }

                    cursor = events[events.Count - 1].Seq;

                    if (events.Any(e => e.Type == "break"))
                    {
                        hitBreak = true;
                        break;
                    }

                    // Design mode at the start means no session yet, so a design event may not be
                    // an exit; only a session that was running can end this way.
                    if (initialMode != 1 && events.Any(e => e.Type == "design"))
                    {
                        debuggeeExited = true;
                        break;
                    }
                    // Anything else on the debugger category is incidental and doesn't change
                    // the conclusion; keep waiting until the deadline.
                }
            }

            bool timedOut = !hitBreak && !debuggeeExited;

            var w = new JsonWriter();
            w.BeginObject()
                .Prop("success", hitBreak)
                .Prop("timedOut", timedOut)
                .Prop("debuggeeExited", debuggeeExited)
                .Prop("elapsedMs", (int)started.ElapsedMilliseconds)
                .Prop("timeoutSeconds", timeoutSeconds)
                .Prop("initialMode", initialMode);

            // State is re-read on the UI thread after the wait, so the snapshot reflects the mode
            // at return rather than at start.
            await _jtf.SwitchToMainThreadAsync(ct);
            DebugTools.WriteStateInfo(w, _dte);
            await TaskScheduler.Default;

            w.Prop("vsProcessId", CurrentProcessId())
                .Prop("bindingMethod", "vsix-inproc")
                .Prop("waitMethod", "event");

            if (!hitBreak)
            {
                w.Prop("note", debuggeeExited
                    ? "Debuggee returned to design mode -- the program exited (cleanly or otherwise) before any break event."
                    : initialMode == 1
                        ? $"No debug session was active when wait_for_break started and none became active within {timeoutSeconds}s. Did you mean to call start_debug first?"
                        : $"Timed out after {timeoutSeconds}s without the debugger reaching break mode. Debuggee is still running; call again to keep waiting, or use debug_break to pause it manually.");
            }

            return w.EndObject().ToString();
        }

        private int ReadDebugMode()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadDebugMode));
            try
            {
                return (int)_dte.Debugger.CurrentMode;
            }
            catch
            {
                // Any DTE failure is reported as mode 0, which matches neither the break nor the
                // design check.
                return 0;
            }
        }

        private string Render(List<JournalEvent> events, long nextSeq, bool more, bool missed, bool timedOut, int elapsedMs, HashSet<string> categories, int timeoutSeconds = 0)
        {
            var w = new JsonWriter();
            w.BeginObject()
                .Prop("success", true)
                .Prop("count", events.Count)
                .Prop("nextSeq", (int)nextSeq)
                .Prop("currentSeq", (int)_journal.CurrentSeq)
                .Prop("more", more)
                .Prop("timedOut", timedOut)
                .Prop("bindingMethod", "vsix-inproc");

            if (elapsedMs > 0) { w.Prop("waitedMs", elapsedMs); }
            if (timeoutSeconds > 0) { w.Prop("timeoutSeconds", timeoutSeconds); }
            // Sorted so the echoed filter is stable regardless of set order.
            if (categories != null) { w.Prop("categories", string.Join(",", categories.OrderBy(x => x))); }
            if (missed) { w.Prop("missedEvents", true).Prop("note", "Some events were dropped before you read them: the journal is bounded and your cursor is older than its oldest retained entry. Treat this as a gap."); }

            w.Name("events").BeginArray();
            foreach (JournalEvent e in events) { e.Write(w); }
            w.EndArray();

            return w.EndObject().ToString();
        }

        private static HashSet<string> ParseCategories(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) { return null; }
            // Caller filters match case-insensitively here, but the journal's Contains uses this
            // set's comparer, so "Build" matches "build".
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in raw.Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0) { set.Add(trimmed); }
            }
            // A value of only commas or spaces means no filter, not a filter that matches nothing.
            return set.Count == 0 ? null : set;
        }

        private static int ClampTimeout(int seconds)
        {
            // Zero or negative would make the wait return immediately or fail in Task.Delay, so
            // one second is the floor.
            if (seconds < 1) { return 1; }
            return seconds > MaxTimeoutSeconds ? MaxTimeoutSeconds : seconds;
        }

        private static int CurrentProcessId()
        {
            using (Process process = Process.GetCurrentProcess())
            {
                return process.Id;
            }
        }
    }
}
