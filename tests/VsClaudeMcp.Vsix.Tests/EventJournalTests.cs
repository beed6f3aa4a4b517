using System;
using System.Collections.Generic;
using System.Linq;

namespace VsClaudeMcp.Vsix.Tests
{
    public class EventJournalTests
    {
        [Fact]
        public void Append_NumbersFromOne_AndSinceReadsAfterACursorWithAFilter()
        {
            var journal = new EventJournal();
            Assert.Equal(0, journal.CurrentSeq);
            journal.Append("build", "begin", "Build started");
            journal.Append("debugger", "break", "Hit a breakpoint", new Dictionary<string, string> { { "file", "a.cs" } });
            journal.Append("build", "done", "Build succeeded");

            var all = journal.Since(0, null, 0, out long next, out bool more, out bool missed);
            Assert.Equal(new long[] { 1, 2, 3 }, all.Select(e => e.Seq));
            Assert.Equal(3, next);
            Assert.False(more);
            Assert.False(missed);

            var builds = journal.Since(1, new HashSet<string> { "build" }, 0, out next, out more, out missed);
            Assert.Equal("done", Assert.Single(builds).Type);

            var capped = journal.Since(0, null, 2, out next, out more, out missed);
            Assert.Equal(2, capped.Count);
            Assert.Equal(2, next);
            Assert.True(more);
        }

        [Fact]
        public void Append_CoalescesRepeatsInPlace_UntilAnotherEventComesBetween()
        {
            var journal = new EventJournal();
            journal.Append("errorlist", "errorsChanged", "3 errors", coalesce: true);
            journal.Append("errorlist", "errorsChanged", "5 errors", coalesce: true);
            var one = journal.Since(0, null, 0, out _, out _, out _);
            Assert.Equal("5 errors", Assert.Single(one).Summary);
            Assert.Equal(1, journal.CurrentSeq);

            journal.Append("build", "begin", "Build started");
            journal.Append("errorlist", "errorsChanged", "0 errors", coalesce: true);
            Assert.Equal(3, journal.CurrentSeq);
        }

        [Fact]
        public void Since_ReportsMissedEvents_WhenTheCursorFellOutOfTheWindow()
        {
            var journal = new EventJournal();
            for (int i = 0; i < 505; i++) journal.Append("build", "line" + i, "line " + i);
            journal.Since(2, null, 0, out _, out _, out bool missed);
            Assert.True(missed);
            var retained = journal.Since(0, null, 0, out _, out _, out missed);
            Assert.False(missed);
            Assert.Equal(500, retained.Count);
            Assert.Equal(6, retained[0].Seq);
        }
    }
}
