using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// The inward event stream: a bounded, sequencenumbered journal of what happens INSIDE the
    /// editor, which nothing external can observe any other way. Exposing VS's own tools over
    /// this same bridge surface is the basic mechanism; the journal is what makes driving the
    /// IDE a loop rather than a series of one-shot calls. Run a debug session to its next
    /// exception and stop; sit out an F5 build without polling and without missing the one line
    /// that mattered.
    ///
    /// Deliberately in-memory and bounded: the editor's own log (ActivityLog.xml) already
    /// exists for the durable record, and we neither replace nor duplicate it. What callers
    /// need here is not history but NOW with a cursor: wait for the next thing to happen.
    /// </summary>
    internal sealed class EventJournal
    {
        /// <summary>
        /// Enough for a session's worth of build output plus debugger chatter without letting a
        /// verbose solution grow this without bound. On overflow the oldest events are dropped
        /// and counted: the loss is reported as data, never hidden.
        /// </summary>
        private const int Capacity = 500;

        /// <summary>
        /// MSBuild emits one progress line per project per target at high verbosity. Without
        /// coalescing, <c>clean; rebuild</c> becomes a blizzard where the line that mattered is
        /// one of several hundred. Repeats of the same category and type within this window are
        /// folded into the previous entry in place; its sequence number does not move and no
        /// waiter is woken by the repeat.
        /// </summary>
        private static readonly TimeSpan CoalesceWindow = TimeSpan.FromMilliseconds(500);

        private readonly object _gate = new object();
        private readonly LinkedList<JournalEvent> _events = new LinkedList<JournalEvent>();
        private readonly List<Waiter> _waiters = new List<Waiter>();

        /// <summary>
        /// In-memory by design: durability is the editor's ActivityLog.xml, and a cursor is
        /// only meaningful within one Visual Studio process lifetime. It starts at 1, never 0:
        /// 0 means "give me everything I still have" in <c>Since</c>, and a fresh editor's first
        /// event carrying Seq 0 would collide with that convention and be treated as already seen.
        /// </summary>
        private long _nextSeq = 1;
        /// <summary>
        /// Seq of the oldest retained event; a cursor below _oldestSeq - 1 has skipped dropped
        /// events, which is how Since reports them as missed.
        /// </summary>
        private long _oldestSeq = 1;

        /// <summary>
        /// The most recently assigned sequence number, i.e. where a caller that reads "from now
        /// on" must set its cursor.
        /// </summary>
        public long CurrentSeq
        {
            // Under the lock so the read pairs with Append's increment; before any event this is
            // 0, which Since treats as "everything retained".
            get { lock (_gate) { return _nextSeq - 1; } }
        }

        /// <summary>
        /// Records one event and wakes every waiter whose filter it matches. Never blocks: a
        /// waiter is handed the fact that the journal advanced, and re-reads it itself, so a
        /// slow consumer cannot stall the editor thread that produced the event.
        /// </summary>
        public void Append(string category, string type, string summary, Dictionary<string, string> data = null, bool coalesce = false)
        {
            List<Waiter> toWake = null;

            lock (_gate)
            {
                DateTime now = DateTime.UtcNow;

                JournalEvent evt;
                // Only the last entry can be folded into, so any different event in between ends
                // the run and the next repeat starts a fresh entry.
                if (coalesce && _events.Last != null)
                {
                    evt = _events.Last.Value;
                    if (evt.Category == category && evt.Type == type && now - evt.TimestampUtc < CoalesceWindow)
                    {
                        // Same chatter: refresh the existing entry rather than appending, so a
                        // build's progress does not evict the one error line it exists to hide.
                        evt.TimestampUtc = now;
                        evt.Summary = summary;
                        evt.Data = data;
                        // Returns before the waiter scan: a waiter whose cursor is already at this
                        // Seq stays parked, and one already woken re-reads the updated fields.
                        return;
                    }
                }

                evt = new JournalEvent
                {
                    Seq = _nextSeq++,
                    TimestampUtc = now,
                    Category = category,
                    Type = type,
                    Summary = summary,
                    Data = data
                };

                _events.AddLast(evt);
                // Each append adds one entry, so this loop removes at most one; _oldestSeq then
                // tracks the new head, e.g. after Seq 501 arrives it becomes 2.
                while (_events.Count > Capacity)
                {
                    _events.RemoveFirst();
                    _oldestSeq = _events.First.Value.Seq;
                }

                if (_waiters.Count > 0)
                {
                    // Matched waiters are taken out of the list under the lock, so each is
                    // completed once, and by one Append only.
                    toWake = _waiters.Where(x => Matches(evt, x.AfterSeq, x.Categories)).ToList();
                    foreach (Waiter w in toWake) { _waiters.Remove(w); }
                }
            }

            if (toWake != null)
            {
                // Completed outside the lock; with RunContinuationsAsynchronously the waiter's
                // code does not run on the producing thread while Append is still returning.
                foreach (Waiter w in toWake) { w.Completion.TrySetResult(true); }
            }
        }

        private static bool Matches(JournalEvent evt, long afterSeq, HashSet<string> categories)
        {
            // Strictly newer only: the cursor is the last Seq the caller has already seen.
            if (evt.Seq <= afterSeq) { return false; }
            return categories == null || categories.Contains(evt.Category);
        }

        /// <summary>
        /// Events newer than <paramref name="afterSeq"/>, oldest first, up to <paramref name="limit"/>.
        /// <paramref name="missed"/> tells a caller whose cursor has fallen out of the retained
        /// window that events were lost, so it knows to re-sync rather than assume continuity.
        /// </summary>
        public List<JournalEvent> Since(long afterSeq, HashSet<string> categories, int limit, out long nextSeq, out bool more, out bool missed)
        {
            lock (_gate)
            {
                // Cursor 0 is never missed. With _oldestSeq 2, a cursor of 1 has lost nothing,
                // since event 2 is next; a cursor of 0 or 1 below that shows no gap, but a cursor
                // of 0 after 1 was dropped still means "all retained".
                missed = afterSeq > 0 && afterSeq < _oldestSeq - 1;

                List<JournalEvent> matching = _events.Where(e => Matches(e, afterSeq, categories)).ToList();
                more = false;

                // A limit of 0 or less means no cap.
                if (limit > 0 && matching.Count > limit)
                {
                    matching = matching.Take(limit).ToList();
                    more = true;
                }

                // With nothing matching, the cursor advances to the newest Seq, so filtered-out
                // events are not rescanned next call; it never moves backwards past the caller's
                // own afterSeq.
                nextSeq = matching.Count > 0 ? matching[matching.Count - 1].Seq : Math.Max(afterSeq, _nextSeq - 1);
                return matching;
            }
        }

        /// <summary>
        /// Blocks until a newer event matching the filter arrives, or the timeout elapses
        /// (returning nothing: timing out is a normal answer, not an error). This is the call
        /// that makes the bridge feel like a session rather than a shell: an agent running a
        /// build or following an exception trace parks here until there is something
        /// it can act on.
        /// </summary>
        public async Task<List<JournalEvent>> WaitAsync(long afterSeq, HashSet<string> categories, TimeSpan timeout, int limit, CancellationToken ct)
        {
            Waiter waiter;

            lock (_gate)
            {
                // Checked under the same lock that registers the waiter, so an event appended
                // between this check and registration cannot be missed.
                List<JournalEvent> already = _events.Where(e => Matches(e, afterSeq, categories)).ToList();
                if (already.Count > 0)
                {
                    return limit > 0 && already.Count > limit ? already.Take(limit).ToList() : already;
                }

                waiter = new Waiter { AfterSeq = afterSeq, Categories = categories, Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously) };
                _waiters.Add(waiter);
            }

            // Linked to ct so caller cancellation ends the delay; cancelling it afterwards
            // releases the timer when the event won.
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                Task winner = await Task.WhenAny(waiter.Completion.Task, Task.Delay(timeout, timeoutCts.Token)).ConfigureAwait(false);
                timeoutCts.Cancel();

                lock (_gate)
                {
                    // Removes a timed-out waiter; a woken one was already removed by Append or
                    // ReleaseAll, and removing again does nothing.
                    _waiters.Remove(waiter);

                    // A ReleaseAll completion also wins the race here, but completes with false
                    // and finds no events newer than the cursor unless some arrived, in which case
                    // they are returned.
                    if (winner != waiter.Completion.Task)
                    {
                        return new List<JournalEvent>();
                    }

                    // Re-read under the lock rather than trusting the wake-up, so every matching
                    // event since the cursor is returned, including ones appended after the wake.
                    List<JournalEvent> matching = _events.Where(e => Matches(e, afterSeq, categories)).ToList();
                    return limit > 0 && matching.Count > limit ? matching.Take(limit).ToList() : matching;
                }
            }
        }

        /// <summary>
        /// Releases every blocked waiter with no event, e.g. on shutdown, so a client
        /// long-polling through a Visual Studio shutdown gets a clean empty answer rather than a
        /// hang until its own transport timeout fires.
        /// </summary>
        public void ReleaseAll()
        {
            List<Waiter> toWake;
            lock (_gate)
            {
                // Copied and cleared under the lock; completing outside it keeps continuations
                // from running while _gate is held.
                toWake = _waiters.ToList();
                _waiters.Clear();
            }
            // false = completed without an event, which WaitForEvent turns into a timed-out
            // answer rather than an error.
            foreach (Waiter w in toWake) { w.Completion.TrySetResult(false); }
        }

        private sealed class Waiter
        {
            public long AfterSeq;
            public HashSet<string> Categories;
            public TaskCompletionSource<bool> Completion;
        }
    }
}
